/*
 * Turns the setup program's raw argument array into flags and values, and builds the argument line
 * for an elevated relaunch. Parse walks the array once. It strips leading slashes and dashes from
 * each switch, splits off an optional =value, and matches the name case-insensitively. Switches
 * that need a value can take the next array element through ReadValue, which advances the shared
 * loop index. Unrecognized input is kept rather than rejected, so callers decide through
 * HasUnknownArguments and UnsupportedArguments. BuildElevationCommandLine emits switches in the
 * same /NAME=value form that Parse reads back.
 */
using System;
using System.Collections.Generic;

namespace AppInstaller.Core {
    public class CommandLineOptions {
        public bool Silent { get; private set; }
        public bool VerySilent { get; private set; }
        public bool SuppressMessageBoxes { get; private set; }
        public bool NoIcons { get; private set; }
        public bool Uninstall { get; private set; }
        public bool ShowHelp { get; private set; }
        /// <summary>
        /// Null when none of /CLOSEAPPLICATIONS, /FORCE-CLOSE or /NOCLOSEAPPLICATIONS appeared;
        /// otherwise the last of them on the line wins.
        /// </summary>
        public bool? CloseApplications { get; private set; }
        public string? InstallDirectory { get; private set; }
        public string? Scope { get; private set; }
        public string? Language { get; private set; }
        public string? CleanupDirectory { get; private set; }
        /// <summary>
        /// LogRequested can be true while LogPath stays null, because a bare /LOG sets only the
        /// flag.
        /// </summary>
        public bool LogRequested { get; private set; }
        public string? LogPath { get; private set; }
        /// <summary>
        /// Recognized switches this configuration does not model, stored exactly as typed,
        /// including any =value.
        /// </summary>
        public List<string> UnsupportedArguments { get; } = new();
        public List<string> UnknownArguments { get; } = new();

        public bool IsSilent => Silent || VerySilent;
        /// <summary>
        /// True only for a non-empty value, so /CLEANUP with no value leaves this false.
        /// </summary>
        public bool IsCleanup => !string.IsNullOrEmpty(CleanupDirectory);
        public bool HasUnknownArguments => UnknownArguments.Count > 0;

        public static CommandLineOptions Parse(string[] args) {
            var options = new CommandLineOptions();

            for (var i = 0; i < args.Length; i++) {
                var raw = args[i];
                // Blank or whitespace-only elements are dropped without being recorded anywhere.
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                // A token that starts with neither '/' nor '-' is never treated as a switch.
                // Tokens already taken as a value by ReadValue never get here, because the index
                // was advanced past them.
                if (raw[0] != '/' && raw[0] != '-') {
                    options.UnknownArguments.Add(raw);
                    continue;
                }

                // All leading slashes and dashes are stripped, so "/SILENT", "-silent" and
                // "--silent" all yield "silent". A token made only of slashes or dashes becomes
                // empty and falls to default.
                var body = raw.TrimStart('-', '/');
                var inlineValue = "";
                var name = body;

                // Only the first '=' splits: "/LOG=C:\a=b.txt" gives name "LOG" and value
                // "C:\a=b.txt", with surrounding double quotes removed from the value.
                var equals = body.IndexOf('=');
                if (equals >= 0) {
                    name = body.Substring(0, equals);
                    inlineValue = body.Substring(equals + 1).Trim('"');
                }

                // A repeated switch overwrites the value set by its earlier occurrence.
                switch (name.ToUpperInvariant()) {
                    case "SILENT":
                    case "S":
                        options.Silent = true;
                        break;
                    case "VERYSILENT":
                        options.VerySilent = true;
                        break;
                    case "SUPPRESSMSGBOXES":
                        options.SuppressMessageBoxes = true;
                        break;
                    case "DIR":
                        // Accepts both "/DIR=path" and "/DIR path". When neither form yields a
                        // value, the property is set to null, clearing any earlier /DIR.
                        options.InstallDirectory = ReadValue(args, ref i, inlineValue);
                        break;
                    case "SCOPE":
                        options.Scope = ReadValue(args, ref i, inlineValue);
                        break;
                    case "CURRENTUSER":
                        options.Scope = "PerUser";
                        break;
                    case "ALLUSERS":
                        options.Scope = "AllUsers";
                        break;
                    case "NOICONS":
                        options.NoIcons = true;
                        break;
                    case "FORCE-CLOSE":
                    case "CLOSEAPPLICATIONS":
                        options.CloseApplications = true;
                        break;
                    case "NOCLOSEAPPLICATIONS":
                        options.CloseApplications = false;
                        break;
                    case "LANG":
                        options.Language = ReadValue(args, ref i, inlineValue);
                        break;
                    // Only the inline form carries a path. "/LOG path" does not go through
                    // ReadValue, so the path token is recorded in UnknownArguments.
                    case "LOG":
                        options.LogRequested = true;
                        if (!string.IsNullOrWhiteSpace(inlineValue))
                            options.LogPath = inlineValue;
                        break;
                    case "UNINSTALL":
                        options.Uninstall = true;
                        break;
                    case "CLEANUP":
                        options.CleanupDirectory = ReadValue(args, ref i, inlineValue);
                        break;
                    case "HELP":
                    case "?":
                    case "H":
                        options.ShowHelp = true;
                        break;
                    case "NORESTART":
                    case "NOCANCEL":
                    case "RESTARTAPPLICATIONS":
                    case "NORESTARTAPPLICATIONS":
                        // Accepted for command-line compatibility with hosted installers.
                        break;
                    case "TYPE":
                    case "COMPONENTS":
                    case "TASKS":
                    case "MERGETASKS":
                    case "GROUP":
                    case "PASSWORD":
                    case "LOADINF":
                    case "SAVEINF":
                    case "RESTARTEXITCODE":
                        // Supported by hosted installers, but not modeled by this
                        // simple built-in installer configuration.
                        options.UnsupportedArguments.Add(raw);
                        // Without an inline value, the next token is consumed when it does not
                        // start with a switch character. So "/TASKS desktopicon" does not leave
                        // "desktopicon" in UnknownArguments; the value itself is discarded.
                        if (equals < 0)
                            ReadValue(args, ref i, inlineValue);
                        break;
                    default:
                        options.UnknownArguments.Add(raw);
                        break;
                }
            }

            return options;
        }

