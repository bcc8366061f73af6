/*
 * Tests LicenseService on a plugin folder from InstallerPaths that holds a fresh plugin key pair
 * in the files LicenseKeyUtils names. The request string must decode to this machine's license id
 * and the plugin public key, and it must turn null once that key file is gone. Apply must refuse
 * six bad cases, each with its own message, and leave no license*.dat file in LicenseDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using LicensingCommon;
using LorvaTro.Core;
using Xunit;

namespace LorvaTro.Tests
{
    public class LicenseServiceTests : TempFolders
    {
        private readonly RSACryptoServiceProvider _plugin = new RSACryptoServiceProvider();
        private readonly RSACryptoServiceProvider _user = new RSACryptoServiceProvider();
        private readonly string _pluginDir;

        public LicenseServiceTests()
        {
            // Runs before each test, so every test starts with both plugin key files in place.
            _pluginDir = InstallerPaths.PluginDir("7", "Test.bundle");
            File.WriteAllText(Path.Combine(_pluginDir, LicenseKeyUtils.PluginPublicKeyFile), _plugin.ToXmlString(false));
            File.WriteAllText(Path.Combine(_pluginDir, LicenseKeyUtils.PluginPrivateKeyFile), _plugin.ToXmlString(true));
        }

        /// <summary>
        /// Builds a license for the given machine id and expiry with the given plugin public key
        /// and the test user's private key.
        /// </summary>
        private string License(string licenseId, DateTime expires, RSACryptoServiceProvider plugin)
        {
            var data = new LicenseKeyUtils.LicenseData { LicenseId = licenseId, ExpireDate = expires, PluginDescriptors = new List<string> { "Test" } };
            return LicenseKeyUtils.GenerateLicense(data, plugin.ToXmlString(false), _user.ToXmlString(true));
        }

        [Fact]
        public void RequestStringCarriesMachineIdAndPluginKey()
        {
            LicenseKeyUtils.LicenseInfo info = LicenseKeyUtils.GetLicenseIdAndPublicKeyFromBase64(LicenseService.RequestString(_pluginDir));

            Assert.Equal(WmiUtils.GetLicenseId(), info.LicenseId);
            Assert.Equal(_plugin.ToXmlString(false), info.PublicKey);

            File.Delete(Path.Combine(_pluginDir, LicenseKeyUtils.PluginPublicKeyFile));
            Assert.Null(LicenseService.RequestString(_pluginDir));
        }

        [Fact]
        public void ApplyRefusesEachBadCaseWithItsOwnMessage()
        {
            string expired = License(WmiUtils.GetLicenseId(), DateTime.UtcNow.AddDays(-2), _plugin);
            string otherComputer = License("other-bios.other-guid", DateTime.UtcNow.AddDays(30), _plugin);
            string otherPlugin = License(WmiUtils.GetLicenseId(), DateTime.UtcNow.AddDays(30), new RSACryptoServiceProvider());

            // Order matters: [0] is blank text, [1] comes before any user key is saved, [2] uses a
            // foreign plugin key, [3] is expired, [4] is for another machine, and [5] has the
            // plugin private key deleted.
            var messages = new List<string> { LicenseService.Apply(_pluginDir, "  ") };

            messages.Add(LicenseService.Apply(_pluginDir, otherComputer)); // ключа пользователя еще нет
            // From here on a user public key is saved, which is why [1] and [4] give different
            // messages for the same license.
            LicenseService.SaveLogin(TrialKey, _user.ToXmlString(false), trial: true);

            messages.Add(LicenseService.Apply(_pluginDir, otherPlugin));
            messages.Add(LicenseService.Apply(_pluginDir, expired));
            messages.Add(LicenseService.Apply(_pluginDir, otherComputer));

            File.Delete(Path.Combine(_pluginDir, LicenseKeyUtils.PluginPrivateKeyFile));
            messages.Add(LicenseService.Apply(_pluginDir, otherComputer));

            Assert.DoesNotContain(null, messages);
            Assert.Equal(messages.Count, new HashSet<string>(messages).Count);
            Assert.Contains("Срок", messages[3]);
            Assert.Contains("другой компьютер", messages[4]);
            Assert.Empty(Directory.GetFiles(InstallerPaths.LicenseDir, "license*.dat"));
        }

        private const string TrialKey = "00000000-0000-0000-0000-000000000000";
    }
}
