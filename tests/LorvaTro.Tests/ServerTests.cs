/*
 * Integration tests that drive ServerApi, LicenseService and PluginService against a plugin server
 * shared through an xUnit class fixture. The TempFolders base points install, license and AutoCAD
 * support paths at a fresh temporary root for each test. Each test builds its own ServerApi from a
 * key and the fixture's URL, loads the plugin list, and checks what lands on disk: the saved
 * public key, the bundle's package XML and the NETLOAD lines in acaddoc.lsp. xUnit creates a new
 * class instance per test, so folders start empty every time while the server stays shared.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using LicensingCommon;
using LorvaTro.Core;
using Xunit;

namespace LorvaTro.Tests
{
    public class ServerTests : TempFolders, IClassFixture<PluginServerFixture>
    {
        private const string UserKey = "5d1c7e2a-3b4f-4e8a-9c61-2f0a7b9d4e13";
        private const string TrialKey = "00000000-0000-0000-0000-000000000000";

        private readonly PluginServerFixture _server;

        public ServerTests(PluginServerFixture server)
        {
            _server = server;
        }

        private string UserPublicKeyFile
        {
            get { return Path.Combine(InstallerPaths.LicenseDir, LicenseKeyUtils.UserPublicKeyFileName); }
        }

        private string AcadDoc
        {
            get { return Path.Combine(SupportDir, "acaddoc.lsp"); }
        }

        [Fact]
        public async Task SignInSavesUserPublicKeyAndAccessKeyButNotTheTrialOne()
        {
            string trialPublic = await new ServerApi(TrialKey, _server.Url).GetUserPublicKeyAsync();
            // With the trial flag set, the public key is still written, but ReadSavedUserKey
            // returns null, so no access key is kept.
            LicenseService.SaveLogin(TrialKey, trialPublic, true);
            Assert.Equal(trialPublic, File.ReadAllText(UserPublicKeyFile));
            Assert.Null(LicenseService.ReadSavedUserKey());

            string userPublic = await new ServerApi(UserKey, _server.Url).GetUserPublicKeyAsync();
            // The real login overwrites the same public key file, and the final NotEqual proves
            // its content really changed and was not left over from the trial.
            LicenseService.SaveLogin(UserKey, userPublic, false);
            Assert.Equal(userPublic, File.ReadAllText(UserPublicKeyFile));
            Assert.Equal(UserKey, LicenseService.ReadSavedUserKey());
            Assert.NotEqual(trialPublic, userPublic);
        }

        [Fact]
        public async Task UnknownKeyOrNoServerIsDescribed()
        {
            // An unknown key makes the request fail, and Describe must turn that WebException into
            // the rejected-key message.
            var refused = await Assert.ThrowsAsync<WebException>(() => new ServerApi("nobody", _server.Url).GetUserPublicKeyAsync());
            Assert.Contains("Ключ доступа не принят", ServerApi.Describe(refused));

            // Nothing is expected to answer at this address, so the connection failure must map to
            // the no-connection message instead.
            var offline = await Assert.ThrowsAsync<WebException>(() => new ServerApi(UserKey, "http://127.0.0.1:1").GetProductsAsync());
            Assert.Contains("Нет связи", ServerApi.Describe(offline));
        }

        [Fact]
        public async Task ListLoadsWithVersions()
        {
            var entries = await PluginService.LoadAsync(new ServerApi(UserKey, _server.Url));

            // The order follows the server's product list, so index 1 below is SumLineProp.
            Assert.Equal(new[] { "SELDEVAN Ribbon", "SumLineProp", "PipeProfile" }, entries.Select(e => e.Name));
            PluginEntry sum = entries[1];
            Assert.Equal(new[] { 201, 202 }, sum.Versions.Select(v => v.Id));
            Assert.Equal("1.1", sum.LatestVersion.DisplayName);
            Assert.Null(sum.InstalledVersion);
        }

        [Fact]
        public async Task InstallUpdateRemoveKeepFoldersPackageAndAutoLoadInStep()
        {
            var api = new ServerApi(UserKey, _server.Url);
            PluginEntry entry = (await PluginService.LoadAsync(api)).Single(e => e.Name == "SumLineProp");
            ProductVersion first = entry.Versions[0], latest = entry.LatestVersion;

            // The oldest version is installed first so that the next install takes the update
            // path, and HasUpdate stays true while a newer version exists.
            await PluginService.InstallAsync(api, entry, first, null);
            AssertInstalledOnly(entry, first);
            Assert.True(entry.HasUpdate);
            Assert.True(File.Exists(Path.Combine(entry.PluginDir(first), LicenseKeyUtils.PluginPrivateKeyFile)));

            // Installing the latest version over the first must delete the old version folder and
            // its NETLOAD line.
            await PluginService.InstallAsync(api, entry, latest, null);
            AssertInstalledOnly(entry, latest);
            Assert.False(Directory.Exists(entry.PluginDir(first, create: false)));
            Assert.DoesNotContain(AutoCadRegistration.NetloadLine(entry.DllPath(first)), File.ReadAllText(AcadDoc));
            Assert.False(entry.HasUpdate);

            // Uninstall must clear the installed version, every package component and all NETLOAD
            // lines.
            PluginService.Uninstall(entry);
            Assert.Null(entry.InstalledVersion);
            Assert.Empty(Components(entry));
            Assert.DoesNotContain("NETLOAD", File.ReadAllText(AcadDoc));
        }

        private static XElement[] Components(PluginEntry entry)
        {
            return XDocument.Load(AutoCadRegistration.PackageXmlPath(entry.Bundle)).Descendants("ComponentEntry").ToArray();
        }

        /// <summary>
        /// ModuleName is relative to the bundle folder. Resolving it and comparing it with the
        /// version's folder proves the single component points at the newly installed DLL, and
        /// acaddoc.lsp holds exactly that one NETLOAD line.
        /// </summary>
        private void AssertInstalledOnly(PluginEntry entry, ProductVersion version)
        {
            Assert.Equal(version.Id, entry.InstalledVersion.Id);

            XElement component = Components(entry).Single();
            Assert.Equal(entry.Name, (string)component.Attribute("AppName"));
            string module = Path.GetFullPath(Path.Combine(InstallerPaths.BundleDir(entry.Bundle), (string)component.Attribute("ModuleName")));
            Assert.Equal(Path.Combine(entry.PluginDir(version), entry.Name + ".dll"), module);
            Assert.True(File.Exists(module));

            Assert.Single(File.ReadAllLines(AcadDoc), l => l.Contains("NETLOAD"));
            Assert.Contains(AutoCadRegistration.NetloadLine(entry.DllPath(version)), File.ReadAllLines(AcadDoc));
        }

        [Fact]
        public async Task AutoInstallPicksOnlyMandatoryPluginsNotInstalled()
        {
            var api = new ServerApi(UserKey, _server.Url);
            var entries = await PluginService.LoadAsync(api);

            // Only the ribbon is mandatory here, and once it is installed it drops out of the
            // list.
            PluginEntry ribbon = PluginService.PluginsToAutoInstall(entries).Single();
            Assert.True(ribbon.Product.InstalledByDefault);

            await PluginService.InstallAsync(api, ribbon, ribbon.LatestVersion, null);
            Assert.Empty(PluginService.PluginsToAutoInstall(entries));
        }
    }
}
