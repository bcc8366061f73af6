using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace LicensingCommon
{
    /// <summary>
    /// Static helpers for the trial file, the license key format and local license checks. Every
    /// file path goes through GetLicenseDir, which creates the folder on first use.
    /// </summary>
    public static class LicenseKeyUtils
    {
        /// <summary>
        /// Saves a trial license file with the specified installation date.
        /// If the trial file already exists, this method does nothing.
        /// The trial date is encrypted using Windows Data Protection API (DPAPI) with local machine scope.
        /// </summary>
        /// <param name="installDate">The date to use as the installation/trial start date.</param>
        public static void SaveTrial(DateTime installDate)
        {
            string target = Path.Combine(GetLicenseDir(), TrialLicenseFile);

            // If the trial file already exists, don't overwrite it.
            if (File.Exists(target))
            {
                // Keeping an existing file means a repeat call cannot restart the trial window.
                return;
            }

            // Store the trial start date.
            string dateString = installDate.ToUniversalTime().ToString("O"); // ISO 8601 format
            // Round-trip format in UTC keeps the Kind, so IsTrialValid can compare it directly
            // with DateTime.UtcNow.
            byte[] dateBytes = Encoding.UTF8.GetBytes(dateString);

            // Protect the data using machine-level scope.
            byte[] protectedBytes = ProtectedData.Protect(dateBytes, null, DataProtectionScope.LocalMachine);
            // With LocalMachine scope, any account on this machine can unprotect the blob, but a
            // copy taken to another machine cannot.
            File.WriteAllBytes(target, protectedBytes);
        }


        /// <summary>
        /// True only while UtcNow lies between the stored start and start plus TrialPeriod days,
        /// both ends included. A missing file gives false. A file that cannot be unprotected or
        /// parsed throws instead.
        /// </summary>
        public static bool IsTrialValid()
        {
            string target = Path.Combine(GetLicenseDir(), TrialLicenseFile);

            if (!File.Exists(target))
            {
                // No trial file => not valid (or hasn't been started yet)
                return false;
            }

            // Read and decrypt the trial start date.
            byte[] protectedBytes = File.ReadAllBytes(target);
            byte[] unprotectedBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
            string dateString = Encoding.UTF8.GetString(unprotectedBytes);

            // Parse the date.
            DateTime installDate = DateTime.Parse(dateString, null, System.Globalization.DateTimeStyles.RoundtripKind);

            // Check if the current date is within the trial window.
            DateTime now = DateTime.UtcNow;
            if (now < installDate) // Install date in the future? Something's off.
                return false;

            // Example: a start at day 0, 10:00 UTC stays valid through day 30, 10:00 UTC.
            if (now > installDate.AddDays(TrialPeriod))
                return false; // Trial expired

            return true; // Trial still valid
        }


        /// <summary>
        /// Compares calendar days only, so a license is still valid on its expiry day itself.
        /// ExpireDate is taken as stored, with no time-zone conversion.
        /// </summary>
        public static bool IsLicenseIsExpired(LicenseData licenseData)
        {
            return licenseData.ExpireDate.Date < DateTime.UtcNow.Date;

        }

        /// <summary>
        /// The key is RSA key XML as FromXmlString expects. The hash name must match the one in
        /// VerifySign, or every key fails verification.
        /// </summary>
        private static byte[] Sign(byte[] encryptedData, string privateKey)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                return rsa.SignData(encryptedData, CryptoConfig.MapNameToOID("SHA1"));
            }
        }

        /// <summary>
        /// A mismatched signature gives false, but a malformed key string throws.
        /// </summary>
        private static bool VerifySign(byte[] encryptedData, byte[] signature, string publicKey)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKey);
                bool verified = rsa.VerifyData(encryptedData, CryptoConfig.MapNameToOID("SHA1"), signature);
                return verified;
            }
        }


        /// <summary>
        /// Generates a license key by:
        /// 1. Serializing licenseData (LicenseData)
        /// 2. Encrypting with crypto-utils using PLUGIN public key
        /// 3. Serializing the encrypted CryptoUtils data to a UTF-8 string
        /// 4. Signing the encrypted bytes with the USER private key
        /// 5. Concatenating Base64(Signature) + '.' + Base64(encryptedLicense)
        /// </summary>
        public static string GenerateLicense(LicenseData licenseData, string publicPluginKey, string privateUserKey)
        {
            // The signature covers the UTF-8 JSON of the encrypted envelope, not the plain
            // LicenseData. Checking it therefore needs only the user public key.
            string cryptoUtilsLicenseData = Serialize(
                CryptoUtils.Encrypt(
                    Serialize(licenseData),
                    publicPluginKey));

            // Convert the encrypted CryptoUtils JSON string to bytes
            byte[] encryptedLicenseBytes = Encoding.UTF8.GetBytes(cryptoUtilsLicenseData);

            // Sign the encrypted bytes with the USER private key
            byte[] signature = Sign(encryptedLicenseBytes, privateUserKey);

            // Final combined license key (Signature + '.' + EncryptedData)
            string licenseKey =
                Convert.ToBase64String(signature) +
                "." + 
                Convert.ToBase64String(encryptedLicenseBytes);
            return licenseKey;
        }

        /// <summary>
        /// Decrypts a license key by:
        /// 1. Splitting at '.' to extract Signature and Base64-encoded CryptoUtils string
        /// 2. Verifying the Signature with the USER public key
        /// 3. Deserializing the CryptoUtils from UTF-8 string
        /// 4. Decrypting with crypto-utils using PLUGIN private key
        /// 5. Deserializing final LicenseData
        /// </summary>
        public static LicenseData DecryptLicense(string licenseKey, string privateKey, string publicUserKey)
        {
            // Split license key into signature and encrypted part
            var parts = licenseKey.Split('.');
            // Base64 never emits '.', so a generated key always splits into exactly two parts.
            if (parts.Length != 2)
            {
                return null;
            }

            // Invalid Base64 throws FormatException here rather than returning null.
            // ValidateLicense catches it.
            byte[] signature = Convert.FromBase64String(parts[0]);
            byte[] encryptedLicenseBytes = Convert.FromBase64String(parts[1]);

            // The signature is checked before any parsing or decryption, so altered bytes never
            // reach Deserialize.
            if (!VerifySign(encryptedLicenseBytes, signature, publicUserKey))
            {
                return null;
            }

            CryptoUtils cryptoUtilsLicenseData = Deserialize<CryptoUtils>(
                Encoding.UTF8.GetString(encryptedLicenseBytes)
            );
            if (cryptoUtilsLicenseData == null)
            {
                return null;
            }

            // Decrypt the license data using the plugin's private key
            return Deserialize<LicenseData>(CryptoUtils.Decrypt(cryptoUtilsLicenseData, privateKey));
        }

        /// <summary>
        /// Takes the first two '.'-separated parts, as built by GetLicenseId. Returns true if
        /// licenseIdOld contains either part, so a change to one hardware value still matches.
        /// </summary>
        public static bool CheckIfLicenseIdPartiallyContains(string licenseIdNew, string licenseIdOld)
        {
            string[] licenseIdNewParts = licenseIdNew.Split('.');
            if (licenseIdNewParts.Length < 2)
            {
                return false;
            }

            return licenseIdOld.Contains(licenseIdNewParts[0]) || licenseIdOld.Contains(licenseIdNewParts[1]);
        }

        /// <summary>
        /// Valid only if the license decrypted, is not past its expiry day, and carries exactly
        /// this machine's current license ID.
        /// </summary>
        public static bool CheckIfLicenceIsValid(LicenseData licenseData)
        {
            if (licenseData == null)
            {
                return false;
            }


            if (IsLicenseIsExpired(licenseData))
            {
                return false;
            }

            // An exact match means a change to either the BIOS serial or MachineGuid invalidates
            // the license.
            string actualLicenseId = WmiUtils.GetLicenseId();
            if (licenseData.LicenseId != actualLicenseId)
            {
                return false;
            }

            return true;
        }


        // Encodes a string to Base64
        public static string ToBase64(string data)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
        }

        // Decodes a Base64 string back into a normal string
        public static string FromBase64(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// Produces Base64(licenseId) + "." + Base64(publicKey). The license ID itself contains
        /// '.', so each half is encoded first to keep the split in
        /// GetLicenseIdAndPublicKeyFromBase64 unambiguous.
        /// </summary>
        public static string GenerateLicenseIdAndKeyBase64(string pluginPublicKey)
        {
            string licenseId = WmiUtils.GetLicenseId();
            string licenseIdAndKey = ToBase64(licenseId) + "." + ToBase64(pluginPublicKey);
            return licenseIdAndKey;
        }

        public static LicenseInfo GetLicenseIdAndPublicKeyFromBase64(string base64)
        {
            // A part that is not valid Base64 makes FromBase64 throw rather than return null.
            string[] parts = base64.Split('.');
            if (parts.Length != 2)
            {
                return null;
            }

            return new LicenseInfo()
            {
                LicenseId = FromBase64(parts[0]),
                PublicKey = FromBase64(parts[1])
            };
        }

        /// <summary>
        /// Roaming per-user AppData folder, created on demand so callers can write into it
        /// directly.
        /// </summary>
        public static string GetLicenseDir()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                LicenseFolder);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            return dir;
        }


        /// <summary>
        /// Tries every file in the license folder, including the trial file, and returns true on
        /// the first that verifies, decrypts and matches this machine. Per-file exceptions are
        /// swallowed, so one bad file does not stop the scan.
        /// </summary>
        public static bool ValidateLicense(string privateKey, string userPublicKey)
        {
            string[] localLicenses = Directory.GetFiles(GetLicenseDir());
            foreach (string localLicense in localLicenses)
            {
                try
                {
                    LicenseData licenseData = DecryptLicense(File.ReadAllText(localLicense), privateKey, userPublicKey);
                    if (CheckIfLicenceIsValid(licenseData))
                    {
                        return true;
                    }
                }
                catch
                {
                    // ignored
                }
            }

            return false;
        }

        /// <summary>
        /// UTF-8 JSON through DataContractJsonSerializer. Deserialize must be given the same T that
        /// was serialized.
        /// </summary>
        private static string Serialize<T>(T obj)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private static T Deserialize<T>(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)serializer.ReadObject(ms);
            }
        }


        /// <summary>
        /// Member names become JSON keys, so renaming one changes the contract and breaks keys
        /// already issued.
        /// </summary>
        [DataContract]
        public class LicenseData
        {
            [DataMember(Order = 1)]
            public string LicenseId { get; set; }

            [DataMember(Order = 2)]
            public DateTime ExpireDate { get; set; }

            [DataMember(Order = 3)]
            public List<string> PluginDescriptors { get; set; }
        }

        [DataContract]
        public class LicenseInfo
        {
            [DataMember(Order = 1)]
            public string LicenseId { get; set; }


            [DataMember(Order = 2)]
            public string PublicKey { get; set; }
        }

        public static string PluginPublicKeyFile = "pub.key";
        public static string PluginPrivateKeyFile = "pr.key";
        public static string UserPublicKeyFileName = "user_pub.key";

        /// <summary>
        /// Changing this folder name orphans existing licenses and the trial file, and SaveTrial
        /// would then start a fresh trial.
        /// </summary>
        private static string LicenseFolder = "InstallerLicensing";


        // trial key info
        private static string TrialLicenseFile = "license";
        /// <summary>
        /// Days added to the UTC start date in IsTrialValid.
        /// </summary>
        private static int TrialPeriod = 30; // days


    }
}
