/*
 * Reads machine identity and installed-product details from WMI and the local-machine registry.
 * GetLicenseId joins the BIOS serial number and the Cryptography MachineGuid with a dot. The
 * product lookups check both the native and the WOW6432Node uninstall roots. Missing keys or
 * values give an empty string rather than an exception.
 */
using System;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace LicensingCommon
{
    public class WmiUtils
    {
        private static readonly string UninstallRegistryKeyRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private static readonly string UninstallWow64RegistryKeyRoot = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        private static readonly string CryptographyWindowsKeyRoot = @"SOFTWARE\Microsoft\Cryptography";


        public static string GetBiosSerialNumber()
        {
            using (var s = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
            {
                ManagementObjectCollection results = s.Get();
                if (results == null || results.Count == 0)
                    return string.Empty;
                ManagementObject mobject = results.Cast<ManagementObject>().FirstOrDefault();
                // Returns empty when there is no first object or its SerialNumber is null.
                return mobject == null ? string.Empty : mobject["SerialNumber"] == null ? string.Empty : mobject["SerialNumber"].ToString();
            }
        }


        /// <summary>
        /// Scans the native root before the WOW64 root and returns the name of the first subkey
        /// whose DisplayName contains productCode, ignoring case; returns empty if nothing matches.
        /// </summary>
        public static string GetInstallerGuid(string productCode)
        {
            foreach (string uninstallRoot in new[] { UninstallRegistryKeyRoot, UninstallWow64RegistryKeyRoot })
            {
                using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(uninstallRoot))
                {
                    // A root that cannot be opened is skipped.
                    if (uninstallKey == null)
                    {
                        continue;
                    }

                    foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        using (RegistryKey appKey = uninstallKey.OpenSubKey(subKeyName))
                        {
                            // A subkey that cannot be opened, or a non-string DisplayName, yields
                            // null and is skipped.
                            string displayName = appKey?.GetValue("DisplayName") as string;
                            if (!string.IsNullOrEmpty(displayName) && displayName.IndexOf(productCode, StringComparison.OrdinalIgnoreCase) >= 0) // IndexOf useful because of versions
                            {
                                return subKeyName;
                            }
                        }
                    }
                }
            }
            
            return string.Empty;
        }

        public static string GetMachineGuid()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CryptographyWindowsKeyRoot))
            {
                // Empty when the key or the MachineGuid value is absent.
                return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
            }
        }

        public static string GetLicenseId()
        {
            // Serial "ABC" and guid "1234" give "ABC.1234"; with both missing the result is ".".
            return $"{GetBiosSerialNumber()}.{GetMachineGuid()}";
        }


        public static bool CheckIfProductInstalled(string productCode)
        {
            // Matches the subkey name exactly, unlike GetInstallerGuid's substring match on
            // DisplayName.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallRegistryKeyRoot + "\\" + productCode))
            using (RegistryKey wow64Key = Registry.LocalMachine.OpenSubKey(UninstallWow64RegistryKeyRoot + "\\" + productCode))
            {
                return key != null || wow64Key != null;
            }
        }
    }
}
