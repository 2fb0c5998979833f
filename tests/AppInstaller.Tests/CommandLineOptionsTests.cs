/*
 * Tests CommandLineOptions.Parse against a full set of installer switches and against stray or
 * unhandled ones. It then checks that the string from BuildElevationCommandLine, once a real
 * process has split it, parses back to the same settings.
 */
using System;
using System.Diagnostics;
using AppInstaller.Core;
using Xunit;

namespace AppInstaller.Tests
{
    public class CommandLineOptionsTests
    {
        [Fact]
        public void Parse_ReadsSwitchesAndValuesAsTheHelpListsThem()
        {
            // Switches match without regard to case, as /currentuser shows. /DIR takes its value
            // from the next argument, while /LANG and /LOG use =. The quotes around the log path
            // are expected to be removed.
            var options = CommandLineOptions.Parse(new[]
            {
                "/VERYSILENT", "/SUPPRESSMSGBOXES", "/DIR", @"C:\Apps\Tool", "/currentuser", "/NOICONS",
                "/NOCLOSEAPPLICATIONS", "/LANG=de", "/LOG=\"C:\\logs\\setup.txt\"", "/NORESTART"
            });

            Assert.True(options.IsSilent);
            Assert.True(options.SuppressMessageBoxes);
            Assert.Equal(@"C:\Apps\Tool", options.InstallDirectory);
            Assert.Equal("PerUser", options.Scope);
            Assert.True(options.NoIcons);
            Assert.False(options.CloseApplications);
            Assert.Equal("de", options.Language);
            Assert.True(options.LogRequested);
            Assert.Equal(@"C:\logs\setup.txt", options.LogPath);
            Assert.False(options.HasUnknownArguments);
            Assert.Empty(options.UnsupportedArguments);
        }

        [Fact]
        public void Parse_SeparatesUnknownFromUnsupportedArguments()
        {
            // /TASKS is known but unsupported, so it is listed apart, and "desktop" after it is
            // consumed as its value: it is absent from both lists. /LOG without = takes no next
            // argument, so LogRequested is true, LogPath is null and log.txt counts as unknown.
            var options = CommandLineOptions.Parse(new[] { "stray", "/BOGUS", "/TASKS", "desktop", "/LOG", "log.txt" });

            Assert.Equal(new[] { "stray", "/BOGUS", "log.txt" }, options.UnknownArguments);
            Assert.Equal(new[] { "/TASKS" }, options.UnsupportedArguments);
            Assert.True(options.LogRequested);
            Assert.Null(options.LogPath);
        }

        [Theory]
        [InlineData(@"C:\Program Files\Tool")]
        [InlineData(@"C:\")]
        public void BuildElevationCommandLine_ParsesBackIntoTheSameProperties(string directory)
        {
            // The log path has a space and the C:\ case ends in a backslash, so both must survive
            // quoting. Under the Windows rules a backslash before a closing quote needs doubling,
            // or it escapes that quote.
            string line = CommandLineOptions.BuildElevationCommandLine(directory, "fr", @"C:\Temp\my log.txt", true, true);
            // Split as Windows splits a command line (a backslash before a quote escapes it):
            // Process applies the same rules to Arguments here, and printf echoes each argument.
            using Process printf = Process.Start(new ProcessStartInfo("printf", "\"%s\\n\" " + line) { RedirectStandardOutput = true })!;
            // printf prints one argument per line, so splitting on newlines recovers the
            // arguments. Reading to the end before WaitForExit keeps a full output pipe from
            // blocking the child while the test waits.
            string[] args = printf.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            printf.WaitForExit();

            var options = CommandLineOptions.Parse(args);

            // The elevated command line is expected to ask for the all-users scope.
            Assert.Equal("AllUsers", options.Scope);
            Assert.Equal(directory, options.InstallDirectory);
            Assert.Equal("fr", options.Language);
            Assert.Equal(@"C:\Temp\my log.txt", options.LogPath);
            Assert.True(options.NoIcons);
            Assert.True(options.SuppressMessageBoxes);
            Assert.False(options.HasUnknownArguments);
        }
    }
}
