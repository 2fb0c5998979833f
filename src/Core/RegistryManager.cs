using System.IO;
using Microsoft.Win32;

namespace AppInstaller.Core
{
    /// <summary>
    /// The Add/Remove Programs entry, under HKLM for all users and HKCU for one user.
    /// </summary>
    public static class RegistryManager
    {
        public const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// Errors are not swallowed: the install fails rather than finishing without an entry to
        /// uninstall it from.
        /// </summary>
        public static void RegisterApp(InstallerConfig config, string targetDir, string uninstallerPath, bool allUsers)
        {
            RegistryKey hive = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
            using RegistryKey key = hive.CreateSubKey(UninstallKeyPath + config.RegistryKeyName);
            key.SetValue("DisplayName", config.AppName);
            key.SetValue("DisplayVersion", config.AppVersion);
            key.SetValue("Publisher", config.Publisher);
            key.SetValue("InstallLocation", targetDir);
            // Quoted, so an install folder with spaces still starts the uninstaller.
            key.SetValue("UninstallString", "\"" + uninstallerPath + "\"");
            key.SetValue("DisplayIcon", Path.Combine(targetDir, string.IsNullOrWhiteSpace(config.IconFile) ? config.MainExecutable : config.IconFile));
        }

        /// <summary>Removes the entry that RegisterApp wrote; a missing entry is not an error.</summary>
        public static void UnregisterApp(InstallerConfig config, bool allUsers)
        {
            RegistryKey hive = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
            using RegistryKey? uninstallKey = hive.OpenSubKey(UninstallKeyPath.TrimEnd('\\'), true);
            uninstallKey?.DeleteSubKeyTree(config.RegistryKeyName, false);
        }
    }
}
