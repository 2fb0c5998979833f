/*
 * Startup path of a WPF installer that parses the command line, loads the installer configuration
 * and picks one outcome: cleanup, help, an argument error, a silent install or uninstall, or the
 * interactive wizard. Each early branch calls Shutdown with its exit code and returns, so the
 * order of the checks decides which request wins when several are given. The silent run resolves
 * scope and target directory, checks for administrator rights, and turns the result into an exit
 * code: 0, 1 or 4. The scope, directory, logging and install helpers are internal static, so other
 * code in the assembly can call them.
 */
using System;
using System.IO;
using System.Windows;
using AppInstaller.Core;

namespace AppInstaller
{
    public partial class App : Application
    {
        /// <summary>
        /// Runs once at startup. Every path except the wizard ends the process through Shutdown.
        /// The wizard path returns with the window shown, so the application keeps running.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            CommandLineOptions options = CommandLineOptions.Parse(e.Args);
            // The configuration is loaded before any branch because the application name and
            // version appear in every log header, message and dialog title below.
            InstallerConfig config = InstallerConfig.Load();

            // Cleanup is checked first, so help, unknown arguments and uninstall mode are never
            // looked at in a cleanup run. It always exits with 0, whatever HandleCleanupArgument
            // does, as long as it returns.
            if (options.IsCleanup)
            {
                if (options.LogRequested)
                {
                    InstallLog.Start(options.LogPath, config.AppName, config.AppVersion, true);
                }

                UninstallerEngine.HandleCleanupArgument(options.CleanupDirectory);
                InstallLog.Finish(0);
                Shutdown(0);
                return;
            }

