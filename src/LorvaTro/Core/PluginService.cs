using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace LorvaTro.Core
{
    /// <summary>
    /// Список плагинов, установка, обновление и удаление.
    /// </summary>
    public static class PluginService
    {
        public static async Task<List<PluginEntry>> LoadAsync(ServerApi api)
        {
            var entries = new List<PluginEntry>();
            foreach (ProductRecord product in await api.GetProductsAsync())
            {
                entries.Add(new PluginEntry(product, await api.GetVersionsAsync(product.Id)));
            }
            return entries;
        }

        /// <summary>Обязательные плагины, у которых на компьютере нет ни одной версии.</summary>
        public static IEnumerable<PluginEntry> PluginsToAutoInstall(IEnumerable<PluginEntry> entries)
        {
            return entries.Where(e => e.Product.InstalledByDefault && e.LatestVersion != null && e.InstalledVersion == null);
        }

        /// <summary>
        /// Ставит версию в ее папку и регистрирует в AutoCAD. Другая установленная
        /// версия снимается с регистрации и удаляется.
        /// </summary>
        public static async Task InstallAsync(ServerApi api, PluginEntry entry, ProductVersion version, IProgress<int> progress)
        {
            byte[] zip = await api.DownloadVersionAsync(version.Id, progress);
            ProductVersion old = entry.InstalledVersion;

            using (var archive = new ZipArchive(new MemoryStream(zip)))
            {
                archive.ExtractToDirectory(entry.PluginDir(version));
            }

            // AddToPackage не трогает уже записанный AppName — старую запись убираем раньше
            if (old != null && old.Id != version.Id) Remove(entry, old);

            AutoCadRegistration.AddToPackage(entry.Name, version.Id.ToString(), entry.Bundle);
            AutoCadRegistration.AddAutoLoad(entry.DllPath(version));
        }

        /// <summary>Удаляет установленную версию плагина.</summary>
        public static void Uninstall(PluginEntry entry)
        {
            ProductVersion installed = entry.InstalledVersion;
            if (installed != null) Remove(entry, installed);
        }

        private static void Remove(PluginEntry entry, ProductVersion version)
        {
            AutoCadRegistration.RemoveFromPackage(entry.Name, entry.Bundle);
            AutoCadRegistration.RemoveAutoLoad(entry.DllPath(version));
            Directory.Delete(entry.PluginDir(version, create: false), true);
        }

        public static bool IsAutoCadRunning()
        {
            return Process.GetProcessesByName("acad").Length > 0;
        }

        /// <summary>Дописывает ошибку в журнал. Сам не падает никогда.</summary>
        public static void Log(Exception ex)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "LorvaTro.log"),
                                   DateTime.Now.ToString("O") + " " + ex + Environment.NewLine);
            }
            catch
            {
                // журнал не важнее работы
            }
        }
    }
}
