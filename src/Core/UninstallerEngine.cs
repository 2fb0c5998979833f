using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace AppInstaller.Core
{
    /// <summary>
    /// Takes away what an install put in place. Windows keeps the running Uninstall.exe locked,
    /// so whatever the uninstall cannot delete is handed on to a copy of the exe in the temp
    /// folder, started with /CLEANUP once this process is about to exit.
    /// </summary>
    public static class UninstallerEngine
    {
        /// <summary>How long a cleanup run waits for the uninstaller to exit and release its files.</summary>
        private const int CleanupTimeoutMilliseconds = 30000;

        /// <summary>
        /// An explicit folder wins when it holds an install manifest, then the folder of the
        /// running exe (Uninstall.exe inside the install), then the registered install when its
        /// folder still exists. Null when nothing is installed.
        /// </summary>
        public static string? ResolveInstallDirectory(InstallerConfig config, string? explicitDirectory, string? currentExe)
        {
            if (!string.IsNullOrWhiteSpace(explicitDirectory) && File.Exists(InstallManifest.GetPath(explicitDirectory)))
                return Path.GetFullPath(explicitDirectory);

            string? exeDirectory = string.IsNullOrEmpty(currentExe) ? null : Path.GetDirectoryName(currentExe);
            if (!string.IsNullOrEmpty(exeDirectory) && File.Exists(InstallManifest.GetPath(exeDirectory)))
                return exeDirectory;

            ExistingInstall? existing = UpgradeManager.Detect(config);
            return existing != null && existing.LocationExists ? existing.InstallLocation : null;
        }

        public static bool RequiresElevation(InstallerConfig config, string targetDir)
        {
            return IsAllUsers(config, InstallManifest.Load(targetDir)) && !ScopeManager.IsAdministrator();
        }

        /// <summary>
        /// The manifest records the scope the install used; without one, the scope of the
        /// registry entry decides.
        /// </summary>
        private static bool IsAllUsers(InstallerConfig config, InstallManifest? manifest)
        {
            if (manifest != null)
                return string.Equals(manifest.InstallScope, "AllUsers", StringComparison.OrdinalIgnoreCase);
            return UpgradeManager.Detect(config)?.AllUsers == true;
        }

        /// <summary>
        /// Runs the uninstall, in the scope of the install. Returns once the cleanup of what is
        /// left has been started, without waiting for it.
        /// </summary>
        public static void StartUninstallProcess(InstallerConfig config, string targetDir)
        {
            InstallManifest? recorded = InstallManifest.Load(targetDir);
            bool allUsers = IsAllUsers(config, recorded);
            InstallLog.Write("Uninstalling from " + targetDir + " (" + (allUsers ? "AllUsers" : "PerUser") + ").");

            if (ProcessManager.IsAppRunning(config.MainExecutable, config.AppMutexName))
            {
                InstallLog.Write(config.MainExecutable + " is running; " + (config.AutoCloseRunningProcesses ? "closing it" : "leaving it running") + ".");
                if (config.AutoCloseRunningProcesses)
                {
                    ProcessManager.CloseApp(config.MainExecutable);
                }
            }

            if (config.FileAssociations != null)
            {
                foreach (FileAssociation association in config.FileAssociations)
                {
                    FileAssociationManager.Unregister(association, allUsers);
                    InstallLog.Write("File association removed: " + association.Extension + " -> " + association.ProgId);
                }
            }

            // Both are no-ops when the entry is missing, so they run whatever the options say now.
            EnvironmentManager.RemoveFromPath(targetDir, allUsers);
            EnvironmentManager.RemoveRunAtStartup(config.AppName, allUsers);
            InstallLog.Write("PATH and startup entries removed.");

            // A registered install whose manifest is gone keeps its files; only Uninstall.exe and
            // an emptied folder go.
            InstallManifest manifest = recorded ?? new InstallManifest();
            bool filesRemoved = manifest.Remove(targetDir);
            InstallLog.Write(filesRemoved ? manifest.Files.Count + " file(s) removed." : "Some files are still in use.");

            RegistryManager.UnregisterApp(config, allUsers);
            InstallLog.Write("Removed from Add/Remove Programs.");

            if (filesRemoved && !File.Exists(Path.Combine(targetDir, "Uninstall.exe")))
            {
                InstallLog.Write("Nothing is left to clean up.");
                return;
            }

            // Remove deleted the manifest; the cleanup needs it to tell the install's files from
            // the user's.
            manifest.Save(targetDir);
            StartCleanup(targetDir);
        }

        private static void StartCleanup(string targetDir)
        {
            try
            {
                string? currentExe = Environment.ProcessPath;
                if (string.IsNullOrEmpty(currentExe)) return;
                // The copy itself stays in the temp folder, which Windows' storage cleanup empties.
                string copy = Path.Combine(Path.GetTempPath(), "Setup Cleanup " + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(currentExe, copy, true);

                string arguments = "/CLEANUP " + CommandLineOptions.Quote(targetDir);
                if (InstallLog.IsEnabled)
                    arguments += " /LOG=" + CommandLineOptions.Quote(InstallLog.FilePath);

                // Started outside the install folder: a process whose current folder it is would
                // keep Windows from deleting it.
                using Process? process = Process.Start(new ProcessStartInfo(copy, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
                InstallLog.Write("Cleanup started: " + copy + " " + arguments);
            }
            catch (Exception ex)
            {
                InstallLog.Error("The cleanup could not be started; some files stay in " + targetDir + ".", ex);
            }
        }

        /// <summary>
        /// Run by the copy that StartUninstallProcess started. Waits until the uninstaller has
        /// exited and what is left can be deleted, deletes it, then the folder when it is empty;
        /// files the user put there stay. Never throws.
        /// </summary>
        public static void HandleCleanupArgument(string? directory)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return;
                InstallLog.Section("Cleanup");

                InstallManifest manifest = InstallManifest.Load(directory) ?? new InstallManifest();
                string uninstaller = Path.Combine(directory, "Uninstall.exe");
                Stopwatch waited = Stopwatch.StartNew();
                while (!manifest.Remove(directory) || File.Exists(uninstaller))
                {
                    if (waited.ElapsedMilliseconds >= CleanupTimeoutMilliseconds)
                    {
                        InstallLog.Write("Gave up waiting; some files in " + directory + " are still in use.");
                        break;
                    }
                    Thread.Sleep(500);
                }

                InstallLog.Write(InstallManifest.HasRemainingContent(directory)
                    ? "Kept " + directory + ": it holds files that the install did not put there."
                    : "Removed " + directory + ".");
            }
            catch (Exception ex)
            {
                InstallLog.Error("Cleanup failed.", ex);
            }
        }
    }
}