        /// <summary>
        /// Prefers a non-blank inline value; an empty one, as in "/DIR=", falls through to the next
        /// element. That element is used only when it exists, is non-blank and does not start with
        /// '/' or '-'. Taking it advances the caller's index, so Parse skips it. Example: {"/DIR",
        /// "C:\App"} at index 0 returns "C:\App" and leaves index at 1. Returns null when no value
        /// is found.
        /// </summary>
        static string? ReadValue(string[] args, ref int index, string inlineValue) {
            if (!string.IsNullOrWhiteSpace(inlineValue))
                return inlineValue;

            if (index + 1 < args.Length) {
                var next = args[index + 1];
                if (!string.IsNullOrWhiteSpace(next) && next[0] != '/' && next[0] != '-') {
                    index++;
                    return next.Trim('"');
                }
            }

            return null;
        }

        /// <summary>
        /// Always begins with /ALLUSERS, so Parse on the relaunched side sets Scope to "AllUsers".
        /// Optional switches are added only when non-blank or true. Paths go through Quote, while
        /// the language code is written unquoted. Example: ("C:\Apps\", "de") yields /ALLUSERS
        /// /DIR="C:\Apps\\" /LANG=de.
        /// </summary>
        public static string BuildElevationCommandLine(
            string installDirectory,
            string? languageCode = null,
            string? logPath = null,
            bool noIcons = false,
            bool suppressMessageBoxes = false) {
            var arguments = new List<string> { "/ALLUSERS" };
            if (!string.IsNullOrWhiteSpace(installDirectory))
                arguments.Add("/DIR=" + Quote(installDirectory));
            if (!string.IsNullOrWhiteSpace(languageCode))
                arguments.Add($"/LANG={languageCode}");
            if (!string.IsNullOrWhiteSpace(logPath))
                arguments.Add("/LOG=" + Quote(logPath));
            if (noIcons)
                arguments.Add("/NOICONS");
            if (suppressMessageBoxes)
                arguments.Add("/SUPPRESSMSGBOXES");

            return string.Join(" ", arguments);
        }

        /// <summary>
        /// Quotes a value for a Windows command line. A backslash before the closing quote would
        /// escape it, so a trailing run of them, as in "C:\", is doubled; Windows reads each pair
        /// back as one.
        /// </summary>
        public static string Quote(string value) =>
            "\"" + value + value.Substring(value.TrimEnd('\\').Length) + "\"";

        /// <summary>
        /// One line describing what was requested, for the install log.
        /// </summary>
        public string DescribeForLog() {
            var parts = new List<string>();
            // VerySilent takes precedence when both silent switches were given, and the mode word
            // is always the first part.
            parts.Add(VerySilent ? "verysilent" : Silent ? "silent" : "interactive");
            if (SuppressMessageBoxes) parts.Add("suppressmsgboxes");
            if (Uninstall) parts.Add("uninstall");
            if (NoIcons) parts.Add("noicons");
            if (!string.IsNullOrEmpty(Scope)) parts.Add($"scope={Scope}");
            if (!string.IsNullOrEmpty(InstallDirectory)) parts.Add($"dir={InstallDirectory}");
            if (!string.IsNullOrEmpty(Language)) parts.Add($"lang={Language}");
            // Written as True or False, and only when one of the close switches was given.
            if (CloseApplications != null) parts.Add($"closeapplications={CloseApplications.Value}");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Inside the verbatim string each doubled quote prints as a single quote character, so
        /// /DIR=""path"" displays as /DIR="path".
        /// </summary>
        public static string GetUsageText(string appName) {
            return appName + @" Setup

  Setup.exe [options]

Installation
  /SILENT, /VERYSILENT     Install without the wizard. Both are fully unattended.
  /SUPPRESSMSGBOXES        Do not show message boxes (use with /SILENT or /VERYSILENT).
  /DIR=""path""              Install into this directory.
  /CURRENTUSER             Install for the current user only (default).
  /ALLUSERS                Install for all users (requires elevation).
  /NOICONS                 Do not create desktop or Start Menu shortcuts.
  /CLOSEAPPLICATIONS       Close the application if it is running.
  /NOCLOSEAPPLICATIONS     Leave a running application alone.
  /LANG=code               Wizard language (en, es, fr, de, nl, it, pt, pl, ru, tr, ja, ko, zh, zh-TW).
  /LOG                     Write a log to the temp folder.
  /LOG=""path""              Write a log to this file.
  /HELP, /?                Show this message.

Uninstallation
  Uninstall.exe --uninstall [/SILENT] [/LOG]

Accepted for compatibility, no effect
  /NORESTART  /NOCANCEL  /RESTARTAPPLICATIONS  /NORESTARTAPPLICATIONS

Not supported by this installer (reported, then ignored)
  /TYPE  /COMPONENTS  /TASKS  /MERGETASKS  /GROUP  /PASSWORD  /LOADINF  /SAVEINF

Exit codes
  0  Success
  1  Failed to initialize (bad arguments, or the payload could not be read)
  2  Cancelled before installation started
  4  Fatal error during installation
  5  Cancelled while installing";
        }
    }
}
