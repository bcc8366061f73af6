/*
 * Checks LicenseKeyUtils round trips and refusals. A license built with the plugin public key and
 * the user private key must read back with the opposite halves, and one built with a stranger's
 * key or with a changed body must read back as null. The trial check must fail with no trial file
 * or with an old trial. Parallel test runs are turned off for the whole assembly, so the trial
 * test's file work in the shared license folder does not overlap other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using LicensingCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorvaTro.Tests
{
    public class LicenseKeyUtilsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets fresh plugin and user key
        /// pairs.
        /// </summary>
        private readonly RSACryptoServiceProvider _plugin = new RSACryptoServiceProvider();
        private readonly RSACryptoServiceProvider _user = new RSACryptoServiceProvider();

        /// <summary>Лицензия на чужой компьютер и с истекшим сроком: такую не примет ни одна проверка.</summary>
        private static LicenseKeyUtils.LicenseData ForeignLicense()
        {
            return new LicenseKeyUtils.LicenseData
            {
                LicenseId = "other-bios.other-guid",
                ExpireDate = new DateTime(2020, 5, 1, 0, 0, 0, DateTimeKind.Utc),
                PluginDescriptors = new List<string> { "SumLineProp", "Sum3D" }
            };
        }

        [Fact]
        public void GeneratedLicenseDecryptsBack()
        {
            LicenseKeyUtils.LicenseData data = ForeignLicense();
            string license = LicenseKeyUtils.GenerateLicense(data, _plugin.ToXmlString(false), _user.ToXmlString(true));

            LicenseKeyUtils.LicenseData back = LicenseKeyUtils.DecryptLicense(license, _plugin.ToXmlString(true), _user.ToXmlString(false));

            Assert.Equal(data.LicenseId, back.LicenseId);
            // ToUniversalTime is applied because the decoded date may come back in another
            // DateTimeKind than the Utc it was made with.
            Assert.Equal(data.ExpireDate, back.ExpireDate.ToUniversalTime());
            Assert.Equal(data.PluginDescriptors, back.PluginDescriptors);
        }

        [Fact]
        public void LicenseOfAnotherUserOrChangedIsRefused()
        {
            var stranger = new RSACryptoServiceProvider();
            string signedByStranger = LicenseKeyUtils.GenerateLicense(ForeignLicense(), _plugin.ToXmlString(false), stranger.ToXmlString(true));
            Assert.Null(LicenseKeyUtils.DecryptLicense(signedByStranger, _plugin.ToXmlString(true), _user.ToXmlString(false)));

            string license = LicenseKeyUtils.GenerateLicense(ForeignLicense(), _plugin.ToXmlString(false), _user.ToXmlString(true));
            // The license is handled as dot-separated Base64 parts: one bit in the middle byte of
            // the second part is flipped, and the first two parts are rejoined.
            string[] parts = license.Split('.');
            byte[] body = Convert.FromBase64String(parts[1]);
            body[body.Length / 2] ^= 1;
            string changed = parts[0] + "." + Convert.ToBase64String(body);
            Assert.Null(LicenseKeyUtils.DecryptLicense(changed, _plugin.ToXmlString(true), _user.ToXmlString(false)));
        }

        [Fact]
        public void TrialIsRefusedWhenMissingOrExpired()
        {
            string trialFile = Path.Combine(LicenseKeyUtils.GetLicenseDir(), "license");
            File.Delete(trialFile);
            Assert.False(LicenseKeyUtils.IsTrialValid());

            // A trial saved as started 31 days ago already counts as expired.
            LicenseKeyUtils.SaveTrial(DateTime.UtcNow.AddDays(-31));
            Assert.False(LicenseKeyUtils.IsTrialValid());

            // повторный SaveTrial не продлевает пробный срок
            LicenseKeyUtils.SaveTrial(DateTime.UtcNow);
            Assert.False(LicenseKeyUtils.IsTrialValid());
        }
    }
}
