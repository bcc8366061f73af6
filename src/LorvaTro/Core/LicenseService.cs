/*
 * Handles the license exchange for a plugin folder. RequestString builds the request text from the
 * plugin's public key file. Apply checks a pasted license and stores it. ReadSavedUserKey and
 * SaveLogin keep the access key and the user public key in the license folder. Apply needs
 * SaveLogin to have written the user public key first, because decryption uses both that key and
 * the plugin's private key.
 */
using LicensingCommon;
using System;
using System.IO;
using System.Text;

namespace LorvaTro.Core
{
    public static class LicenseService
    {
        private const string UserKeyFile = "user.key";

        // ─── Запрос ──────────────────────────────────────────────────────────

        public static string RequestString(string pluginDir)
        {
            string keyPath = Path.Combine(pluginDir, LicenseKeyUtils.PluginPublicKeyFile);
            // Null, not an error text, signals that the plugin folder has no public key file.
            if (!File.Exists(keyPath)) return null;

            return LicenseKeyUtils.GenerateLicenseIdAndKeyBase64(File.ReadAllText(keyPath));
        }

        // ─── Применение ──────────────────────────────────────────────────────

        /// <summary>
        /// Возвращает текст проблемы или null, если лицензия принята.
        /// </summary>
        public static string Apply(string pluginDir, string license)
        {
            // Null becomes an empty string and surrounding whitespace is trimmed before any check.
            license = (license ?? "").Trim();

            if (license.Length == 0)
                return "Вставьте лицензию — строку из письма или из кабинета на сайте.";

            try
            {
                string privatePath = Path.Combine(pluginDir, LicenseKeyUtils.PluginPrivateKeyFile);
                string userPath = Path.Combine(InstallerPaths.LicenseDir, LicenseKeyUtils.UserPublicKeyFileName);

                // Checks run in a fixed order and stop at the first failure (key files,
                // decryption, expiry, machine match), so the message always names the earliest
                // problem found.
                if (!File.Exists(privatePath))
                    return "В папке плагина нет файла ключа. Переустановите плагин и повторите.";

                if (!File.Exists(userPath))
                    return "Нет ключа проверки лицензий. Войдите в установщик ещё раз и повторите.";

                LicenseKeyUtils.LicenseData data =
                    LicenseKeyUtils.DecryptLicense(license,
                                                   File.ReadAllText(privatePath),
                                                   File.ReadAllText(userPath));

                if (data == null)
                    return "Лицензия не подходит к этому плагину. Проверьте, что скопирована вся строка и выбран тот плагин.";

                if (LicenseKeyUtils.IsLicenseIsExpired(data))
                    return "Срок этой лицензии закончился (" + data.ExpireDate.ToString("dd.MM.yyyy") + ").";

                if (!LicenseKeyUtils.CheckIfLicenceIsValid(data))
                    return "Лицензия выписана на другой компьютер. Нужна строка запроса именно с этого компьютера.";

                // Only a license that passes every check is stored, under the next free
                // licenseN.dat name, so earlier license files are never overwritten.
                File.WriteAllText(InstallerPaths.NextLicenseFilePath(), license, Encoding.UTF8);
                return null;
            }
            catch (Exception ex)
            {
                // какое именно место сломалось — не показываем пользователю, показываем в лог
                PluginService.Log(ex);
                // Any exception, including a failed file read, maps to the same generic text.
                return "Лицензия не подходит к этому плагину. Проверьте, что скопирована вся строка.";
            }
        }

        // ─── Ключ пользователя на компьютере ─────────────────────────────────

        public static string ReadSavedUserKey()
        {
            string path = Path.Combine(InstallerPaths.LicenseDir, UserKeyFile);
            // Returns the trimmed file content, or null when the file is absent; StartAsync treats
            // both null and empty as having no saved key.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        public static void SaveLogin(string userKey, string userPublicKey, bool trial)
        {
            string dir = InstallerPaths.LicenseDir;
            File.WriteAllText(Path.Combine(dir, LicenseKeyUtils.UserPublicKeyFileName), userPublicKey, Encoding.UTF8);
            // Trial logins store only the public key, so a trial session is not restored
            // automatically on the next start.
            if (!trial) File.WriteAllText(Path.Combine(dir, UserKeyFile), userKey, Encoding.UTF8);
        }
    }
}
