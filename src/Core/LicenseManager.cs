/*
 * Finds license text by trying four sources in order and returning the first non-empty one. The
 * sources are the embedded resource for the language, the embedded default license, then
 * license_<code>.txt and license.txt beside the executable. HasLicense probes with "en". It is
 * true whenever any of those sources yields text that is not just whitespace, even with no
 * English-specific file.
 */
using System;
using System.IO;
using System.Reflection;

namespace AppInstaller.Core
{
    public static class LicenseManager
    {
        public static bool HasLicense()
        {
            return !string.IsNullOrWhiteSpace(GetLicenseText("en"));
        }

        public static string GetLicenseText(string languageCode)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "AppInstaller.Resources.license_" + languageCode + ".txt";
            
            var text = ReadResourceStream(assembly, resourceName);
            // An empty resource counts as missing, so an empty language file falls through to the
            // default.
            if (!string.IsNullOrEmpty(text)) return text;

            // Fallback to default license.txt
            text = ReadResourceStream(assembly, "AppInstaller.Resources.license.txt");
            if (!string.IsNullOrEmpty(text)) return text;

            // Fallback to external file
            var extLang = Path.Combine(AppContext.BaseDirectory, "license_" + languageCode + ".txt");
            if (File.Exists(extLang))
            {
                // A read error falls through to the next source.
                try { return File.ReadAllText(extLang); } catch { }
            }

            var extDef = Path.Combine(AppContext.BaseDirectory, "license.txt");
            if (File.Exists(extDef))
            {
                try { return File.ReadAllText(extDef); } catch { }
            }

            // Returns an empty string, not null, when nothing is found.
            return string.Empty;
        }

        private static string? ReadResourceStream(Assembly assembly, string resourceName)
        {
            try
            {
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch { }
            // Null covers both a missing resource and a read failure.
            return null;
        }
    }
}
