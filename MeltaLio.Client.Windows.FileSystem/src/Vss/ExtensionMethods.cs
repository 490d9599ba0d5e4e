/*
 * Path helpers for VSS writer file descriptors: environment variables in a descriptor path are
 * expanded and the result is made to end in a backslash.
 */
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
        /// null gives "\", "C:\Temp" becomes "C:\Temp\", and a string already ending in "\" is
        /// returned as is.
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
