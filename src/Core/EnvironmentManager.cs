/*
 * Edits the per-user or machine-wide PATH and Run-at-startup registry values, and notifies running
 * programs when the environment changes. AddToPath and RemoveFromPath compare entries
 * case-insensitively, ignoring trailing slashes. They write the result back as an expandable
 * string and broadcast a setting change only after a write. Every method swallows all exceptions,
 * so a missing key or denied access ends the call silently.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AppInstaller.Core {
    public static class EnvironmentManager {
        private const int HWND_BROADCAST = 0xffff;
        private const uint WM_SETTINGCHANGE = 0x001a;
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageTimeout(
            IntPtr hWnd, uint Msg, UIntPtr wParam, string lParam, uint fuFlags, uint uTimeout, out UIntPtr lpdwResult);

        public static void BroadcastEnvironmentChange() {
            try {
                // SMTO_ABORTIFHUNG with a 2000 ms timeout keeps a hung window from blocking setup,
                // and the "Environment" string tells receivers which setting changed.
                SendMessageTimeout((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, UIntPtr.Zero,
                    "Environment", SMTO_ABORTIFHUNG, 2000, out _);
            } catch { }
        }

        public static void AddToPath(string targetDirectory, bool allUsers) {
            try {
                // allUsers selects the machine-wide environment key under HKLM; otherwise the
                // current user's Environment key is used.
                using var envKey = allUsers
                    ? Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", true)
                    : Registry.CurrentUser.OpenSubKey("Environment", true);

                if (envKey == null)
                    return;

                // DoNotExpandEnvironmentNames keeps entries like %SystemRoot% unexpanded, so they
                // are written back unchanged.
                var path = envKey.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
                var entries = path.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var e in entries) {
                    // Example: target "C:\App\" matches an existing "c:\app", because both sides
                    // drop trailing separators and case is ignored. In that case nothing is
                    // written.
                    if (string.Equals(e.TrimEnd('\\', '/'), targetDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                        return; // already present
                }

                // Appends with exactly one ';' separator: "A;B" and "A;B;" both become "A;B;C",
                // and an empty or absent value becomes just the target.
                var newPath = string.IsNullOrEmpty(path) ? targetDirectory : (path.EndsWith(";") ? path + targetDirectory : path + ";" + targetDirectory);
                envKey.SetValue("Path", newPath, RegistryValueKind.ExpandString);
                BroadcastEnvironmentChange();
            } catch { }
        }

        public static void RemoveFromPath(string targetDirectory, bool allUsers) {
            try {
                using var envKey = allUsers
                    ? Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", true)
                    : Registry.CurrentUser.OpenSubKey("Environment", true);

                if (envKey == null)
                    return;

                var path = envKey.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
                var entries = path.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var filtered = new System.Collections.Generic.List<string>();
                bool changed = false;

                foreach (var e in entries) {
                    // Every matching entry is dropped, duplicates included. When a match triggers
                    // the rewrite, empty segments from ";;" also disappear because of
                    // RemoveEmptyEntries.
                    if (string.Equals(e.TrimEnd('\\', '/'), targetDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                        changed = true;
                    else
                        filtered.Add(e);
                }

                // Writes only when something was removed, so an absent entry leaves the value and
                // its formatting untouched.
                if (changed) {
                    var newPath = string.Join(";", filtered);
                    envKey.SetValue("Path", newPath, RegistryValueKind.ExpandString);
                    BroadcastEnvironmentChange();
                }
            } catch { }
        }

        public static void SetRunAtStartup(string appName, string targetExePath, bool allUsers) {
            try {
                using var runKey = allUsers
                    ? Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)
                    : Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                // The path is quoted so an executable path containing spaces still starts. An
                // existing value of the same name is overwritten, and a missing Run key skips the
                // write.
                runKey?.SetValue(appName, $"\"{targetExePath}\"");
            } catch { }
        }

        public static void RemoveRunAtStartup(string appName, bool allUsers) {
            try {
                using var runKey = allUsers
                    ? Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)
                    : Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                // throwOnMissingValue false makes removing an absent entry a no-op.
                runKey?.DeleteValue(appName, false);
            } catch { }
        }
    }
}
