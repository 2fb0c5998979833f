/*
 * Unpacks the installer's zip payload into a target directory, reporting byte-based progress and
 * recording what it wrote. The payload comes from an embedded resource or, failing that, from
 * app_payload.zip beside the running program; only a stream opened from disk is disposed here.
 * Entries are extracted in archive order after a check that rejects any entry resolving outside
 * the destination. Each file's relative path and its parent directories go into the
 * ExtractionResult. Finally the running executable is copied into the destination as
 * Uninstall.exe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace AppInstaller.Core {
    public class ExtractionResult {
        /// <summary>
        /// Paths relative to the destination, one per extracted file entry in archive order;
        /// Uninstall.exe is not listed.
        /// </summary>
        public List<string> Files { get; } = new List<string>();
        /// <summary>
        /// Payload directories created. They are separate from <see cref="Files"/>
        /// so uninstall only removes directories the installer created.
        /// </summary>
        public List<string> Directories { get; } = new List<string>();
    }

    public static class ExtractionEngine {
        public static async Task<ExtractionResult> ExtractPayloadAsync(
            string destinationDir,
            IProgress<(int percent, string currentFile)>? progress = null,
            CancellationToken cancellationToken = default) {

            var result = new ExtractionResult();
            // Case-insensitive, so a directory reached through several entries, or with different
            // casing, is recorded once.
            var createdDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!Directory.Exists(destinationDir))
                Directory.CreateDirectory(destinationDir);

            Stream? payloadStream = null;
            var shouldDisposeStream = false;

            try {
                // Locate embedded resource: "AppInstaller.Resources.app_payload.zip"
                var assembly = Assembly.GetExecutingAssembly();
                payloadStream = assembly.GetManifestResourceStream("AppInstaller.Resources.app_payload.zip");

                if (payloadStream == null) {
                    var localPayloadPath = Path.Combine(AppContext.BaseDirectory, "app_payload.zip");
                    if (File.Exists(localPayloadPath)) {
                        payloadStream = new FileStream(localPayloadPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        shouldDisposeStream = true;
                    }
                }

                if (payloadStream == null)
                    throw new InvalidOperationException("Installer payload (app_payload.zip) was not found embedded in the installer or in the local directory.");

                // leaveOpen is true for the embedded resource stream, so disposing the archive
                // closes only a file stream opened here, which the finally block also disposes.
                using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read, leaveOpen: !shouldDisposeStream);

                // Calculate total size for progress
                long totalBytes = 0;
                // Entries with an empty Name are directories and add nothing; the total is the sum
                // of uncompressed file lengths.
                foreach (var entry in archive.Entries) {
                    if (!string.IsNullOrEmpty(entry.Name))
                        totalBytes += entry.Length;
                }
                // An archive of only directories or empty files would give zero, and 1 avoids a
                // division by zero in the percentages below.
                if (totalBytes == 0) totalBytes = 1;
                long extractedBytes = 0;

                var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationDir));
                // Appending a separator makes the prefix test exact: with root C:\App, the sibling
                // C:\AppData\x does not match C:\App\.
                var rootPrefix = rootPath + Path.DirectorySeparatorChar;

                var buffer = new byte[81920];
                for (int i = 0; i < archive.Entries.Count; i++) {
                    // Checked once per entry; a file already being copied is also cancelled
                    // through the token passed to the read and write calls.
                    cancellationToken.ThrowIfCancellationRequested();

                    var entry = archive.Entries[i];
                    // GetFullPath resolves ".." segments, so an entry like "../x.dll" lands
                    // outside the root and fails the check below.
                    var destinationPath = Path.GetFullPath(Path.Combine(destinationDir, entry.FullName));

                    // Prevent Zip-Slip traversal exploit
                    if (!destinationPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(Path.TrimEndingDirectorySeparator(destinationPath), rootPath, StringComparison.OrdinalIgnoreCase))
                        throw new SecurityException("Invalid archive entry path: " + entry.FullName);

                    if (string.IsNullOrEmpty(entry.Name)) {
                        // Directory entry
                        Directory.CreateDirectory(destinationPath);
                        // Recorded relative to the destination; an entry naming the root itself
                        // gives "." and is skipped by RecordDirectory.
                        RecordDirectory(createdDirectories, destinationDir, destinationPath);
                    } else {
                        // File entry
                        var dir = Path.GetDirectoryName(destinationPath);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        // Reported before the copy starts, so the file name appears even for an
                        // empty file that never enters the copy loop.
                        progress?.Report(((int)(((double)extractedBytes / totalBytes) * 100), entry.Name));

                        using (var entryStream = entry.Open())
                        using (var destStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                            int bytesRead;
                            while ((bytesRead = await entryStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0) {
                                await destStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                                extractedBytes += bytesRead;
                                // Example: 30 MB written of a 120 MB total gives 25; the next line
                                // caps the value at 100.
                                var pct = (int)(((double)extractedBytes / totalBytes) * 100);
                                if (pct > 100) pct = 100;
                                progress?.Report((pct, entry.Name));
                            }
                        }

                        // Relative to destinationDir, such as "bin\tool.dll"; the loop below then
                        // adds "bin" and every further ancestor below the root.
                        var relativePath = Path.GetRelativePath(destinationDir, destinationPath);
                        result.Files.Add(relativePath);

                        // Parents that were already there are recorded too: a reinstall's manifest
                        // replaces the previous one, and the uninstall removes them only when empty.
                        for (var parent = Path.GetDirectoryName(relativePath); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent))
                            createdDirectories.Add(parent);
                    }
                }

                progress?.Report((100, "Finalizing installation..."));

                // Copy current installer executable to installation folder as uninstaller
                var currentProcessPath = Environment.ProcessPath;
                // A failed copy is ignored, so extraction still succeeds without Uninstall.exe; an
                // existing Uninstall.exe is overwritten.
                if (!string.IsNullOrEmpty(currentProcessPath) && File.Exists(currentProcessPath)) {
                    var uninstallerPath = Path.Combine(destinationDir, "Uninstall.exe");
                    try {
                        File.Copy(currentProcessPath, uninstallerPath, true);
                    } catch { }
                }

                // HashSet enumeration order is not defined, so Directories carries no
                // parent-before-child order.
                result.Directories.AddRange(createdDirectories);
                return result;
            } finally {
                if (shouldDisposeStream && payloadStream != null)
                    payloadStream.Dispose();
            }
        }

        static void RecordDirectory(HashSet<string> directories, string destinationDir, string fullPath) {
            // Trailing separators are trimmed so "bin\" from a directory entry and "bin" from a
            // file's parent collapse into one set member.
            var relative = Path.GetRelativePath(destinationDir, fullPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.IsNullOrEmpty(relative) && relative != ".")
                directories.Add(relative);
        }
    }

    /// <summary>
    /// Thrown for an archive entry whose resolved path falls outside the destination; it derives
    /// directly from Exception.
    /// </summary>
    public class SecurityException : Exception {
        public SecurityException(string message) : base(message) { }
    }
}
