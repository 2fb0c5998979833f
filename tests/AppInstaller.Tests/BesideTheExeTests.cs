/*
 * Checks that LicenseManager and InstallerConfig pick up files written into
 * AppContext.BaseDirectory at run time, and fall back when those files are absent or unreadable.
 * Each test writes its files and deletes them in a finally block: the folder is shared by every
 * test in the run, and a leftover file would change what later tests see.
 */
using System;
using System.IO;
using AppInstaller.Core;
using Xunit;

namespace AppInstaller.Tests
{
    /// <summary>LicenseManager and InstallerConfig read their files from beside the exe, here the test binary.</summary>
    public class BesideTheExeTests
    {
        private static string Beside(string name) => Path.Combine(AppContext.BaseDirectory, name);

        [Fact]
        public void License_PrefersTheLanguagesFileThenTheDefault()
        {
            // This is checked before any file is written, so it holds only if no license file was
            // left in the output folder by this run or an earlier one.
            Assert.False(LicenseManager.HasLicense());
            try
            {
                File.WriteAllText(Beside("license.txt"), "Default terms");
                File.WriteAllText(Beside("license_fr.txt"), "Conditions");

                Assert.True(LicenseManager.HasLicense());
                Assert.Equal("Conditions", LicenseManager.GetLicenseText("fr"));
                // No license_de.txt exists, so German falls back to license.txt.
                Assert.Equal("Default terms", LicenseManager.GetLicenseText("de"));
            }
            finally
            {
                File.Delete(Beside("license.txt"));
                File.Delete(Beside("license_fr.txt"));
            }
        }

        [Fact]
        public void Config_ComesFromTheFileElseFromTheDefaults()
        {
            try
            {
                File.WriteAllText(Beside("installer_config.json"), "{ \"AppName\": \"Tool\", \"InstallScope\": \"PerUser\", \"Prerequisites\": [ { \"Name\": \"Runtime\" } ] }");
                InstallerConfig config = InstallerConfig.Load();
                Assert.Equal("Tool", config.AppName);
                Assert.Equal("PerUser", config.InstallScope);
                Assert.Equal("Runtime", Assert.Single(config.Prerequisites).Name);
                // MainExecutable is absent from the JSON, so it keeps its default while the given
                // fields override theirs.
                Assert.Equal("SampleApp.exe", config.MainExecutable);

                // Malformed JSON is expected to give the defaults rather than an exception;
                // "Sample Application" is the default AppName.
                File.WriteAllText(Beside("installer_config.json"), "{ not json");
                Assert.Equal("Sample Application", InstallerConfig.Load().AppName);
            }
            finally
            {
                File.Delete(Beside("installer_config.json"));
            }
        }
    }
}
