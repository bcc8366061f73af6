using System.Collections.Generic;
using System.Linq;

namespace LorvaTro.Core
{
    /// <summary>
    /// Один плагин со всеми его версиями.
    /// </summary>
    public class PluginEntry
    {
        public ProductRecord Product { get; }
        public List<ProductVersion> Versions { get; }

        public PluginEntry(ProductRecord product, List<ProductVersion> versions)
        {
            Product = product;
            // A null list becomes empty, so the properties below give null or false instead of
            // throwing.
            Versions = versions ?? new List<ProductVersion>();
        }

        public string Name { get { return Product.Name; } }
        public string Bundle { get { return Product.BundleName; } }

        /// <summary>Первая версия из списка, папка которой есть на компьютере — или null.</summary>
        public ProductVersion InstalledVersion
        {
            // List order decides which version wins when several folders exist; the first match is
            // returned, not the highest id.
            get { return Versions.FirstOrDefault(v => InstallerPaths.IsVersionInstalled(v.Id.ToString(), Bundle)); }
        }

        /// <summary>Последняя выпущенная версия (максимальный id).</summary>
        public ProductVersion LatestVersion
        {
            get { return Versions.OrderByDescending(v => v.Id).FirstOrDefault(); }
        }

        /// <summary>На компьютере есть версия, но на сервере уже новее.</summary>
        public bool HasUpdate
        {
            get
            {
                ProductVersion installed = InstalledVersion;
                // With versions 3, 5 and 7 and version 5 installed this is true; with 7 installed
                // it is false.
                return installed != null && Versions.Any(v => v.Id > installed.Id);
            }
        }

        /// <summary>Папка версии плагина. Для каждой версии своя — так DLL можно грузить
        /// по абсолютному пути и они не затирают друг друга.</summary>
        public string PluginDir(ProductVersion v, bool create = true)
        {
            return InstallerPaths.PluginDir(v.Id.ToString(), Bundle, create);
        }

        /// <summary>Абсолютный путь до DLL версии: …\Contents\Windows\{ver}\{plugin}.dll.</summary>
        public string DllPath(ProductVersion v)
        {
            // create: false only builds the path, e.g. …\Contents\Windows\7\SumVol.dll; the folder
            // may not exist.
            return InstallerPaths.PluginDir(v.Id.ToString(), Bundle, create: false) + @"\" + Name + ".dll";
        }
    }
}
