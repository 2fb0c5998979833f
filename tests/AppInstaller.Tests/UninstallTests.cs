/*
 * Lays out a real per-user install in a temporary folder using the project's own extraction,
 * manifest, PATH, association and registration steps. It then checks how the uninstaller finds the
 * install folder, decides on elevation, removes what it installed and cleans up afterwards.
 * Dispose clears the Environment and Software registry trees and deletes the temporary root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AppInstaller.Core;
using Microsoft.Win32;
using Xunit;

namespace AppInstaller.Tests
{
    public class UninstallTests : IDisposable
    {
        private readonly TempDir _root = new TempDir();
        private readonly string _installDir;
        private readonly InstallerConfig _config = new InstallerConfig
        {
            AppName = "Tool",
            RegistryKeyName = "ToolUninstallTest",
            MainExecutable = "tool" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe",
            FileAssociations = new List<FileAssociation> { new FileAssociation { Extension = ".tdoc", ProgId = "Tool.Document" } }
        };

        public UninstallTests()
        {
            // The install folder sits inside the temporary root, so tests can create sibling
            // folders such as Other and elsewhere.
            _installDir = Path.Combine(_root.Path, "Tool");
            // AddToPath writes into this key, which every Windows profile has.
            Registry.CurrentUser.CreateSubKey("Environment").Dispose();
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree("Environment", false);
            Registry.CurrentUser.DeleteSubKeyTree("Software", false);
            _root.Dispose();
        }

        /// <summary>A per-user install laid out with the project's own steps.</summary>
        private async Task InstallAsync()
        {
            ExtractionResult extraction;
            using (new Payload(("tool.exe", "exe"), ("lib/core.dll", "dll")))
                extraction = await ExtractionEngine.ExtractPayloadAsync(_installDir);
            // Records the PerUser scope and exactly the files and folders that extraction
            // produced.
            new InstallManifest { InstallScope = "PerUser", Files = extraction.Files, Directories = extraction.Directories }.Save(_installDir);
            EnvironmentManager.AddToPath(_installDir, false);
            FileAssociationManager.Register(_config.FileAssociations[0], Path.Combine(_installDir, "tool.exe"), false);
            RegistryManager.RegisterApp(_config, _installDir, Path.Combine(_installDir, "Uninstall.exe"), false);
        }

        [Fact]
        public async Task ResolveInstallDirectory_TakesTheExplicitFolderThenTheExesThenTheRegisteredOne()
        {
            string elsewhere = Path.Combine(_root.Path, "elsewhere", "Setup.exe");
            // Before anything is installed, none of the three sources yields a folder.
            Assert.Null(UninstallerEngine.ResolveInstallDirectory(_config, null, elsewhere));
            await InstallAsync();
            string other = Path.Combine(_root.Path, "Other");
            // Other holds only an empty manifest, which is enough for the explicit argument below
            // to pick it.
            new InstallManifest().Save(Directory.CreateDirectory(other).FullName);

            // An explicit folder wins over the folder of the running exe.
            Assert.Equal(other, UninstallerEngine.ResolveInstallDirectory(_config, other, Path.Combine(_installDir, "Uninstall.exe")));
            // Here elsewhere is a file path in a folder that does not exist, so the exe's own
            // folder is used instead.
            Assert.Equal(_installDir, UninstallerEngine.ResolveInstallDirectory(_config, elsewhere, Path.Combine(_installDir, "Uninstall.exe")));
            // When neither argument leads to an install, the location recorded by RegisterApp is
            // used.
            Assert.Equal(_installDir, UninstallerEngine.ResolveInstallDirectory(_config, null, elsewhere));
            // The manifest says PerUser, so no elevation is needed.
            Assert.False(UninstallerEngine.RequiresElevation(_config, _installDir));

            Directory.Delete(_installDir, true);
            // With the folder gone, even the registered location is not returned.
            Assert.Null(UninstallerEngine.ResolveInstallDirectory(_config, null, elsewhere));
        }

        [Fact]
        public void RequiresElevation_ForAnAllUsersInstallWithoutAdministratorRights()
        {
            Directory.CreateDirectory(_installDir);
            new InstallManifest { InstallScope = "AllUsers" }.Save(_installDir);

            // Comparing against IsAdministrator lets the test pass under an admin account and an
            // ordinary one.
            Assert.Equal(!ScopeManager.IsAdministrator(), UninstallerEngine.RequiresElevation(_config, _installDir));
        }

        [Fact]
        public async Task Uninstall_LeavesNothingOfTheInstallButKeepsAUserFile()
        {
            await InstallAsync();
            string userFile = Path.Combine(_installDir, "notes.txt");
            File.WriteAllText(userFile, "mine");

            UninstallerEngine.StartUninstallProcess(_config, _installDir);

            // Only the user's file may remain. Installed files and lib are removed, but the folder
            // is kept because it is not empty.
            Assert.Equal(new[] { userFile }, Directory.GetFileSystemEntries(_installDir));
            Assert.DoesNotContain(_installDir, Registry.CurrentUser.OpenSubKey("Environment")!.GetValue("Path") as string ?? "");
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\.tdoc"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\Tool.Document"));
            // The uninstall entry is gone, so Detect finds nothing.
            Assert.Null(UpgradeManager.Detect(_config));
        }

        [Fact]
        public async Task Cleanup_RemovesWhatWasLeftAndTheEmptiedFolder()
        {
            await InstallAsync();

            UninstallerEngine.HandleCleanupArgument(_installDir);

            // With nothing left in it, the install folder itself is removed.
            Assert.False(Directory.Exists(_installDir));
            // A folder that does not exist must not cause an exception.
            UninstallerEngine.HandleCleanupArgument(Path.Combine(_root.Path, "missing"));
        }
    }
}
