/*
 * Computes the folders and files the installer uses: the bundle tree under the roaming application
 * data folder, the license folder, and AutoCAD profile folders read from the current user's
 * registry. The path helpers chain BundleDir, BundleContentDir and PluginDir, and each passes its
 * create flag down. With the flag set the whole chain is created on disk, and with it cleared
 * nothing is. The two override fields replace the license folder and the registry walk, so the
 * code can run without the licensing library or AutoCAD.
 */
using LicensingCommon;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace LorvaTro.Core
{
    /// <summary>
    /// Где лежит что.
    /// </summary>
    public static class InstallerPaths
    {
        /// <summary>
        /// Public and mutable; every path below is built from it at call time, so changing it
        /// redirects all of them.
        /// </summary>
        public static string AppDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>Явный путь для проверок на компьютере без установленного плагина.</summary>
        public static string LicenseDirOverride;

        /// <summary>Явный список папок поддержки AutoCAD для проверок без AutoCAD.</summary>
        public static Func<IReadOnlyList<string>> SupportPathsOverride;

        public static string AppPluginsDir
        {
            get { return Path.Combine(AppDataRoot, "Autodesk", "ApplicationPlugins"); }
        }

        public static string BundleDir(string bundle, bool create = true)
        {
            return Ensure(Path.Combine(AppPluginsDir, bundle), create);
        }

        public static string BundleContentDir(string bundle, bool create = true)
        {
            return Ensure(Path.Combine(BundleDir(bundle, create), "Contents", "Windows"), create);
        }

        public static string PluginDir(string versionId, string bundle, bool create = true)
        {
            return Ensure(Path.Combine(BundleContentDir(bundle, create), versionId), create);
        }

        public static bool IsVersionInstalled(string versionId, string bundle)
        {
            // Passes create: false, so checking for a version never creates the bundle or content
            // folders.
            return Directory.Exists(Path.Combine(BundleContentDir(bundle, create: false), versionId));
        }

        public static string LicenseDir
        {
            get
            {
                if (LicenseDirOverride != null)
                {
                    // The override folder is created on every read, so callers can write into
                    // LicenseDir straight away.
                    Directory.CreateDirectory(LicenseDirOverride);
                    return LicenseDirOverride;
                }

                return LicenseDirFromLibrary();
            }
        }

        /// <remarks>
        /// Отдельный метод, чтобы библиотека лицензий загружалась только когда она
        /// нужна реально. В проверках LicensingCommon не грузится, и статический конструктор
        /// LicenseKeyUtils не должен в этом участвовать.
        /// </remarks>
        private static string LicenseDirFromLibrary()
        {
            return LicensingCommon.LicenseKeyUtils.GetLicenseDir();
        }

        public static string NextLicenseFilePath()
        {
            string dir = LicenseDir;
            // Probes license0.dat, license1.dat and so on, and returns the first name not taken;
            // if only license0.dat exists, the result is license1.dat. The file itself is not
            // created here.
            int i = 0;
            while (true)
            {
                string path = Path.Combine(dir, "license" + i + ".dat");
                if (!File.Exists(path)) return path;
                i++;
            }
        }

        /// <summary>
        /// Папки поддержки из настроек AutoCAD. На них ложится acaddoc.lsp,
        /// чтобы плагин грузился сам при запуске AutoCAD.
        /// </summary>
        public static IReadOnlyList<string> AutoCadSupportPaths()
        {
            // When an override is set, the registry is not read at all.
            if (SupportPathsOverride != null) return SupportPathsOverride();

            var result = new List<string>();
            using (RegistryKey root = Registry.CurrentUser.OpenSubKey(@"Software\Autodesk\AutoCAD"))
            {
                if (root == null) return result;

                // Walks three levels: release subkeys, then each release's configuration subkeys
                // that have a Profiles key, then each profile's General key; a missing key at any
                // level is skipped.
                foreach (string rel in root.GetSubKeyNames()) // год
                using (RegistryKey relKey = root.OpenSubKey(rel))
                {
                    if (relKey == null) continue;

                    foreach (string cfg in relKey.GetSubKeyNames()) // ACAD-…
                    using (RegistryKey cfgKey = relKey.OpenSubKey(cfg + @"\Profiles"))
                    {
                        if (cfgKey == null) continue;

                        foreach (string profile in cfgKey.GetSubKeyNames())
                        using (RegistryKey profileKey = cfgKey.OpenSubKey(profile + @"\General"))
                        {
                            // Reads the value named DGNMAPPINGPATH; only non-blank strings are
                            // kept, duplicates are not removed, and an absent root key yields an
                            // empty list.
                            string support = profileKey == null ? null : profileKey.GetValue("DGNMAPPINGPATH") as string;
                            if (!string.IsNullOrWhiteSpace(support)) result.Add(support);
                        }
                    }
                }
            }
            return result;
        }

        private static string Ensure(string dir, bool create)
        {
            if (create && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
