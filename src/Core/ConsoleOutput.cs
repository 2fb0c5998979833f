using System;
using System.IO;
using System.Runtime.InteropServices;

namespace AppInstaller.Core {
    /// <summary>
    /// Writes to the console of the parent process, without ever claiming one.
    ///
    /// The setup program is a GUI application, so Windows never opens a console
    /// window for it. A process can still attach to its parent's console, which
    /// is how the hosted installers are able to print to the same window that
    /// launched them.
    ///
    /// Attaching lazily, on first write, is deliberate: attaching during process
    /// start releases Windows' console wait for GUI applications and leaves a
    /// double prompt behind when the process exits.
    /// </summary>
    public static class ConsoleOutput {
        /// <summary>
        /// AttachConsole takes -1 to mean the console of the parent process.
        /// </summary>
        const int AttachParentProcess = -1;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// Set before the attach call, so the attach is tried once per process. A failure is
        /// remembered as not attached.
        /// </summary>
        static bool _attempted;
        static bool _attached;

        /// <summary>
        /// Reading this property performs the lazy attach.
        /// </summary>
        public static bool IsAttached {
            get {
                TryAttach();
                return _attached;
            }
        }

        static void TryAttach() {
            if (_attempted)
                return;
            _attempted = true;

            try {
                if (!AttachConsole(AttachParentProcess))
                    return;

                // Stream objects are cached, and the redirected standard handles
                // only exist after attaching above, so they must be swapped in
                // here to be usable.
                var stdout = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
                Console.SetOut(stdout);
                _attached = true;
            } catch {
                _attached = false;
            }
        }

        /// <summary>
        /// Writes a line only when there is a console to write to.
        /// </summary>
        public static void WriteLine(string message = "") {
            if (!IsAttached)
                return;

            // Write errors are swallowed so that a console closing mid-install cannot fail the
            // installer.
            try {
                Console.WriteLine(message);
            } catch {
            }
        }
    }
}
