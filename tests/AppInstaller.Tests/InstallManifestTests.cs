/*
 * Tests InstallManifest: a save-and-load round trip, RemoveOrphans on an upgrade, and Remove on an
 * uninstall. Files are created through TempDir.File with paths relative to a temporary root, and
 * the assertions check what is left on disk.
 */
using System.IO;
using AppInstaller.Core;
using Xunit;

namespace AppInstaller.Tests
{
    public class InstallManifestTests
    {
        [Fact]
        public void SaveThenLoad_KeepsTheRecord()
        {
            using var dir = new TempDir();
            var manifest = new InstallManifest { AppName = "Tool", AppVersion = "2.1", InstallScope = "AllUsers", Files = { "a.txt", "bin/b.dll" }, Directories = { "bin" } };

            manifest.Save(dir.Path);
            InstallManifest? loaded = InstallManifest.Load(dir.Path);

            Assert.NotNull(loaded);
            Assert.Equal("2.1", loaded!.AppVersion);
            Assert.Equal("AllUsers", loaded.InstallScope);
            Assert.Equal(manifest.Files, loaded.Files);
            Assert.Equal(manifest.Directories, loaded.Directories);
            // A folder with no saved manifest gives null rather than an exception.
            Assert.Null(InstallManifest.Load(Path.Combine(dir.Path, "missing")));
        }

        [Fact]
        public void RemoveOrphans_RemovesOnlyWhatTheNewVersionDropped()
        {
            using var root = new TempDir();
            string installDir = Path.Combine(root.Path, "app");
            string outside = root.File("victim.txt");
            string kept = root.File("app/kept.dll");
            string dropped = root.File("app/old/dropped.dll");
            string userFile = root.File("app/user.cfg");
            // kept.dll stays because the new manifest lists it, as KEPT.dll, so matching ignores
            // case. old/dropped.dll goes, and ../victim.txt resolves outside installDir and must
            // be skipped. That makes removed 1; the emptied folder old is deleted too, and
            // user.cfg, named in neither manifest, stays.
            var previous = new InstallManifest { Files = { "kept.dll", "old/dropped.dll", "../victim.txt" }, Directories = { "old" } };
            var current = new InstallManifest { Files = { "KEPT.dll" } };

            int removed = InstallManifest.RemoveOrphans(previous, current, installDir);

            Assert.Equal(1, removed);
            Assert.False(File.Exists(dropped));
            Assert.False(Directory.Exists(Path.Combine(installDir, "old")));
            Assert.True(File.Exists(kept));
            Assert.True(File.Exists(userFile));
            Assert.True(File.Exists(outside));
        }

        [Fact]
        public void Remove_TakesTheInstallAwayButLeavesAFileTheUserAdded()
        {
            using var root = new TempDir();
            string installDir = Path.Combine(root.Path, "app");
            root.File("app/bin/app.dll");
            root.File("app/Uninstall.exe");
            string userFile = root.File("app/notes.txt");
            var manifest = new InstallManifest { Files = { "bin/app.dll" }, Directories = { "bin" } };
            manifest.Save(installDir);

            // Only bin/app.dll is listed, yet afterwards notes.txt must be the sole entry. The
            // emptied bin folder, the saved manifest and Uninstall.exe must all be gone as well.
            Assert.True(manifest.Remove(installDir));

            Assert.Equal(new[] { userFile }, Directory.GetFileSystemEntries(installDir));
            Assert.True(InstallManifest.HasRemainingContent(installDir));
            // Once the user's file is gone, a second Remove with the same manifest must delete the
            // now empty install folder itself.
            File.Delete(userFile);
            manifest.Remove(installDir);
            Assert.False(Directory.Exists(installDir));
        }
    }
}
