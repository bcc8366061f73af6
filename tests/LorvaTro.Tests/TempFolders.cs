/*
 * Gives each test its own temporary root, redirects InstallerPaths' data, license and AutoCAD
 * support locations into it, and deletes it recursively on Dispose.
 */
using System;
using System.IO;
using LorvaTro.Core;

namespace LorvaTro.Tests
{
    /// <summary>Папки плагинов, лицензий и поддержки AutoCAD — свои у каждой проверки.</summary>
    public abstract class TempFolders : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "lorvatro-" + Guid.NewGuid().ToString("N"));
        protected readonly string SupportDir;

        protected TempFolders()
        {
            SupportDir = Directory.CreateDirectory(Path.Combine(Root, "Support")).FullName;
            // These are static settings, so each new instance repoints them at its own root.
            InstallerPaths.AppDataRoot = Root;
            InstallerPaths.LicenseDirOverride = Path.Combine(Root, "Licenses");
            InstallerPaths.SupportPathsOverride = () => new[] { SupportDir };
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
