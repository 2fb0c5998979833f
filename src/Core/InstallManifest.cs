using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AppInstaller.Core
{
    /// <summary>
    /// Record of what an install put on disk, stored in the install directory as
    /// install-manifest.json.
    /// </summary>
    public class InstallManifest
    {
        public const string FileName = "install-manifest.json";

        public string AppName { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public string InstallScope { get; set; } = "PerUser";
        public string InstallDate { get; set; } = "";

        /// <summary>Relative paths of every payload file, with the separator of the system that wrote them.</summary>
        public List<string> Files { get; set; } = new();

        /// <summary>Relative paths of payload subdirectories, in discovery order.</summary>
        public List<string> Directories { get; set; } = new();

        /// <summary>Full paths of shortcuts this install created.</summary>
        public List<string> Shortcuts { get; set; } = new();

        /// <summary>Folders holding those shortcuts (the Start Menu group).</summary>
        public List<string> ShortcutFolders { get; set; } = new();

        public static string GetPath(string installDir) => Path.Combine(installDir, FileName);

        /// <summary>
        /// Returns null when there is no manifest, it cannot be read or parsed, or it holds the
        /// JSON literal null.
        /// </summary>
        public static InstallManifest? Load(string installDir)
        {
            try
            {
                string path = GetPath(installDir);
                if (!File.Exists(path)) return null;
                return JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(path));
            }
            catch
            {
                return null;
            }
        }

        public void Save(string installDir)
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                // Errors are swallowed. Nothing tells the caller whether the file was written.
                File.WriteAllText(GetPath(installDir), JsonSerializer.Serialize(this, options));
            }
            catch { }
        }

        // -- Reconciliation --------------------------------------------------

        /// <summary>
        /// Removes what `previous` had but `current` no longer does.
        ///
        /// Directories are emptied deepest-first and only when empty; anything the user (or
        /// the build) placed in the folder by other means is left alone.
        /// </summary>
        public static int RemoveOrphans(InstallManifest previous, InstallManifest current, string installDir)
        {
            // Case is ignored, so "Bin/App.dll" in one manifest and "bin/app.dll" in the other are
            // the same file and are not deleted.
            var keep = new HashSet<string>(current.Files, StringComparer.OrdinalIgnoreCase);
            // Counts deleted files and shortcuts only. Directories are not counted.
            int removed = 0;

            foreach (string relative in previous.Files)
            {
                if (keep.Contains(relative)) continue;
                // A rooted or ".." entry makes Path.Combine leave the install directory; e.g.
                // Path.Combine(dir, "C:/Windows/x") is just "C:/Windows/x". IsUnder drops such
                // entries.
                string full = Path.Combine(installDir, relative);
                if (PathSafety.IsUnder(installDir, full) && TryDeleteFile(full)) removed++;
            }

            // Runs after the file deletions, so directories emptied by them can be removed too.
            foreach (string relative in DeepestFirst(previous.Directories))
            {
                string full = Path.Combine(installDir, relative);
                if (!PathSafety.IsUnder(installDir, full)) continue;
                TryDeleteEmptyDirectory(full);
            }

            var keepShortcuts = new HashSet<string>(current.Shortcuts, StringComparer.OrdinalIgnoreCase);
            foreach (string link in previous.Shortcuts)
            {
                // Shortcuts are full paths, so they are checked against the shortcut roots, not
                // the install directory.
                if (keepShortcuts.Contains(link) || !IsRemovableShortcut(link)) continue;
                if (TryDeleteFile(link)) removed++;
            }

            var keepFolders = new HashSet<string>(current.ShortcutFolders, StringComparer.OrdinalIgnoreCase);
            foreach (string folder in previous.ShortcutFolders)
            {
                if (!keepFolders.Contains(folder) && IsRemovableShortcutFolder(folder))
                    TryDeleteEmptyDirectory(folder);
            }

            return removed;
        }

        /// <summary>
        /// Removes everything this manifest recorded, then the directories that it proves
        /// were empty.
        ///
        /// Returns false when a recorded file is still present afterwards - the signal
        /// that an .exe is still locked.
        /// </summary>
        public bool Remove(string installDir)
        {
            // Every step only attempts a delete. Failures are ignored here and show up in the
            // final check.
            foreach (string relative in Files)
            {
                string full = Path.Combine(installDir, relative);
                if (PathSafety.IsUnder(installDir, full))
                    TryDeleteFile(full);
            }

            foreach (string link in Shortcuts)
            {
                if (IsRemovableShortcut(link))
                    TryDeleteFile(link);
            }

            // Uninstall.exe and the manifest itself are not listed in Files.
            TryDeleteFile(Path.Combine(installDir, "Uninstall.exe"));
            TryDeleteFile(GetPath(installDir));

            // Shortcut folders are tried only after their shortcuts are gone, and are removed only
            // if empty.
            foreach (string folder in ShortcutFolders)
            {
                if (IsRemovableShortcutFolder(folder))
                    TryDeleteEmptyDirectory(folder);
            }

            // Deepest first, so a child is removed before its parent is checked for emptiness.
            foreach (string relative in DeepestFirst(Directories))
            {
                string full = Path.Combine(installDir, relative);
                if (PathSafety.IsUnder(installDir, full))
                    TryDeleteEmptyDirectory(full);
            }

            // Finally the install directory itself, if it is now empty.
            TryDeleteEmptyDirectory(installDir);

            // Only recorded files are checked. Leftover user files or folders do not make this
            // false.
            return !Files.Any(relative => File.Exists(Path.Combine(installDir, relative)));
        }

        /// <summary>True when the install directory still holds content after cleanup.</summary>
        public static bool HasRemainingContent(string installDir)
        {
            try
            {
                return Directory.Exists(installDir) && Directory.EnumerateFileSystemEntries(installDir).Any();
            }
            catch
            {
                // An unreadable directory reports no content.
                return false;
            }
        }

        /// <summary>
        /// Manifests record full paths, so a stale or hostile manifest could aim a shortcut
        /// delete anywhere. A shortcut is only ever ours when it lies under one of the places
        /// this setup writes them, with a .lnk extension.
        /// </summary>
        private static bool IsRemovableShortcut(string path)
        {
            if (string.IsNullOrWhiteSpace(path) ||
                !path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return false;

            // A per-user and an all-users location for both the desktop and the Start Menu
            // programs folder.
            string[] roots =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
            };
            return roots.Any(root => !string.IsNullOrEmpty(root) && PathSafety.IsUnder(root, path));
        }

        /// <summary>As above, for the Start Menu folder the manifest remembers.</summary>
        private static bool IsRemovableShortcutFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;

            // Desktops are left out: only Start Menu groups are ever removed as folders.
            string[] roots =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)
            };
            return roots.Any(root => !string.IsNullOrEmpty(root) && PathSafety.IsUnder(root, path));
        }

        /// <summary>
        /// Sorts by separator count, then by length, both descending: "a/b/c" before "a/b" before
        /// "a". Both separator kinds count, so a path with either separator sorts by its depth.
        /// </summary>
        private static IEnumerable<string> DeepestFirst(IEnumerable<string> directories) =>
            directories.OrderByDescending(d => d.Count(c => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar))
                       .ThenByDescending(d => d.Length);

        private static bool TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // File.Delete fails on read-only files, so the attributes are cleared first.
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    // True only when the file existed and the delete did not throw.
                    return true;
                }
            }
            catch { }
            return false;
        }

        private static void TryDeleteEmptyDirectory(string path)
        {
            try
            {
                // Non-empty directories are left alone, and any error is ignored.
                if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
                    Directory.Delete(path);
            }
            catch { }
        }

    }
}
