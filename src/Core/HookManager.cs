/*
 * Describes prerequisites and install hooks, and runs the hooks that belong to one named phase.
 * ExecuteHooksAsync filters the list by phase and expands placeholders in each hook's arguments.
 * It resolves the executable as given, then against the install directory, then against the setup
 * folder. .ps1 files are routed through PowerShell and .bat or .cmd files through cmd.exe. Each
 * start, exit code and failure is written to InstallLog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AppInstaller.Core {
    public class Prerequisite {
        public string Name { get; set; } = "";
        public string RegistryKey { get; set; } = "";
        public string RegistryValue { get; set; } = "Installed";
        public int ExpectedValue { get; set; } = 1;
        public string DownloadUrl { get; set; } = "";
        public string SilentArgs { get; set; } = "/install /quiet /norestart";
    }

    public class InstallHook {
        public string Name { get; set; } = "";
        /// <summary>
        /// Matched case-insensitively against the phase passed to ExecuteHooksAsync; a hook whose
        /// Phase matches no call never runs.
        /// </summary>
        public string Phase { get; set; } = "PostInstall";
        public string Executable { get; set; } = "";
        public string Arguments { get; set; } = "";
        /// <summary>
        /// Maps to CreateNoWindow, which only suppresses a console window; a program that opens its
        /// own window still shows it.
        /// </summary>
        public bool RunHidden { get; set; } = true;
        /// <summary>
        /// When false, the process is started and left running, and its exit code is neither logged
        /// nor checked.
        /// </summary>
        public bool WaitForExit { get; set; } = true;
        public bool IgnoreErrors { get; set; } = true;
    }

    public static class HookManager {
        /// <summary>
        /// Hooks run in list order, one at a time. A failure on a hook with IgnoreErrors false is
        /// rethrown and the remaining hooks do not run. Cancelling stops before the next hook; a
        /// hook already started runs to its end.
        /// </summary>
        public static async Task ExecuteHooksAsync(List<InstallHook> hooks, string phase, string installDir, InstallerConfig config, IProgress<(int percent, string currentStep)>? progress = null, CancellationToken cancellationToken = default) {
            if (hooks == null || hooks.Count == 0) return;

            foreach (var hook in hooks) {
                // Outside the try below, so IgnoreErrors cannot swallow a cancellation.
                cancellationToken.ThrowIfCancellationRequested();
                // Hooks of other phases and hooks with no executable are skipped without a log
                // entry.
                if (!string.Equals(hook.Phase, phase, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrWhiteSpace(hook.Executable)) continue;

                try {
                    var stepName = !string.IsNullOrWhiteSpace(hook.Name) ? hook.Name : $"Running {phase} action...";
                    // Each hook reports 0 percent with its name, or a generic phase message when
                    // unnamed; nothing is reported when it finishes.
                    progress?.Report((0, stepName));

                    var exePath = hook.Executable;
                    // Placeholder values are inserted without added quotes, so Arguments must
                    // quote a placeholder whose value can contain spaces.
                    var args = hook.Arguments ?? "";

                    // Replace common placeholders
                    args = args.Replace("%INSTALLDIR%", installDir, StringComparison.OrdinalIgnoreCase)
                               .Replace("%APPNAME%", config.AppName, StringComparison.OrdinalIgnoreCase)
                               .Replace("%VERSION%", config.AppVersion, StringComparison.OrdinalIgnoreCase)
                               .Replace("%MAINEXE%", Path.Combine(installDir, config.MainExecutable), StringComparison.OrdinalIgnoreCase);

                    // Resolve paths
                    if (!File.Exists(exePath)) {
                        // A path that exists as given is used unchanged. Otherwise the install
                        // directory is tried before the setup folder, and if neither holds the
                        // file the name is passed on unchanged.
                        var relativeToInstall = Path.Combine(installDir, exePath);
                        var relativeToSetup = Path.Combine(AppContext.BaseDirectory, exePath);
                        if (File.Exists(relativeToInstall))
                            exePath = relativeToInstall;
                        else if (File.Exists(relativeToSetup))
                            exePath = relativeToSetup;
                    }

                    // Keeps a missing install directory from being used as the working directory.
                    var workingDir = Directory.Exists(installDir) ? installDir : Path.GetTempPath();

                    // UseShellExecute must stay false for CreateNoWindow to take effect, so the
                    // file has to be directly executable; scripts get the wrappers below.
                    var startInfo = new ProcessStartInfo {
                        FileName = exePath,
                        Arguments = args,
                        WorkingDirectory = workingDir,
                        CreateNoWindow = hook.RunHidden,
                        UseShellExecute = false
                    };

                    if (exePath.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)) {
                        startInfo.FileName = "powershell.exe";
                        // -ExecutionPolicy Bypass applies to this PowerShell process only, and
                        // -NoProfile skips profile scripts.
                        startInfo.Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{exePath}\" {args}";
                    } else if (exePath.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) || exePath.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)) {
                        startInfo.FileName = "cmd.exe";
                        // cmd /c strips the first and last quote of its command, so the extra
                        // outer pair keeps the script path quoted: /c ""C:\App\setup.cmd" -x".
                        startInfo.Arguments = $"/c \"\"{exePath}\" {args}\"";
                    }

                    InstallLog.Write($"{phase} hook '{hook.Name}': {exePath} {args}".TrimEnd());

                    using var proc = Process.Start(startInfo);
                    // Process.Start can return null without throwing, and then, as when
                    // WaitForExit is false, no exit code is checked.
                    if (proc != null && hook.WaitForExit) {
                        await proc.WaitForExitAsync();
                        InstallLog.Write($"{phase} hook '{hook.Name}' exited with code {proc.ExitCode}.");
                        // A non-zero exit code counts as failure only when IgnoreErrors is false;
                        // the exception is caught just below, logged, then rethrown.
                        if (proc.ExitCode != 0 && !hook.IgnoreErrors) {
                            throw new InvalidOperationException($"Hook '{hook.Name}' failed with exit code {proc.ExitCode}");
                        }
                    }
                } catch (Exception ex) {
                    // Start failures, such as a missing executable, also land here. With
                    // IgnoreErrors true they are logged with "(ignored)" and the loop moves on to
                    // the next hook.
                    InstallLog.Write($"{phase} hook '{hook.Name}' failed: {ex.Message}{(hook.IgnoreErrors ? " (ignored)" : "")}");
                    if (!hook.IgnoreErrors) {
                        throw;
                    }
                }
            }
        }
    }
}
