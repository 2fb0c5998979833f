/*
 * Writes and removes file-type associations under Software\Classes in either the current user's or
 * the machine's hive, then asks the shell to refresh its association cache. Register maps the
 * extension to a ProgId, then gives that ProgId a description, an icon, an open command passing
 * the file as %1 and optionally an extra right-click verb. Unregister deletes the extension key
 * only while it still names this ProgId, then deletes the whole ProgId tree. Both normalize the
 * extension to a leading dot, skip entries lacking an extension or ProgId, and swallow registry
 * errors.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AppInstaller.Core {
    public class FileAssociation {
        public string Extension { get; set; } = "";
        public string ProgId { get; set; } = "";
        public string Description { get; set; } = "";
        public string IconPath { get; set; } = "";
        public bool AddExplorerContextMenu { get; set; }
        /// <summary>
        /// Used both as the menu label and, with spaces removed, as the verb's key name.
        /// </summary>
        public string ContextMenuVerb { get; set; } = "Open with App";
    }

    public static class FileAssociationManager {
        private const uint SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0;

        [DllImport("shell32.dll", SetLastError = true)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        public static void NotifyShell() {
            try {
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            } catch { }
        }

        public static void Register(FileAssociation assoc, string mainExePath, bool allUsers) {
            // A blank extension or ProgId makes the call a no-op with no registry write.
            if (string.IsNullOrWhiteSpace(assoc.Extension) || string.IsNullOrWhiteSpace(assoc.ProgId)) return;

            var ext = assoc.Extension.Trim();
            // Example: "txt" and " .txt " both become ".txt".
            if (!ext.StartsWith(".")) ext = "." + ext;

            var progId = assoc.ProgId.Trim();
            var desc = !string.IsNullOrWhiteSpace(assoc.Description) ? assoc.Description : progId;

            try {
                var baseRoot = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
                const string classesPath = @"Software\Classes";

                // CreateSubKey opens the key when it already exists, so registering again
                // overwrites values rather than failing.
                using var classesKey = baseRoot.CreateSubKey(classesPath);
                if (classesKey == null) return;

                // 1. Create extension key mapping to ProgId
                using (var extKey = classesKey.CreateSubKey(ext)) {
                    // The extension key's unnamed default value names the ProgId that handles it.
                    extKey?.SetValue("", progId);
                }

                // 2. Create ProgId definition
                using (var progIdKey = classesKey.CreateSubKey(progId)) {
                    if (progIdKey != null) {
                        progIdKey.SetValue("", desc);

                        // Set default icon
                        var iconPath = string.IsNullOrWhiteSpace(assoc.IconPath)
                            ? null
                            : (System.IO.Path.IsPathRooted(assoc.IconPath)
                                ? assoc.IconPath
                                : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(mainExePath) ?? "", assoc.IconPath));

                        // A relative IconPath resolves against the main executable's folder. When
                        // that file is missing, the executable's own icon is used, and the ",0"
                        // suffix selects icon index 0.
                        var defaultIcon = iconPath != null && System.IO.File.Exists(iconPath)
                            ? iconPath + ",0"
                            : mainExePath + ",0";

                        using (var iconKey = progIdKey.CreateSubKey("DefaultIcon")) {
                            iconKey?.SetValue("", defaultIcon);
                        }

                        // Set shell open command (opening file with %1 parameter)
                        using (var cmdKey = progIdKey.CreateSubKey(@"shell\open\command")) {
                            // The executable and %1 are both quoted so paths with spaces reach the
                            // program as single arguments.
                            var cmd = $"\"{mainExePath}\" \"%1\"";
                            cmdKey?.SetValue("", cmd);
                        }

                        // Explorer Right-Click Context Menu
                        if (assoc.AddExplorerContextMenu && !string.IsNullOrWhiteSpace(assoc.ContextMenuVerb)) {
                            // Example: "Open with App" gives key shell\OpenwithApp, whose default
                            // value then holds the original text as the menu label.
                            var verb = assoc.ContextMenuVerb.Replace(" ", "");
                            using var menuKey = progIdKey.CreateSubKey($@"shell\{verb}\command");
                            var cmd = $"\"{mainExePath}\" \"%1\"";
                            menuKey?.SetValue("", cmd);

                            // The verb key was created together with its command subkey just
                            // above, so reopening it for write sets its label.
                            using var labelKey = progIdKey.OpenSubKey($@"shell\{verb}", true);
                            labelKey?.SetValue("", assoc.ContextMenuVerb);
                        }
                    }
                }

                NotifyShell();
            } catch { }
        }

        public static void Unregister(FileAssociation assoc, bool allUsers) {
            if (string.IsNullOrWhiteSpace(assoc.Extension) || string.IsNullOrWhiteSpace(assoc.ProgId)) return;

            var ext = assoc.Extension.Trim();
            if (!ext.StartsWith(".")) ext = "." + ext;

            var progId = assoc.ProgId.Trim();

            try {
                var baseRoot = allUsers ? Registry.LocalMachine : Registry.CurrentUser;
                const string classesPath = @"Software\Classes";

                using var classesKey = baseRoot.OpenSubKey(classesPath, true);
                if (classesKey == null) return;

                // Remove extension mapping if it points to the same ProgId
                using (var extKey = classesKey.OpenSubKey(ext)) {
                    // The extension key is left in place when its default value names a different
                    // ProgId.
                    if (extKey != null && string.Equals(extKey.GetValue("") as string, progId, StringComparison.OrdinalIgnoreCase)) {
                        classesKey.DeleteSubKeyTree(ext, false);
                    }
                }

                // Remove ProgId tree
                classesKey.DeleteSubKeyTree(progId, false);
                // The ProgId tree is deleted whatever the extension check found, and a missing
                // tree is not an error because throwOnMissingSubKey is false.
                NotifyShell();
            } catch { }
        }
    }
}
