/*
 * Runs real shell commands through HookManager.ExecuteHooksAsync. It checks which hooks run and
 * where they run, how placeholders in their arguments are filled from InstallerConfig and the
 * install folder, and how a failing hook is handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AppInstaller.Core;
using Xunit;

namespace AppInstaller.Tests
{
    public class HookManagerTests
    {
        /// <summary>
        /// Wraps a script as /bin/sh -c "script"; the script must hold no double quotes, since it
        /// is placed between quotes unescaped. Hooks default to PostInstall and to ignoring errors.
        /// </summary>
        private static InstallHook Shell(string name, string script, bool ignoreErrors = true, string phase = "PostInstall") =>
            new InstallHook { Name = name, Phase = phase, Executable = "/bin/sh", Arguments = "-c \"" + script + "\"", IgnoreErrors = ignoreErrors };

        [Fact]
        public async Task Hook_RunsInTheInstallFolderWithPlaceholdersReplaced()
        {
            using var dir = new TempDir();
            var config = new InstallerConfig { AppName = "Tool", AppVersion = "1.2", MainExecutable = "tool.exe" };
            var hooks = new List<InstallHook>
            {
                Shell("write", "echo %APPNAME% %version% %MAINEXE% > out.txt"),
                Shell("other phase", "echo > pre.txt", phase: "PreInstall")
            };

            // The phase is passed as "postinstall", so phase matching must ignore case, and the
            // PreInstall hook must not run.
            await HookManager.ExecuteHooksAsync(hooks, "postinstall", dir.Path, config);

            // %version% shows that placeholders ignore case, and %MAINEXE% becomes a full path in
            // the install folder. out.txt, named without a folder, is found in the install folder,
            // so hooks run with it as their working directory.
            Assert.Equal("Tool 1.2 " + Path.Combine(dir.Path, "tool.exe"), File.ReadAllText(Path.Combine(dir.Path, "out.txt")).Trim());
            Assert.False(File.Exists(Path.Combine(dir.Path, "pre.txt")));
        }

        [Fact]
        public async Task FailingHook_StopsTheRestOnlyWhenErrorsAreNotIgnored()
        {
            using var dir = new TempDir();
            var hooks = new List<InstallHook>
            {
                Shell("ignored", "exit 2"),
                Shell("fatal", "exit 3", ignoreErrors: false),
                Shell("later", "echo > later.txt")
            };

            // Exit code 2 from the first hook is ignored. Exit code 3 from "fatal" throws with the
            // hook's name in the message, and "later" never runs.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                HookManager.ExecuteHooksAsync(hooks, "PostInstall", dir.Path, new InstallerConfig()));

            Assert.Contains("fatal", error.Message);
            Assert.False(File.Exists(Path.Combine(dir.Path, "later.txt")));
        }
    }
}
