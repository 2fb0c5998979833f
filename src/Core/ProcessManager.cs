using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace AppInstaller.Core
{
    /// <summary>
    /// Finds and closes the installed application, so that its files can be replaced or removed.
    /// </summary>
    public static class ProcessManager
    {
        /// <summary>How long processes that were asked to close get before they are ended.</summary>
        private const int CloseTimeoutMilliseconds = 10000;

        /// <summary>
        /// True when a process of the exe's name runs, or when the configured mutex exists, which
        /// also catches a copy of the app started from another folder under another name.
        /// </summary>
        public static bool IsAppRunning(string mainExecutable, string mutexName)
        {
            if (!string.IsNullOrWhiteSpace(mutexName))
            {
                try
                {
                    if (Mutex.TryOpenExisting(mutexName, out Mutex? mutex))
                    {
                        mutex.Dispose();
                        return true;
                    }
                }
                catch { }
            }

            Process[] processes = GetProcesses(mainExecutable);
            foreach (Process process in processes) process.Dispose();
            return processes.Length > 0;
        }

        /// <summary>
        /// Asks each process to close its main window, so the user can save their work, waits a
        /// bounded time for those that were asked, then ends every one still running.
        /// </summary>
        public static void CloseApp(string mainExecutable)
        {
            Process[] processes = GetProcesses(mainExecutable);
            var asked = new List<Process>();
            foreach (Process process in processes)
            {
                try
                {
                    // False when the process has no main window to close.
                    if (process.CloseMainWindow()) asked.Add(process);
                }
                catch { }
            }

            Stopwatch waited = Stopwatch.StartNew();
            foreach (Process process in asked)
            {
                try
                {
                    int remaining = Math.Max(0, CloseTimeoutMilliseconds - (int)waited.ElapsedMilliseconds);
                    process.WaitForExit(remaining);
                }
                catch { }
            }

            foreach (Process process in processes)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit(CloseTimeoutMilliseconds);
                    }
                }
                catch { }
                process.Dispose();
            }
        }

        /// <summary>Process names carry no extension, so "App.exe" is looked up as "App".</summary>
        private static Process[] GetProcesses(string mainExecutable)
        {
            string name = Path.GetFileNameWithoutExtension(mainExecutable ?? "");
            if (string.IsNullOrWhiteSpace(name)) return Array.Empty<Process>();
            try
            {
                return Process.GetProcessesByName(name);
            }
            catch
            {
                return Array.Empty<Process>();
            }
        }
    }
}
