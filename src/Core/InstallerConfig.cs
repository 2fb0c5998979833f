/*
 * Holds every installer setting with a built-in default. Load returns the first of three sources
 * that deserializes to a non-null object: the embedded JSON resource, then installer_config.json
 * in the app's base folder, then a fresh default instance. Deserialization uses default
 * System.Text.Json settings. JSON property names must therefore match the C# names exactly,
 * including case, and any property absent from the JSON keeps its initializer value. A source that
 * cannot be opened or parsed is skipped without error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppInstaller.Core
{
    /// <summary>
    /// Installer configuration. Defaults are built in; a JSON file (embedded as a resource
    /// named AppInstaller.Resources.installer_config.json, or an installer_config.json next
    /// to the EXE) overrides them.
    /// </summary>
    public class InstallerConfig
    {
        // Identity
        public string AppName { get; set; } = "Sample Application";
        public string AppVersion { get; set; } = "1.0.0";
        public string Publisher { get; set; } = "Acme Innovations";
        public string Description { get; set; } = "A modern sample desktop application.";

        // Payload
        public string MainExecutable { get; set; } = "SampleApp.exe";
        public string DefaultInstallSubfolder { get; set; } = "SampleApp";

        // Shortcuts
        public bool CreateDesktopShortcut { get; set; } = true;
        public bool CreateStartMenuShortcut { get; set; } = true;
        public string IconFile { get; set; } = "";
        public string StartMenuFolder { get; set; } = "";

        // Uninstall / finish
        public bool CreateUninstallShortcut { get; set; } = true;
        public bool LaunchAfterInstall { get; set; } = true;
        public string RegistryKeyName { get; set; } = "SampleApp";

        // Appearance
        public string Theme { get; set; } = "Midnight";
        /// <summary>
        /// InstallerTheme.Apply passes this to ThemePalette.TryParseHex; when that yields no color,
        /// the theme's own accent is kept.
        /// </summary>
        public string AccentColor { get; set; } = "";

        // Running-process handling before install/update/uninstall
        public string AppMutexName { get; set; } = "";
        public bool AutoCloseRunningProcesses { get; set; } = true;

        // Install scope: "PerUser" (current user only, no UAC) or "AllUsers" (admin required).
        public string InstallScope { get; set; } = "AllUsers";

        // Options
        public bool OptionAddToPath { get; set; }
        public bool OptionStartWithWindows { get; set; }

        // Advanced
        public List<FileAssociation> FileAssociations { get; set; } = new List<FileAssociation>();
        public List<Prerequisite> Prerequisites { get; set; } = new List<Prerequisite>();
        public List<InstallHook> Hooks { get; set; } = new List<InstallHook>();

        /// <summary>Loads configuration: embedded resource, else installer_config.json in the base folder, else defaults.</summary>
        public static InstallerConfig Load()
        {
            try
            {
                // The executing assembly is this installer's own, so the config must be embedded
                // in it under exactly this resource name.
                var assembly = Assembly.GetExecutingAssembly();
                using var stream = assembly.GetManifestResourceStream("AppInstaller.Resources.installer_config.json");
                if (stream != null)
                {
                    using var reader = new StreamReader(stream);
                    var cfg = JsonSerializer.Deserialize<InstallerConfig>(reader.ReadToEnd());
                    // A JSON literal null deserializes to null and falls through to the next
                    // source.
                    if (cfg != null) return cfg;
                }
            }
            catch { }

            // AppContext.BaseDirectory is the running app's folder, not the current working
            // directory.
            var file = Path.Combine(AppContext.BaseDirectory, "installer_config.json");
            if (File.Exists(file))
            {
                // An unreadable or malformed file falls back to the defaults instead of throwing.
                try
                {
                    var cfg = JsonSerializer.Deserialize<InstallerConfig>(File.ReadAllText(file));
                    if (cfg != null) return cfg;
                }
                catch { }
            }

            return new InstallerConfig();
        }
    }
}
