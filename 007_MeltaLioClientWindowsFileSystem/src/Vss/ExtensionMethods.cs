using System;
using Alphaleonis.Win32.Security;
using Alphaleonis.Win32.Filesystem;
using Alphaleonis.Win32.Vss;

namespace MeltaLio.Client.Windows.FileSystem.Vss
{
    static class ExtensionMethods
    {
        public static string GetExpandedPath(this VssWMFileDescriptor fileDesc)
        {
            // Returns a path with environment variables returned as backslash terminated strings.
            return Environment.ExpandEnvironmentVariables(fileDesc.Path).AppendBackslash();
        }
        /// <summary>
        /// If the volume cannot be resolved, the expanded path itself is returned instead of
        /// throwing.
        /// </summary>
        public static string GetAffectedVolume(this VssWMFileDescriptor fileDesc, IUIHost host)
        {
            // Returns the volume name of a (possible non existant) volume name.
            var path = Environment.ExpandEnvironmentVariables(fileDesc.Path).AppendBackslash();
            try
            {
                return Alphaleonis.Win32.Filesystem.Volumes.GetUniqueVolumeNameForPath(host, path, true);
            }
            catch
            {
                return (path);
            }
        }

        /// <summary>
        /// A null string becomes a lone backslash, and a trailing backslash is never doubled.
        /// </summary>
        public static string AppendBackslash(this string str)
        {
            if (str == null)
                return @"\";
            if (str.EndsWith(@"\"))
                return str;
            return str + "\\";
        }
    }
}
