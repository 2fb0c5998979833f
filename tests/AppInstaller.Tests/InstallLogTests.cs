/*
 * Tests the static InstallLog. Start opens a log file and returns its path, Section and Write add
 * lines, and Finish writes the exit code and turns logging off. WriteCrashLog records a failure.
 * The log is process-wide state, so each test finishes it before returning.
 */
using System;
using System.IO;
using AppInstaller.Core;
using Xunit;

namespace AppInstaller.Tests
{
    public class InstallLogTests
    {
        [Fact]
        public void Log_HasTheHeaderTheMessagesAndTheExitCode()
        {
            using var dir = new TempDir();
            // The logs folder doesn't exist yet, so Start is expected to create it.
            string logPath = Path.Combine(dir.Path, "logs", "setup.txt");

            Assert.Equal(logPath, InstallLog.Start(logPath, "Tool", "3.0"));
            InstallLog.Section("Extracting files");
            InstallLog.Finish(4);
            // Written after Finish, this line must be dropped rather than appended.
            InstallLog.Write("after the finish");

            string text = File.ReadAllText(logPath);
            Assert.StartsWith("Tool 3.0 setup log", text);
            Assert.Contains("== Extracting files ==", text);
            Assert.Contains("Finished with exit code 4.", text);
            Assert.DoesNotContain("after the finish", text);
            Assert.False(InstallLog.IsEnabled);
        }

        [Fact]
        public void CrashLog_GoesIntoTheActiveLogElseIntoAReportOfItsOwn()
        {
            using var dir = new TempDir();
            string logPath = Path.Combine(dir.Path, "setup.txt");
            InstallLog.Start(logPath, "Tool", "3.0");
            // While a log is active, the crash details go into it and its path is returned.
            Assert.Equal(logPath, InstallLog.WriteCrashLog("Tool", "3.0", new InvalidOperationException("disk full")));
            InstallLog.Finish(4);
            Assert.Contains("ERROR: Installation failed", File.ReadAllText(logPath));

            // With no log active after Finish, WriteCrashLog must create a report of its own and
            // return its path; the test deletes that file wherever it was written.
            string? report = InstallLog.WriteCrashLog("Crash Test " + Guid.NewGuid().ToString("N"), "3.0", new InvalidOperationException("disk full"));
            try
            {
                Assert.NotNull(report);
                Assert.Contains("disk full", File.ReadAllText(report!));
            }
            finally
            {
                if (report != null) File.Delete(report);
            }
        }
    }
}
