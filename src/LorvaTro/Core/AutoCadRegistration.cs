/*
 * Registers a plugin with AutoCAD in two independent ways: as a ComponentEntry in the bundle's
 * package XML, and as a NETLOAD line inside the startup function of acaddoc.lsp in each support
 * folder that InstallerPaths reports. Each Add method has a matching Remove method. Adding skips
 * an entry or line that is already present. Removing does nothing when the file, section or line
 * is missing. The package methods load, edit and save the whole XML on each call, while the LISP
 * methods rewrite a file only when a line actually changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace LorvaTro.Core
{
    /// <summary>
    /// Мы ставим каждую версию в свою папку (…\Contents\Windows\{ver}\).
    /// PackageContents.xml описывает компоненты пакета, а acaddoc.lsp подгружает
    /// DLL через NETLOAD по абсолютному пути.
    /// </summary>
    public static class AutoCadRegistration
    {
        private const string PackageXmlName = "PackageContents.xml";
        /// <summary>
        /// Both the marker AddAutoLoad searches for and the first line BaseBlock writes; a LISP
        /// file without it is never edited.
        /// </summary>
        private const string StartupHeader  = "(defun S::STARTUP ()";
        private const string LspFile        = "acaddoc.lsp";

        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// Goes through BundleDir with its default create flag, so merely building this path
        /// creates the bundle folder on disk.
        /// </summary>
        public static string PackageXmlPath(string bundle)
        {
            return Path.Combine(InstallerPaths.BundleDir(bundle), PackageXmlName);
        }

        /// <summary>Путь к DLL версии относительно папки пакета.</summary>
        private static string ModuleName(string versionId, string pluginName)
        {
            // Always uses forward slashes and is relative to the bundle folder; version "12" and
            // plugin "SumVol" give "./Contents/Windows/12/SumVol.dll".
            return "./Contents/Windows/" + versionId + "/" + pluginName + ".dll";
        }

        private static void CreatePackageIfMissing(string bundle)
        {
            string path = PackageXmlPath(bundle);
            // An existing package file is never rewritten here, so its header and company details
            // stay as they are.
            if (File.Exists(path)) return;

            var doc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("ApplicationPackage",
                    new XAttribute("SchemaVersion", "1.0"),
                    new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                    new XAttribute(Xsi + "noNamespaceSchemaLocation",
                                   "http://www.autodesk.com/schemas/AutoCADApplicationPackage.xsd"),
                    new XElement("CompanyDetails", new XAttribute("Name", "Seldevan Soft")),
                    new XElement("Components")));

            doc.Save(path);
        }

        public static void AddToPackage(string pluginName, string versionId, string bundle)
        {
            CreatePackageIfMissing(bundle);
            string path = PackageXmlPath(bundle);

            XDocument doc = XDocument.Load(path);
            // A package file that exists but has no Components element gets one added instead of
            // failing.
            XElement components = doc.Root.Element("Components");
            if (components == null)
            {
                components = new XElement("Components");
                doc.Root.Add(components);
            }

            // AppName is matched ignoring case, and a matching entry is left as it is even when
            // versionId differs, so its ModuleName keeps the version it was first added with.
            bool exists = components.Elements("ComponentEntry")
                .Any(e => string.Equals((string)e.Attribute("AppName"), pluginName,
                                        StringComparison.OrdinalIgnoreCase));
            if (exists) return;

            components.Add(new XElement("ComponentEntry",
                new XAttribute("AppName", pluginName),
                new XAttribute("ModuleName", ModuleName(versionId, pluginName))));

            doc.Save(path);
        }

        public static void RemoveFromPackage(string pluginName, string bundle)
        {
            string path = PackageXmlPath(bundle);
            // Unlike AddToPackage, no file is created; a missing file or Components section means
            // there is nothing to remove.
            if (!File.Exists(path)) return;

            XDocument doc = XDocument.Load(path);
            XElement components = doc.Root.Element("Components");
            if (components == null) return;

            // Only the first case-insensitive AppName match is removed; any further entries with
            // the same name stay.
            XElement entry = components.Elements("ComponentEntry")
                .FirstOrDefault(e => string.Equals((string)e.Attribute("AppName"), pluginName,
                                                   StringComparison.OrdinalIgnoreCase));
            if (entry == null) return;

            entry.Remove();
            doc.Save(path);
        }

        public static string NetloadLine(string dllPath)
        {
            // Backslashes become forward slashes so the path needs no escaping inside the LISP
            // string; C:\P\A.dll yields (command "NETLOAD" "C:/P/A.dll"), indented by two spaces.
            return "  (command \"NETLOAD\" \"" + dllPath.Replace("\\", "/") + "\")";
        }

        private static string BaseBlock()
        {
            var sb = new StringBuilder();
            // Builds a startup function that only prints a message, followed by a bare (princ);
            // AddAutoLoad later inserts NETLOAD lines directly after this header.
            sb.AppendLine(StartupHeader);
            sb.AppendLine("   (princ \"\\nПлагины загружены успешно.\")");
            sb.AppendLine(")");
            sb.Append("(princ)");
            return sb.ToString();
        }

        /// <summary>Регистрирует DLL в acaddoc.lsp во всех профилях.</summary>
        public static void AddAutoLoad(string dllPath)
        {
            string line = NetloadLine(dllPath);

            foreach (string support in InstallerPaths.AutoCadSupportPaths())
            {
                // Folders listed in the registry but absent on disk are skipped, not created.
                if (!Directory.Exists(support)) continue;

                string lspPath = Path.Combine(support, LspFile);
                if (!File.Exists(lspPath))
                    File.WriteAllText(lspPath, BaseBlock(), Encoding.UTF8);

                List<string> lines = File.ReadAllLines(lspPath, Encoding.UTF8).ToList();

                int defunIndex = lines.FindIndex(l => l.Contains(StartupHeader));
                if (defunIndex < 0) continue; // чужой acaddoc.lsp, не трогаем

                // The duplicate check is a substring match on the whole generated line, so
                // registering the same DLL again leaves the file untouched.
                if (lines.Any(l => l.Contains(line))) continue;

                // Inserting right after the header puts the newest line first inside the function:
                // with the header at index 0, the line lands at index 1.
                lines.Insert(defunIndex + 1, line);
                File.WriteAllLines(lspPath, lines, Encoding.UTF8);
            }
        }

        public static void RemoveAutoLoad(string dllPath)
        {
            string line = NetloadLine(dllPath);

            foreach (string support in InstallerPaths.AutoCadSupportPaths())
            {
                string lspPath = Path.Combine(support, LspFile);
                if (!File.Exists(lspPath)) continue;

                string[] lines = File.ReadAllLines(lspPath, Encoding.UTF8);
                // The file is rewritten only if some line contains the NETLOAD text, and then
                // every such line is dropped wherever it sits.
                if (!lines.Any(l => l.Contains(line))) continue;

                File.WriteAllLines(lspPath, lines.Where(l => !l.Contains(line)), Encoding.UTF8);
            }
        }
    }
}
