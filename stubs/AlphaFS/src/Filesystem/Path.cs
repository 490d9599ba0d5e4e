// Stand-in for AlphaFS Alphaleonis.Win32.Filesystem.Path: the members MeltaLio.Client.Windows.FileSystem calls, through System.IO.Path.
// Long paths are kept as they are (no \\?\ prefix off Windows).
namespace Alphaleonis.Win32.Filesystem
{
    public static class Path
    {
        /// <summary>The drive-letter separator, as AlphaFS defines it (a Windows library).</summary>
        public static readonly string VolumeSeparator = ":";
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;
        public static readonly string CurrentDirectoryPrefix = ".";

        public static string Combine(params string[] paths) { return System.IO.Path.Combine(paths); }
        public static string GetFileName(string path) { return System.IO.Path.GetFileName(path); }
        public static string GetDirectoryName(string path) { return System.IO.Path.GetDirectoryName(path); }
        public static string GetTempPath() { return System.IO.Path.GetTempPath(); }
        public static string GetLongPath(string path) { return path; }

        public static string RemoveTrailingDirectorySeparator(string path)
        {
            if (path != null && path.Length > 0 &&
                (path[path.Length - 1] == System.IO.Path.DirectorySeparatorChar || path[path.Length - 1] == System.IO.Path.AltDirectorySeparatorChar))
                return path.Substring(0, path.Length - 1);
            return path;
        }
    }
}
