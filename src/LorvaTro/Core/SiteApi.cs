/*
 * The SiteUrl setting from the application config wins; the built-in default is used only when
 * that key is absent.
 */
using System.Configuration;

namespace LorvaTro.Core
{
    /// <summary>
    /// Сайт: кабинет, лицензии, описания плагинов.
    /// </summary>
    public static class SiteApi
    {
        private const string DefaultBase = "http://203.0.113.10";

        public static string Base
        {
            get { return ConfigurationManager.AppSettings["SiteUrl"] ?? DefaultBase; }
        }
    }
}
