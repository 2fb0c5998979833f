using System;
using System.IO;
using Microsoft.Win32;

namespace AppInstaller.Core
{
    /// <summary>
    /// An install found through the Add/Remove Programs entry that RegistryManager.RegisterApp
    /// wrote.
    /// </summary>
    public class ExistingInstall
    {
        public string DisplayVersion { get; set; } = "";
        public string InstallLocation { get; set; } = "";
        public bool AllUsers { get; set; }

        /// <summary>The entry can outlive its folder, for example after the folder was deleted by hand.</summary>
        public bool LocationExists => !string.IsNullOrWhiteSpace(InstallLocation) && Directory.Exists(InstallLocation);
    }

    public static class UpgradeManager
    {
        /// <summary>
        /// The current user's entry is looked at first, then the machine's. Returns null when
        /// neither exists.
        /// </summary>
        public static ExistingInstall? Detect(InstallerConfig config)
        {
            return Read(Registry.CurrentUser, config, false) ?? Read(Registry.LocalMachine, config, true);
        }

        private static ExistingInstall? Read(RegistryKey? hive, InstallerConfig config, bool allUsers)
        {
            try
            {
                using RegistryKey? key = hive?.OpenSubKey(RegistryManager.UninstallKeyPath + config.RegistryKeyName);
                if (key == null) return null;
                return new ExistingInstall
                {
                    DisplayVersion = key.GetValue("DisplayVersion") as string ?? "",
                    InstallLocation = key.GetValue("InstallLocation") as string ?? "",
                    AllUsers = allUsers
                };
            }
            catch
            {
                // An unreadable entry counts as no install.
                return null;
            }
        }

        /// <summary>
        /// Compares dotted versions part by part as numbers, so "1.10" is after "1.9" and a
        /// missing part counts as 0 ("1.0" equals "1.0.0"). A part that is not a number counts as
        /// 0 as well.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            string[] left = (a ?? "").Split('.');
            string[] right = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                int comparison = Part(left, i).CompareTo(Part(right, i));
                if (comparison != 0) return comparison;
            }
            return 0;
        }

        private static long Part(string[] parts, int index) =>
            index < parts.Length && long.TryParse(parts[index].Trim(), out long value) ? value : 0;
    }
}
