/*
 * Tests the pieces a silent install relies on: finding an earlier install from its uninstall
 * entry, comparing versions, choosing the default folder for each scope, checking prerequisites in
 * the registry, handling a failed prerequisite download, and finding and closing a running app.
 * Dispose deletes the Software trees of both HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE, so entries
 * written by one test never reach the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AppInstaller.Core;
using Microsoft.Win32;
using Xunit;

namespace AppInstaller.Tests
{
    public class SilentInstallPartsTests : IDisposable
    {
        /// <summary>
        /// RegistryKeyName names the uninstall subkey opened below, and MainExecutable is joined to
        /// the install folder to form DisplayIcon.
        /// </summary>
        private readonly InstallerConfig _config = new InstallerConfig { AppName = "Tool", AppVersion = "2.5.0", RegistryKeyName = "ToolTest", MainExecutable = "tool.exe" };

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree("Software", false);
            Registry.LocalMachine.DeleteSubKeyTree("Software", false);
        }

        [Fact]
        public void Detect_FindsWhatRegisterAppRecorded()
        {
            using var dir = new TempDir();
            // Before RegisterApp has run there is no uninstall entry, so Detect must return null.
            Assert.Null(UpgradeManager.Detect(_config));

            // The last argument true asks for an all-users install, so the entry lands under
            // HKEY_LOCAL_MACHINE and AllUsers reads back true.
            RegistryManager.RegisterApp(_config, dir.Path, Path.Combine(dir.Path, "Uninstall.exe"), true);
            ExistingInstall? found = UpgradeManager.Detect(_config);

            Assert.NotNull(found);
            Assert.Equal("2.5.0", found!.DisplayVersion);
            Assert.Equal(dir.Path, found.InstallLocation);
            Assert.True(found.AllUsers);
            // LocationExists is true here because TempDir has already created the folder.
            Assert.True(found.LocationExists);
            using RegistryKey entry = Registry.LocalMachine.OpenSubKey(RegistryManager.UninstallKeyPath + "ToolTest")!;
            // UninstallString must be the uninstaller path in double quotes.
            Assert.Equal("\"" + Path.Combine(dir.Path, "Uninstall.exe") + "\"", entry.GetValue("UninstallString"));
            Assert.Equal(Path.Combine(dir.Path, "tool.exe"), entry.GetValue("DisplayIcon"));
        }

        [Fact]
        public void CompareVersions_ComparesPartsAsNumbers()
        {
            // Parts are compared as numbers, so 10 beats 9. Compared as text, "1.10" would sort
            // before "1.9".
            Assert.True(UpgradeManager.CompareVersions("1.10", "1.9") > 0);
            Assert.True(UpgradeManager.CompareVersions("2.0", "10.0") < 0);
            // A missing part counts as zero, so "1.0" equals "1.0.0".
            Assert.Equal(0, UpgradeManager.CompareVersions("1.0", "1.0.0"));
            Assert.True(UpgradeManager.CompareVersions("1.0.1", "1.0") > 0);
        }

        [Fact]
        public void DefaultInstallDirectory_DependsOnTheScope()
        {
            // A default InstallerConfig installs as "SampleApp". Per-user goes under
            // LocalApplicationData\Programs and all-users under Program Files.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SampleApp"),
                ScopeManager.GetDefaultInstallDirectory(new InstallerConfig(), false));
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SampleApp"),
                ScopeManager.GetDefaultInstallDirectory(new InstallerConfig(), true));
        }

        [Fact]
        public void IsInstalled_ComparesTheValueInTheNamedHive()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Vendor\Runtime"))
                key.SetValue("Installed", 1);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Vendor\Runtime"))
                key.SetValue("Version", "2");

            // The HKCU prefix selects the current user's hive, and with no RegistryValue set the
            // check must pass for this key.
            Assert.True(PrerequisiteManager.IsInstalled(new Prerequisite { RegistryKey = @"HKCU\Software\Vendor\Runtime" }));
            // With no prefix the key is looked up in HKEY_LOCAL_MACHINE. There the stored value is
            // the string "2" while ExpectedValue is the number 2, and the two must count as equal.
            Assert.True(PrerequisiteManager.IsInstalled(new Prerequisite { RegistryKey = @"Software\Vendor\Runtime", RegistryValue = "Version", ExpectedValue = 2 }));
            // The result must be false even though this key exists under HKEY_LOCAL_MACHINE, where
            // it holds only Version.
            Assert.False(PrerequisiteManager.IsInstalled(new Prerequisite { RegistryKey = @"HKEY_LOCAL_MACHINE\Software\Vendor\Runtime" }));
            Assert.False(PrerequisiteManager.IsInstalled(new Prerequisite { RegistryKey = @"HKCU\Software\Vendor\Missing" }));
        }

        [Fact]
        public async Task InstallPrerequisite_IsFalseWhenTheDownloadFails()
        {
            // Binding to port 0 lets the OS pick a free port. The listener is stopped at once so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // Serves exactly one request and answers it with 404.
            Task answer = server.GetContextAsync().ContinueWith(t =>
            {
                t.Result.Response.StatusCode = 404;
                t.Result.Response.Close();
            });

            // A 404 must make the call return false instead of throwing.
            bool ok = await PrerequisiteManager.InstallPrerequisiteAsync(new Prerequisite { Name = "Runtime", DownloadUrl = $"http://127.0.0.1:{port}/runtime.exe" });

            Assert.False(ok);
            // Waiting confirms the request was served. The timeout makes the test fail rather than
            // hang if no request arrives.
            await answer.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void RunningApp_IsFoundByNameOrMutexAndClosed()
        {
            using var dir = new TempDir();
            // A copy of sleep under a name no other process has, so only this test's process is ended.
            string name = "ait" + Guid.NewGuid().ToString("N").Substring(0, 10);
            string exe = Path.Combine(dir.Path, name);
            File.Copy("/bin/sleep", exe);
            // Sets the copied binary's mode to owner read and execute so it can be started.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            using Process process = Process.Start(exe, "60");
            try
            {
                // The name is passed with ".exe" while the process itself has no extension, so the
                // lookup must match either way. An empty mutex name leaves only the name check.
                Assert.True(ProcessManager.IsAppRunning(name + ".exe", ""));

                ProcessManager.CloseApp(name + ".exe");

                Assert.True(process.WaitForExit(10000));
                Assert.False(ProcessManager.IsAppRunning(name + ".exe", ""));
                // Once the process has exited, holding a mutex under the app's name alone must
                // make IsAppRunning report true.
                using var mutex = new Mutex(false, name);
                Assert.True(ProcessManager.IsAppRunning(name + ".exe", name));
            }
            finally
            {
                // Kills the process if an assertion failed before CloseApp ended it.
                if (!process.HasExited) process.Kill();
            }
        }
    }
}