            // Help comes before the unknown-argument check, so "/? /bogus" shows the usage text
            // and exits with 0 instead of failing.
            if (options.ShowHelp)
            {
                string help = CommandLineOptions.GetUsageText(config.AppName);
                if (ConsoleOutput.IsAttached)
                {
                    ConsoleOutput.WriteLine(help);
                }
                else
                {
                    MessageBox.Show(help, config.AppName + " Setup", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                Shutdown(0);
                return;
            }

            // Unknown arguments stop the run with exit code 1. This happens before any log is
            // started, so the message goes only to the console and, when boxes are not suppressed
            // and no console is attached, to a dialog.
            if (options.HasUnknownArguments)
            {
                string message = "Unrecognised command line argument(s): " + string.Join(" ", options.UnknownArguments) +
                    Environment.NewLine + Environment.NewLine + "Run Setup.exe /? to see the supported options.";
                ConsoleOutput.WriteLine(message);
                if (!options.SuppressMessageBoxes && !ConsoleOutput.IsAttached)
                {
                    MessageBox.Show(message, config.AppName + " Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                Shutdown(1);
                return;
            }

            // A copy of Setup.exe named Uninstall.exe must enter uninstall mode as well.
            bool isUninstallMode = options.Uninstall;
            // Environment.ProcessPath can be null, hence the check. A file named "UNINSTALL.exe"
            // gives the name "UNINSTALL", which matches ignoring case, so uninstall mode is forced
            // even without the uninstall option.
            string processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath) &&
                Path.GetFileNameWithoutExtension(processPath).Equals("Uninstall", StringComparison.OrdinalIgnoreCase))
            {
                isUninstallMode = true;
            }

            if (options.LogRequested)
            {
                // Start returns the path of the log it opened, or null when it could not create
                // one. The run continues either way; only the console message differs.
                string path = InstallLog.Start(options.LogPath, config.AppName, config.AppVersion, false);
                if (path != null)
                {
                    ConsoleOutput.WriteLine("Logging to " + path);
                    InstallLog.Write("Mode: " + options.DescribeForLog());
                }
                else
                {
                    ConsoleOutput.WriteLine("Warning: the log file could not be created; continuing without a log.");
                }
            }

            // Unsupported arguments only produce warnings, unlike unknown ones, which abort. These
            // warnings come after the log is started, so they reach the log too.
            foreach (var unsupported in options.UnsupportedArguments)
            {
                string ignored = "Warning: " + unsupported + " is not supported by this installer and was ignored.";
                ConsoleOutput.WriteLine(ignored);
                InstallLog.Write(ignored);
            }

            if (!string.IsNullOrWhiteSpace(options.Language))
            {
                // The language is set before the silent and wizard branches split, so both use it.
                LocalizationManager.Instance.SetLanguage(options.Language);
                InstallLog.Write("Language set to " + options.Language + ".");
            }

            if (options.IsSilent)
            {
                // The same exit code closes the log and ends the process, so the log records the
                // code the caller receives.
                int exitCode = await RunSilentAsync(options, config, isUninstallMode, processPath);
                InstallLog.Finish(exitCode);
                Shutdown(exitCode);
                return;
            }

            // ── Interactive mode: show wizard ──
            try
            {
                // A theme failure does not stop the wizard. It is only logged and the default look
                // stays in place.
                InstallerTheme.Apply(config);
            }
            catch (Exception themeException)
            {
                InstallLog.Write("Theme could not be applied (" + themeException.Message + "); using the default.");
            }

            // The wizard receives the uninstall decision made above, including the one forced by
            // the executable name, together with the parsed options.
            MainWindow wizardWindow = new MainWindow(isUninstallMode, options);
            wizardWindow.Show();
        }

        /// <summary>
        /// Performs the full install or uninstall without any UI.
        /// </summary>
        /// <returns>The process exit code: 0 success, 1 nothing done, 4 fatal.</returns>
        private static async System.Threading.Tasks.Task<int> RunSilentAsync(
            CommandLineOptions options, InstallerConfig config, bool isUninstallMode, string currentExe)
        {
            // No upgrade detection runs in uninstall mode. With a null existing install,
            // ResolveAllUsers falls back to the command line and the configuration only.
            ExistingInstall? detectedExisting = isUninstallMode ? null : UpgradeManager.Detect(config);
            bool allUsers = ResolveAllUsers(options, config, detectedExisting);

            // The command-line directory and the running executable's path are passed in to find
            // the installation to remove. A null result means nothing was found, and the run ends
            // with 1 before the try block.
            string uninstallTarget = isUninstallMode
                ? UninstallerEngine.ResolveInstallDirectory(config, options.InstallDirectory, currentExe)
                : null;

            if (isUninstallMode && uninstallTarget == null)
            {
                string noInstallMessage = config.AppName + " is not installed for this user or machine; nothing to uninstall.";
                InstallLog.Error(noInstallMessage);
                ConsoleOutput.WriteLine(noInstallMessage);
                if (!options.SuppressMessageBoxes && !ConsoleOutput.IsAttached)
                {
                    MessageBox.Show(noInstallMessage, config.AppName + " Setup", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                return 1;
            }

            // uninstallTarget cannot be null here in uninstall mode, because the null case
            // returned above.
            string targetDir = isUninstallMode
                ? uninstallTarget!
                : ResolveTargetDirectory(options, config, detectedExisting, allUsers);

            LogTarget(config, targetDir, allUsers, detectedExisting);

            // Everything inside the try block that throws is turned into a crash log and exit code
            // 4. The checks that return 1 are ordinary refusals, not failures.
            try
            {
                if (isUninstallMode)
                {
                    // The elevation check runs before anything is touched, so a refused uninstall
                    // changes nothing.
                    if (UninstallerEngine.RequiresElevation(config, targetDir))
                    {
                        string elevationMessage = config.AppName + " is installed for all users; uninstalling it requires administrator rights. Run the uninstaller from an elevated process.";
                        InstallLog.Error(elevationMessage);
                        ConsoleOutput.WriteLine(elevationMessage);
                        if (!options.SuppressMessageBoxes && !ConsoleOutput.IsAttached)
                        {
                            MessageBox.Show(elevationMessage, config.AppName + " Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                        }

                        return 1;
                    }

                    InstallLog.Section("Uninstalling");
                    // 0 is returned as soon as StartUninstallProcess returns. This method does not
                    // wait on any result from that call.
                    UninstallerEngine.StartUninstallProcess(config, targetDir);
                    return 0;
                }

                // An all-users install without administrator rights is refused with 1 before
                // InstallAsync, so nothing is written.
                if (allUsers && !ScopeManager.IsAdministrator())
                {
                    string notElevated = config.AppName + " was asked to install for all users, which requires administrator rights. Run the installer from an elevated process, or install for the current user with /CURRENTUSER.";
                    InstallLog.Error(notElevated);
                    ConsoleOutput.WriteLine(notElevated);
                    if (!options.SuppressMessageBoxes && !ConsoleOutput.IsAttached)
                    {
                        MessageBox.Show(notElevated, config.AppName + " Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    return 1;
                }

                // The silent run passes no step or progress reporters and no cancellation token,
                // so the install runs to completion or throws.
                await InstallAsync(options, config, targetDir, allUsers);
                ConsoleOutput.WriteLine($"{config.AppName} {config.AppVersion} installed to {targetDir}");
                return 0;
            }
            catch (Exception ex)
            {
                // WriteCrashLog may return null. The message then omits the "Details:" line but is
                // still shown and the code is still 4.
                string crashPath = InstallLog.WriteCrashLog(config.AppName, config.AppVersion, ex);
                string failureMessage = config.AppName + " setup failed: " + ex.Message;
                if (crashPath != null)
                {
                    failureMessage += Environment.NewLine + "Details: " + crashPath;
                }

                ConsoleOutput.WriteLine(failureMessage);
                if (!options.SuppressMessageBoxes && !ConsoleOutput.IsAttached)
                {
                    MessageBox.Show(failureMessage, config.AppName + " Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                return 4;
            }
        }

        /// <summary>What the run is about to do, in the log of the silent run and the wizard alike.</summary>
        internal static void LogTarget(InstallerConfig config, string targetDir, bool allUsers, ExistingInstall? detectedExisting)
        {
            // Writes only to the log and changes no state.
            InstallLog.Write($"Application: {config.AppName} {config.AppVersion} ({config.Publisher})");
            InstallLog.Write("Target directory: " + targetDir);
            InstallLog.Write("Scope: " + (allUsers ? "AllUsers" : "PerUser"));

            if (detectedExisting != null)
            {
                InstallLog.Write("Existing installation found: version " + detectedExisting.DisplayVersion + " at " + detectedExisting.InstallLocation);
                // Only the sign of the comparison is used: a positive result is logged as an
                // upgrade, zero as a reinstall and a negative one as a downgrade.
                int versionComparison = UpgradeManager.CompareVersions(config.AppVersion, detectedExisting.DisplayVersion);
                InstallLog.Write(versionComparison > 0 ? "This is an upgrade." : (versionComparison == 0 ? "This is a reinstall of the same version." : "This is a downgrade."));
            }
        }

        /// <summary>
        /// Resolve scope: command line wins, then the existing installation, then the designer
        /// choice. The silent run and the wizard both start from this.
        /// </summary>
        internal static bool ResolveAllUsers(CommandLineOptions options, InstallerConfig config, ExistingInstall? detectedExisting)
        {
            // Any non-null scope other than "AllUsers" means per-user. For example, Scope
            // "allusers" gives true, and Scope "PerUser" gives false even when the configuration
            // says AllUsers. Only a null scope falls through to the configuration value.
            bool allUsers = string.Equals(options.Scope, "AllUsers", StringComparison.OrdinalIgnoreCase)
                || (options.Scope == null && string.Equals(config.InstallScope, "AllUsers", StringComparison.OrdinalIgnoreCase));

            // A detected install whose folder no longer exists still gets logged as existing,
            // but it is not reused for scope or target directory.
            if (detectedExisting != null && detectedExisting.LocationExists && options.Scope == null)
            {
                // Without a scope on the command line, an existing installation decides it.
                allUsers = detectedExisting.AllUsers;
            }

            // Example: with no scope option, configuration AllUsers and an existing per-user
            // install whose folder exists, the result is false.
            return allUsers;
        }

        /// <summary>
        /// Same precedence as the scope. For a folder that still exists, the reused path is the
        /// existing install's location whatever scope was resolved. allUsers only affects the
        /// default directory used when neither of the first two sources applies.
        /// </summary>
        internal static string ResolveTargetDirectory(CommandLineOptions options, InstallerConfig config, ExistingInstall? detectedExisting, bool allUsers)
        {
            // An explicit directory from the command line is used even when an existing
            // installation sits elsewhere.
            return options.InstallDirectory
                ?? (detectedExisting != null && detectedExisting.LocationExists ? detectedExisting.InstallLocation : ScopeManager.GetDefaultInstallDirectory(config, allUsers));
        }

        /// <summary>
        /// The install itself, from closing the running app to the registry entry, for the silent
        /// run and the wizard alike. Throws on any failure, and OperationCanceledException when
        /// cancelled; steps already done are left in place. Each step is reported to steps by its
        /// text key before it runs.
        /// </summary>
        internal static async System.Threading.Tasks.Task InstallAsync(
            CommandLineOptions options, InstallerConfig config, string targetDir, bool allUsers,
            IProgress<string>? steps = null,
            IProgress<(int percent, string currentStep)>? progress = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Cancellation is checked only at step boundaries here. Inside a step, only the hook
            // and extraction calls receive the token.
            void Step(string key)
            {
                cancellationToken.ThrowIfCancellationRequested();
                steps?.Report(key);
            }

            // ── Close running application ──
            Step("StepClosingApp");
            // A running application that is not closed does not stop the install; the choice is
            // only logged. The command-line setting, when present, overrides the configuration
            // default.
            if (ProcessManager.IsAppRunning(config.MainExecutable, config.AppMutexName))
            {
                bool closeRequested = options.CloseApplications ?? config.AutoCloseRunningProcesses;
                InstallLog.Write(config.MainExecutable + " is running; " + (closeRequested ? "closing it" : "leaving it running") + ".");
                if (closeRequested)
                {
                    ProcessManager.CloseApp(config.MainExecutable);
                }
            }

            // ── Prerequisites ──
            if (config.Prerequisites != null && config.Prerequisites.Count > 0)
            {
                // This step is reported only when prerequisites are configured, so listeners may
                // not see it in every run.
                Step("StepPrerequisites");
                InstallLog.Section("Prerequisites");
                foreach (Prerequisite prereq in config.Prerequisites)
                {
                    if (PrerequisiteManager.IsInstalled(prereq))
                    {
                        InstallLog.Write(prereq.Name + ": already present.");
                        continue;
                    }

                    InstallLog.Write(prereq.Name + ": installing.");
                    bool ok = await PrerequisiteManager.InstallPrerequisiteAsync(prereq);
                    InstallLog.Write(prereq.Name + ": " + (ok ? "installed" : "FAILED") + ".");
                    if (!ok)
                    {
                        // The first missing component that fails to install aborts the run, and
                        // the components after it are not attempted.
                        throw new InvalidOperationException("Required component '" + prereq.Name + "' could not be installed.");
                    }
                }
            }

            // ── Pre-install actions ──
            Step("StepPreInstall");
            InstallLog.Section("Pre-install actions");
            // Hooks get the target directory, the progress reporter and the token, so they can
            // report and be cancelled.
            await HookManager.ExecuteHooksAsync(config.Hooks, "PreInstall", targetDir, config, progress, cancellationToken);

            // ── Extract the embedded payload ──
            Step("StepExtracting");
            InstallLog.Section("Extracting files");
            // Loaded before the payload is written and long before the new manifest is saved, so
            // it still describes the previous installation. It is null on a first install.
            InstallManifest? previousManifest = InstallManifest.Load(targetDir);
            ExtractionResult extraction = await ExtractionEngine.ExtractPayloadAsync(targetDir, progress, cancellationToken);
            // The files and directories reported by the extraction feed the new manifest, which
            // later decides what counts as an orphan.
            InstallLog.Write($"{extraction.Files.Count} file(s) written to {targetDir}.");

            // ── Shortcuts, PATH, startup, file associations ──
            Step("StepShortcuts");
            // These lists go into the manifest. With /NOICONS they stay empty, so the new manifest
            // records no shortcuts.
            var createdShortcuts = new System.Collections.Generic.List<string>();
            var createdShortcutFolders = new System.Collections.Generic.List<string>();
            string mainExePath = Path.Combine(targetDir, config.MainExecutable);
            string uninstallerPath = Path.Combine(targetDir, "Uninstall.exe");
            // iconPath stays null when no icon file is configured, and each shortcut is created
            // with that null value.
            string? iconPath = string.IsNullOrWhiteSpace(config.IconFile) ? null : Path.Combine(targetDir, config.IconFile);

            if (options.NoIcons)
            {
                InstallLog.Write("Shortcuts skipped (/NOICONS).");
            }
            else
            {
                if (config.CreateDesktopShortcut)
                {
                    createdShortcuts.Add(ShortcutManager.CreateDesktopShortcut(config.AppName, mainExePath, config.Description, allUsers, iconPath));
                }

                if (config.CreateStartMenuShortcut)
                {
                    createdShortcuts.Add(ShortcutManager.CreateStartMenuShortcut(config.AppName, mainExePath, config.Description, allUsers, config.StartMenuFolder, iconPath));
                    // The uninstall shortcut needs both a Start menu shortcut and a named Start
                    // menu folder. Its folder path is recorded so it can be removed later.
                    if (!string.IsNullOrWhiteSpace(config.StartMenuFolder))
                    {
                        createdShortcutFolders.Add(ShortcutManager.GetStartMenuFolderPath(config.StartMenuFolder, allUsers));
                        if (config.CreateUninstallShortcut)
                        {
                            createdShortcuts.Add(ShortcutManager.CreateUninstallShortcut(config.AppName, uninstallerPath, allUsers, config.StartMenuFolder, iconPath));
                        }
                    }
                }

                foreach (string shortcut in createdShortcuts)
                {
                    InstallLog.Write("Shortcut created: " + shortcut);
                }
            }

            // PATH, startup and file-association changes do not depend on /NOICONS.
            if (config.OptionAddToPath)
            {
                EnvironmentManager.AddToPath(targetDir, allUsers);
                InstallLog.Write("Added to PATH.");
            }

            if (config.OptionStartWithWindows)
            {
                EnvironmentManager.SetRunAtStartup(config.AppName, mainExePath, allUsers);
                InstallLog.Write("Registered to run at startup.");
            }

            // A null association list is skipped, and each entry is registered against the main
            // executable with the install's scope.
            if (config.FileAssociations != null)
            {
                foreach (FileAssociation association in config.FileAssociations)
                {
                    FileAssociationManager.Register(association, mainExePath, allUsers);
                    InstallLog.Write("File association registered: " + association.Extension + " -> " + association.ProgId);
                }
            }

            // ── Post-install actions ──
            Step("StepPostInstall");
            InstallLog.Section("Post-install actions");
            await HookManager.ExecuteHooksAsync(config.Hooks, "PostInstall", targetDir, config, progress, cancellationToken);

            // ── Manifest, orphan cleanup, uninstall registry entry ──
            Step("StepRegistering");
            // InstallDate is local time formatted as text, for example "2024-05-01 14:30:00"
            // style, with a 24-hour clock.
            InstallManifest manifest = new InstallManifest
            {
                AppName = config.AppName,
                AppVersion = config.AppVersion,
                InstallScope = allUsers ? "AllUsers" : "PerUser",
                InstallDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Files = extraction.Files,
                Directories = extraction.Directories,
                Shortcuts = createdShortcuts,
                ShortcutFolders = createdShortcutFolders
            };
            manifest.Save(targetDir);

            if (previousManifest != null)
            {
                // Orphans are removed only after the new manifest is saved, by comparing it with
                // the previous one. No previous manifest means no orphan removal.
                int removedOrphans = InstallManifest.RemoveOrphans(previousManifest, manifest, targetDir);
                InstallLog.Write($"{removedOrphans} item(s) from the previous version removed.");
            }

            // The Add/Remove Programs entry is written last, so a run that throws at any earlier
            // step leaves no entry.
            RegistryManager.RegisterApp(config, targetDir, uninstallerPath, allUsers);
            InstallLog.Write("Registered in Add/Remove Programs as '" + config.RegistryKeyName + "'.");
        }
    }
}
