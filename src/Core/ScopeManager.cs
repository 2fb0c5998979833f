using System;
using System.IO;
using System.Security.Principal;

namespace AppInstaller.Core
{
    public static class ScopeManager
    {
        /// <summary>
        /// Program Files for all users; %LocalAppData%\Programs for one user, which needs no
        /// administrator rights.
        /// </summary>
        public static string GetDefaultInstallDirectory(InstallerConfig config, bool allUsers)
        {
            string root = allUsers
                ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
            return Path.Combine(root, config.DefaultInstallSubfolder);
        }

        /// <summary>
        /// True when the process runs elevated. With UAC a non-elevated administrator's token does
        /// not hold the Administrators role, so this is false until the process is elevated.
        /// </summary>
        public static bool IsAdministrator()
        {
            // Only Windows can say; elsewhere the process is never treated as elevated.
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }
}
