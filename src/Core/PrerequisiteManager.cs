using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace AppInstaller.Core
{
    public static class PrerequisiteManager
    {
        private static readonly (string Prefix, RegistryKey Hive)[] Hives =
        {
            (@"HKLM\", Registry.LocalMachine),
            (@"HKEY_LOCAL_MACHINE\", Registry.LocalMachine),
            (@"HKCU\", Registry.CurrentUser),
            (@"HKEY_CURRENT_USER\", Registry.CurrentUser)
        };

        /// <summary>
        /// Reads RegistryValue under RegistryKey and compares it with ExpectedValue. A leading
        /// hive name picks HKLM or HKCU, HKLM when there is none. A missing key or value, or
        /// any error, counts as not installed.
        /// </summary>
        public static bool IsInstalled(Prerequisite prerequisite)
        {
            try
            {
                string path = (prerequisite.RegistryKey ?? "").Trim();
                RegistryKey hive = Registry.LocalMachine;
                foreach ((string prefix, RegistryKey root) in Hives)
                {
                    if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        hive = root;
                        path = path.Substring(prefix.Length);
                        break;
                    }
                }

                using RegistryKey? key = hive.OpenSubKey(path);
                object? value = key?.GetValue(prerequisite.RegistryValue);
                // A DWORD 1 and a string "1" both match an ExpectedValue of 1.
                return value != null &&
                    string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim(),
                        prerequisite.ExpectedValue.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads the installer into the temp folder and runs it with SilentArgs. Exit code
        /// 3010 means done with a restart pending, which the default /norestart asks for. Every
        /// failure is logged and returns false; this never throws.
        /// </summary>
        public static async Task<bool> InstallPrerequisiteAsync(Prerequisite prerequisite)
        {
            string? installerPath = null;
            try
            {
                var url = new Uri(prerequisite.DownloadUrl);
                string fileName = Path.GetFileName(url.LocalPath);
                // The shell decides how to run a file by its extension.
                if (string.IsNullOrWhiteSpace(Path.GetExtension(fileName))) fileName += ".exe";
                string folder = Path.Combine(Path.GetTempPath(), "Setup " + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                installerPath = Path.Combine(folder, fileName);

                using (var client = new HttpClient())
                using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    await using FileStream file = File.Create(installerPath);
                    await response.Content.CopyToAsync(file);
                }

                // Shell execute lets Windows show the elevation prompt that most runtimes' installers
                // ask for.
                var startInfo = new ProcessStartInfo(installerPath, prerequisite.SilentArgs ?? "") { UseShellExecute = true };
                using Process? process = Process.Start(startInfo);
                if (process == null) return false;
                await process.WaitForExitAsync();
                InstallLog.Write(prerequisite.Name + " installer exited with code " + process.ExitCode + ".");
                return process.ExitCode == 0 || process.ExitCode == 3010;
            }
            catch (Exception ex)
            {
                InstallLog.Write(prerequisite.Name + " could not be installed: " + ex.Message);
                return false;
            }
            finally
            {
                if (installerPath != null)
                {
                    try { Directory.Delete(Path.GetDirectoryName(installerPath)!, true); } catch { }
                }
            }
        }
    }
}
