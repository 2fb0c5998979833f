/*
 * Creates .lnk shortcut files on the desktop and in the Start Menu, for the app and for its
 * uninstaller. Each public creator picks a folder by scope: the shared folders when allUsers is
 * true, the current user's otherwise. It then builds the file name from the app name and passes
 * the full path to CreateShortcut. CreateShortcut fills the shell's ShellLink object through
 * IShellLinkW and writes the file through IPersistFile. Each creator returns the path it wrote, so
 * the caller knows what was created. GetStartMenuFolderPath is public and is used by both Start
 * Menu creators, so the app's shortcut and its uninstall shortcut land in the same group.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Text;

namespace AppInstaller.Core
{
    /// <summary>
    /// Writes .lnk files through the Windows shell's COM shortcut object (ShellLink). The places
    /// used here are the ones InstallManifest accepts as removable, so an upgrade or the uninstall
    /// can take back what was created.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class ShortcutManager
    {
        /// <summary>
        /// The file is named after appName alone, so a second call for the same app replaces the
        /// first shortcut instead of adding another.
        /// </summary>
        public static string CreateDesktopShortcut(string appName, string exePath, string description, bool allUsers, string? iconPath)
        {
            string desktop = Environment.GetFolderPath(allUsers
                ? Environment.SpecialFolder.CommonDesktopDirectory
                : Environment.SpecialFolder.DesktopDirectory);
            return CreateShortcut(Path.Combine(desktop, appName + ".lnk"), exePath, description, iconPath);
        }

        /// <summary>
        /// For example, appName "Foo" with startMenuFolder "Foo Tools" gives Programs\Foo
        /// Tools\Foo.lnk.
        /// </summary>
        public static string CreateStartMenuShortcut(string appName, string exePath, string description, bool allUsers, string startMenuFolder, string? iconPath)
        {
            string folder = GetStartMenuFolderPath(startMenuFolder, allUsers);
            return CreateShortcut(Path.Combine(folder, appName + ".lnk"), exePath, description, iconPath);
        }

        /// <summary>
        /// Goes in the same group as the app's Start Menu shortcut; appName "Foo" gives the file
        /// "Uninstall Foo.lnk" with the description "Uninstall Foo".
        /// </summary>
        public static string CreateUninstallShortcut(string appName, string uninstallerPath, bool allUsers, string startMenuFolder, string? iconPath)
        {
            string folder = GetStartMenuFolderPath(startMenuFolder, allUsers);
            return CreateShortcut(Path.Combine(folder, "Uninstall " + appName + ".lnk"), uninstallerPath, "Uninstall " + appName, iconPath);
        }

        /// <summary>The Start Menu's Programs folder, or the named group inside it.</summary>
        public static string GetStartMenuFolderPath(string startMenuFolder, bool allUsers)
        {
            string programs = Environment.GetFolderPath(allUsers
                ? Environment.SpecialFolder.CommonPrograms
                : Environment.SpecialFolder.Programs);
            // A blank group name puts shortcuts straight into Programs; otherwise the name is
            // trimmed first, so " Foo " becomes Programs\Foo.
            return string.IsNullOrWhiteSpace(startMenuFolder) ? programs : Path.Combine(programs, startMenuFolder.Trim());
        }

        /// <summary>
        /// Overwrites an existing shortcut of the same name. Returns the shortcut's full path.
        /// </summary>
        private static string CreateShortcut(string shortcutPath, string targetPath, string description, string? iconPath)
        {
            // The Start Menu group may not exist yet; CreateDirectory does nothing when the folder
            // is already there.
            Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);

            // Creating the ComImport class starts the shell's shortcut object; the cast asks that
            // object for its IShellLinkW interface.
            var link = (IShellLinkW)new ShellLink();
            try
            {
                link.SetPath(targetPath);
                // The program starts in its own folder, so relative paths it uses resolve there; a
                // target with no folder part gets an empty working directory.
                link.SetWorkingDirectory(Path.GetDirectoryName(targetPath) ?? "");
                link.SetDescription(description ?? "");
                // With no icon given, no icon location is set and the shell's default icon for the
                // target is kept.
                if (!string.IsNullOrWhiteSpace(iconPath))
                    link.SetIconLocation(iconPath, 0);
                ((IPersistFile)link).Save(shortcutPath, true);
            }
            finally
            {
                // This releases the COM object at once instead of at garbage collection, and does
                // so even when a setter or Save throws.
                Marshal.FinalReleaseComObject(link);
            }
            return shortcutPath;
        }

        /// <summary>
        /// Only the CLSID matters: new ShellLink() creates the COM object registered under this
        /// GUID.
        /// </summary>
        [ComImport]
        [Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }

        /// <summary>
        /// The methods are declared in vtable order; only the setters are called.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            /// <summary>
            /// Calls go through the vtable by slot position, so removing or reordering even an
            /// unused getter would make a setter call the wrong native method.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
    }
}
