/*
 * Edits a product's per-user Windows uninstall entry and compatibility settings through the
 * registry. UpdateUninstallVersionAndIcon finds the entry under HKCU by DisplayName through
 * GetUninstallRegistryKeyByProductName, then writes its icon and version.
 * AddCompatibilityExclusion adds the uninstaller path, built from InstalledFolder and
 * UninstallExe, to the Compatibility Assistant exclusion list. Dispose releases the held uninstall
 * key when one is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using log4net;
using Microsoft.Win32;

namespace Jalsatro.Install.Common
{
    public class UninstallHelper : IDisposable
    {
        private const string UninstallString = "UninstallString";
        private const string DisplayNameKey = "DisplayName";
        public const string UninstallStringFile = "UninstallString.bat";

        private static readonly ILog Log = LogManager.GetLogger(typeof(UninstallHelper));

        public string InstalledFolder { get; private set; }

        public string UninstallFile { get; private set; }

        public string UninstallExe { get; private set; }

        private readonly RegistryKey _uninstallRegistryKey;

        public static void UpdateUninstallVersionAndIcon(Version version, string mainAppPath, string productName, SimpleLog log)
        {
            log.Debug("Updating uninstall");
            RegistryKey uninstallRegistryKey = GetUninstallRegistryKeyByProductName(productName);
            // When no entry matches, a warning is logged and nothing is written.
            if (uninstallRegistryKey == null)
            {
                log.Warn("Uninstall registry key was not found for " + productName);
                return;
            }

            log.Info("Updating registry key " + uninstallRegistryKey.Name);
            uninstallRegistryKey.SetValue("DisplayIcon", mainAppPath);
            // DisplayVersion is left untouched when version is null. Otherwise new Version(2, 3,
            // 1), for example, is written as "2.3.1".
            if (version != null)
                uninstallRegistryKey.SetValue("DisplayVersion", version.ToString());

            log.Debug("Registry updated");
        }

        private static RegistryKey GetUninstallRegistryKeyByProductName(string productName)
        {
            const string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
            // The Uninstall key is opened read-only, and null is returned when it is absent for
            // this user.
            RegistryKey rkInstall = Registry.CurrentUser.OpenSubKey(uninstallKey);
            if (rkInstall == null)
                return null;

            foreach (string subKeyName in rkInstall.GetSubKeyNames())
            {
                // Each product subkey is opened with SetValue rights so the caller can write to
                // the key that is returned.
                RegistryKey key = rkInstall.OpenSubKey(subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree,
                                            RegistryRights.QueryValues | RegistryRights.SetValue |
                                            RegistryRights.EnumerateSubKeys |
                                            RegistryRights.Notify | RegistryRights.ReadPermissions);

                // A subkey that is gone by the time it is opened yields null and is skipped.
                if (key == null) continue;

                // Value names are unique within a key, so at most one value passes this ordinal,
                // case-sensitive filter.
                foreach (
                    string appKey in
                        key.GetValueNames().Where(appKey => appKey.Equals(DisplayNameKey)))
                {
                    // GetValue returns an object, so only a string exactly equal to productName
                    // matches. A mismatch breaks out to the next subkey, and the first match in
                    // enumeration order is returned.
                    if (!key.GetValue(appKey).Equals(productName))
                        break;

                    return key;
                }
            }
            return null;
        }

        public void AddCompatibilityExclusion()
        {
            //Add our executable to the compatibility exclusion list to avoid the user the "Compatibility Assistant"

            string uninstallFile = Path.Combine(InstalledFolder, UninstallExe);
            string subKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant";
            // Path.Combine runs before this try, so a null InstalledFolder or UninstallExe throws
            // to the caller instead of being swallowed.
            try
            {
                RegistryKey rkCompatibility =
                   Registry.CurrentUser.OpenSubKey(subKey, true);
                if (rkCompatibility == null) return;

                // The value is read as a multi-string. If it is missing or of another type, "as"
                // yields null and the list starts empty.
                string[] exclList = rkCompatibility.GetValue("ExecutablesToExclude") as string[];
                var inclList = new List<string>();
                if (exclList != null)
                    inclList.AddRange(exclList);

                // The path is added only when it is not already listed, so running this again
                // keeps a single entry.
                if (!inclList.Contains(uninstallFile))
                    inclList.Add(uninstallFile);

                // A subkey with the same name is created if absent. The list itself is stored as a
                // value on rkCompatibility.
                if (rkCompatibility.OpenSubKey("ExecutablesToExclude") == null)
                {
                    rkCompatibility.CreateSubKey("ExecutablesToExclude");
                }

                // A string[] is stored as REG_MULTI_SZ and replaces the whole list. Any failure in
                // this block is ignored by the empty catch.
                rkCompatibility.SetValue("ExecutablesToExclude", inclList.ToArray());
            }
            catch { }
        }

        public void Dispose()
        {
            if (_uninstallRegistryKey != null)
                _uninstallRegistryKey.Dispose();
        }
    }
}
