using System;
using System.IO;

namespace AppInstaller.Core
{
    /// <summary>
    /// Deletion that acts on files produced by the build (an install manifest parsed
    /// from disk) must only ever delete inside the install directory the user chose -
    /// install dir and uninstall dir are both user-typeable, and a hostile or stale
    /// manifest could otherwise aim a delete anywhere the process can reach.
    /// </summary>
    public static class PathSafety
    {
        /// <summary>True when candidate resolves to a location at or below rootDir.</summary>
        public static bool IsUnder(string rootDir, string candidate)
        {
            try
            {
                // The trailing separator stops a sibling that shares the prefix from matching:
                // with root C:\App, C:\Apple\x is rejected. GetFullPath collapses ".." first. A
                // path that cannot be resolved counts as outside.
                var root = Path.GetFullPath(rootDir);
                if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
                return Path.GetFullPath(candidate).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
