/*
 * Appends timestamped lines to one UTF-8 text log. Start chooses or resolves the path, creates its
 * folder, and writes a header or a continuation marker. Only then does it publish the path, and
 * that path is what switches every other write on. Section, Error and Finish all go through Write,
 * which does nothing while no path is set. Each file operation swallows its own exceptions, so
 * logging cannot stop an install. WriteCrashLog reuses the active log when there is one and
 * otherwise writes a separate failure report to the temp folder.
 */
using System;
using System.IO;
using System.Text;

namespace AppInstaller.Core
{
    /// <summary>
    /// Detailed installation log. This records what was asked, what was detected, and
    /// exactly where an install stopped.
    /// </summary>
    public static class InstallLog
    {
        /// <summary>
        /// Makes appends from concurrent threads in this process, and the publishing of _path in
        /// Start, run one at a time.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Null means logging is off; it is set only after Start has written its first text, and
        /// cleared by Finish or by a failed Start.
        /// </summary>
        private static string _path;

        public static bool IsEnabled => _path != null;
        public static string FilePath => _path;

        /// <summary>
        /// Starts logging. A null or blank path logs to a new file in the temp folder.
        /// `continuation` appends to an existing log instead of starting a new one, so an
        /// earlier process's record is not erased.
        /// </summary>
        public static string Start(string requestedPath, string appName, string appVersion, bool continuation = false)
        {
            try
            {
                // A blank request gets a temp file named from the sanitized app name plus a
                // yyyy-MM-dd HHmmss stamp; a given path is made absolute, so later appends do not
                // depend on the current directory.
                string path = string.IsNullOrWhiteSpace(requestedPath)
                    ? Path.Combine(Path.GetTempPath(), $"Setup Log {Sanitize(appName)} {DateTime.Now:yyyy-MM-dd HHmmss}.txt")
                    : Path.GetFullPath(requestedPath);

                // GetDirectoryName gives null or empty for a root path, so only a real, missing
                // folder is created.
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                lock (Gate)
                {
                    // Both branches append rather than overwrite, so a reused path keeps its
                    // earlier text; a continuation adds only a one-line marker carrying this
                    // process id.
                    if (continuation)
                        File.AppendAllText(path, $"--- continued in process {Environment.ProcessId} ---{Environment.NewLine}", Encoding.UTF8);
                    else
                        File.AppendAllText(path,
                            $"{appName} {appVersion} setup log{Environment.NewLine}" +
                            $"Started {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
                            $"Command line: {Environment.CommandLine}{Environment.NewLine}" +
                            $"Windows: {Environment.OSVersion.VersionString} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")}){Environment.NewLine}" +
                            $"User: {Environment.UserName}{Environment.NewLine}" +
                            $"{new string('-', 70)}{Environment.NewLine}",
                            Encoding.UTF8);
                    // Publishing the path last means a failure while writing the header leaves
                    // logging off through the catch below.
                    _path = path;
                }
                return path;
            }
            catch
            {
                // Any failure, such as a bad path or no permission, turns logging off and returns
                // null instead of throwing.
                _path = null;
                return null;
            }
        }

        public static void Write(string message)
        {
            if (_path == null) return;
            try
            {
                // Each line is stamped HH:mm:ss.fff followed by two spaces, and write errors are
                // dropped.
                lock (Gate)
                    File.AppendAllText(_path, $"{DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}", Encoding.UTF8);
            }
            catch { }
        }

        public static void Section(string title)
        {
            // The blank entry is also timestamped, so a section shows as a stamped empty line and
            // then "== title ==".
            Write("");
            Write("== " + title + " ==");
        }

        public static void Error(string message, Exception exception = null)
        {
            Write("ERROR: " + message);
            if (exception != null)
            {
                Write("  " + exception.GetType().Name + ": " + exception.Message);
                // Newlines in the stack trace are followed by two extra spaces so its lines stay
                // indented under the error; only the first line gets a Write timestamp.
                if (!string.IsNullOrEmpty(exception.StackTrace))
                    Write("  " + exception.StackTrace.Replace(Environment.NewLine, Environment.NewLine + "  "));
            }
        }

        public static void Finish(int exitCode)
        {
            Write("");
            Write($"Finished with exit code {exitCode}.");
            // Clearing the path after the exit-code line turns later Write calls into no-ops until
            // Start runs again.
            _path = null;
        }

        /// <summary>Records a failed install. When logging is active the error goes into
        /// that log; otherwise a failure report is written to the temp folder.
        /// </summary>
        public static string WriteCrashLog(string appName, string appVersion, Exception exception)
        {
            // With a log open, the failure becomes an ERROR entry with type, message and stack,
            // and the caller gets that log's path.
            if (IsEnabled)
            {
                Error("Installation failed", exception);
                return FilePath;
            }

            try
            {
                string path = Path.Combine(Path.GetTempPath(), $"Setup Failure {Sanitize(appName)} {DateTime.Now:yyyy-MM-dd HHmmss}.txt");
                // WriteAllText creates or overwrites the file; the exception's ToString adds its
                // type, message, inner exceptions and stack.
                File.WriteAllText(path,
                    $"{appName} {appVersion} failed to install{Environment.NewLine}" +
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
                    $"Command line: {Environment.CommandLine}{Environment.NewLine}{Environment.NewLine}" +
                    exception + Environment.NewLine, Encoding.UTF8);
                return path;
            }
            catch
            {
                // Null tells the caller that no report could be written.
                return null;
            }
        }

        private static string Sanitize(string value)
        {
            // Each character invalid in a file name becomes '_' and surrounding spaces are
            // trimmed, e.g. "A/B " becomes "A_B".
            foreach (char c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
            return value.Trim();
        }
    }
}
