/*
 * Tests ExtractionEngine.ExtractPayloadAsync against zip archives that the Payload helper writes
 * to app_payload.zip beside the test binary. The tests cover a normal extraction, an entry that
 * climbs out of the target, and a token that is already cancelled. Every Payload uses the same
 * fixed path, and ZipArchiveMode.Create fails if the file exists. Each Payload must therefore be
 * disposed before the next is built, which the using declarations do.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppInstaller.Core;
using Xunit;

namespace AppInstaller.Tests
{
    public class ExtractionEngineTests
    {
        [Fact]
        public async Task ExtractPayload_WritesAndRecordsFilesAndFolders()
        {
            using var target = new TempDir();
            // A name ending in / with no content is a folder entry. "bin/x64" exists only as the
            // parent of a file, yet it is expected in Directories too.
            using var payload = new Payload(("bin/", null), ("bin/x64/app.dll", "dll"), ("readme.txt", "hello"));

            ExtractionResult result = await ExtractionEngine.ExtractPayloadAsync(target.Path);

            Assert.Equal("hello", File.ReadAllText(Path.Combine(target.Path, "readme.txt")));
            // Files holds paths relative to the target, with the platform separator and no folder
            // entries. Directories is sorted before comparing, since its order is not fixed.
            Assert.Equal(new[] { Path.Combine("bin", "x64", "app.dll"), "readme.txt" }, result.Files);
            Assert.Equal(new[] { "bin", Path.Combine("bin", "x64") }, result.Directories.OrderBy(d => d));
            // Uninstall.exe is not in the payload, so the engine is expected to add it, and it
            // does not appear in Files.
            Assert.True(File.Exists(Path.Combine(target.Path, "Uninstall.exe")));
        }

        [Fact]
        public async Task ExtractPayload_RefusesAnEntryOutsideTheTarget()
        {
            using var target = new TempDir();
            using var payload = new Payload(("../escaped.txt", "x"));

            // The target is the subfolder "app", so "../escaped.txt" would land in the temp folder
            // itself; the next assertion checks that nothing was written there.
            await Assert.ThrowsAsync<SecurityException>(() => ExtractionEngine.ExtractPayloadAsync(Path.Combine(target.Path, "app")));

            Assert.False(File.Exists(Path.Combine(target.Path, "escaped.txt")));
        }

        [Fact]
        public async Task ExtractPayload_StopsWhenCancelled()
        {
            using var target = new TempDir();
            using var payload = new Payload(("a.txt", "a"));

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                ExtractionEngine.ExtractPayloadAsync(target.Path, null, new CancellationToken(true)));

            Assert.False(File.Exists(Path.Combine(target.Path, "a.txt")));
        }
    }

    /// <summary>An app_payload.zip beside the test binary, where ExtractionEngine looks for it.</summary>
    public sealed class Payload : IDisposable
    {
        public static readonly string ZipPath = Path.Combine(AppContext.BaseDirectory, "app_payload.zip");

        /// <summary>
        /// Each entry is a name and its text. A null content leaves the entry empty, which, with a
        /// trailing slash, makes a folder entry.
        /// </summary>
        public Payload(params (string Name, string? Content)[] entries)
        {
            using ZipArchive zip = ZipFile.Open(ZipPath, ZipArchiveMode.Create);
            foreach (var (name, content) in entries)
            {
                ZipArchiveEntry entry = zip.CreateEntry(name);
                if (content != null)
                {
                    using var writer = new StreamWriter(entry.Open());
                    writer.Write(content);
                }
            }
        }

        public void Dispose() => File.Delete(ZipPath);
    }
}
