/*
 * Splits and joins file-system path strings by scanning characters, and it treats backslash and
 * forward slash alike as separators. GetPathRoot first tries a leading double-separator server
 * name through GetServer. If there is none, it falls back to the letter-colon prefix from
 * GetDrive. The folder-name, file-name and parent helpers each scan back to the last separator.
 * The remaining methods choose per-platform folders and a log file pattern from the value of
 * Platform.GetOS.
 */
using System;
using System.IO;

namespace MeltaLio.Common.Functions
{
    public class PathUtils
    {
        /// <summary>
        /// Return the root path from the given path.
        /// </summary>
        public static string GetPathRoot(string path)
        {
            // For C:\x, GetServer returns "", so the drive C:\ becomes the result. A null path is
            // not accepted, because GetServer reads it before any null check.
            string retstr = GetServer(path);
            if(retstr == "")
                retstr = GetDrive(path);
            return retstr;
        }

        /// <summary>
        /// Obtian the server name from the given path.
        /// </summary>
        public static string GetServer(string path)
        {
            string retstr = "";
            // Trailing separators are removed first, so \\srv\ and \\srv give the same answer, and
            // a path made only of separators returns "".
            if(path.EndsWith("\\") || path.EndsWith("/"))
                path = path.TrimEnd(new char[] {'\\', '/'});

            if(path.Length > 0)
            {
                // check for server naame
                if(path[0] == '\\' || path[0] == '/')
                {
                    if(path.Length > 1)
                    {
                        if(path[1] == '\\' || path[1] == '/')
                        {
                            // skip the first two as they are wackslashes
                            string tpath = path.Substring(2);
                            // look for the serperator charcter
                            int charpos = tpath.IndexOf('\\');
                            if(charpos == -1)
                                charpos = tpath.IndexOf('/');
                            // With no separator after the server name, the whole path is the root,
                            // so //srv gives //srv\.
                            if(charpos == -1)
                                return String.Format("{0}\\", path);
                            // A backslash is looked for before a forward slash. charpos counts
                            // from after the two leading separators, so adding 2 maps it back into
                            // path. For \\srv\share, charpos is 3 and the result is \\srv\, which
                            // is the server without the share.
                            retstr = String.Format("{0}\\", path.Substring(0, charpos + 2));
                        }
                    }
                }
            }

            return retstr;
        }

        /// <summary>
        /// Obtain the Drive path.
        /// </summary>
        public static string GetDrive(string path)
        {
            string retstr = "";
            if(path != null && path.Length > 0)
            {
                // ensure the second value is a : (denotes a drive)
                if(path.Length > 1 && path[1] == ':')
                {
                    int pos = 2;
                    if(path.Length > 2)
                    {
                        if(path[2] == '\\' || path[2] == '/')
                            pos = 3;
                    }
                    // pos is 2 for a bare drive, which gets a backslash added, or 3 when a
                    // separator follows, which is kept. So C: and C:foo both give C:\, and C:/foo
                    // gives C:/. The character before the colon is not checked to be a letter.
                    retstr = path.Substring(0, pos);
                    if(pos == 2)
                        retstr = String.Format("{0}\\", retstr);
                }
            }

            return retstr;
        }

        /// <summary>
        /// Get the name of the last folder in the path.
        /// </summary>
        public static string GetFolderName(string mpath)
        {
            const char cSlash = '\\';
            const char cRSlash = '/';
            int i = 0;
            int last = 0;

            // please don't pass a "".
            if(mpath == "")
            {
                return "";
            }

            string ret;
            // Each pass takes the text after the last separator at or before pos - 1, up to pos.
            // An empty result means the path ended in a separator, so the next pass moves pos one
            // character left. For C:\a\b\, pass one is empty and pass two returns b. With no
            // separator, the text up to pos is returned whole.
            do
            {
                int pos = mpath.Length - i;
                last = mpath.LastIndexOfAny(new char[] {cSlash, cRSlash}, pos - 1, pos);
                i++;
                ret = mpath.Substring(last + 1, pos - last - 1);
            } while (ret == "" && i < mpath.Length);

            return ret;
        }

        /// <summary>
        /// Returns only the file name without the full path.
        /// </summary>
        public static string GetFileName(string fullPath)
        {
            const char cSlash = '\\';
            const char cRSlash = '/';
            int last = 0;

            // please don't pass a "".
            if(fullPath == "")
            {
                return "";
            }

            // dir/file.txt gives file.txt, a name without separators comes back whole because last
            // is -1, and a trailing separator gives "".
            last = fullPath.LastIndexOfAny(new char[] {cSlash, cRSlash}, fullPath.Length - 1, fullPath.Length);
            return fullPath.Substring(last + 1, fullPath.Length - last - 1);
        }

        /// <summary>
        /// Given the full path return only the path w/o the filename
        /// </summary>
        public static string GetPath(string fullPath, char pathSeparator)
        {
            const char cSlash = '\\';
            const char cRSlash = '/';
            int last = 0;

            // please don't pass a "".
            if(fullPath == "")
            {
                return "";
            }

            // With '/', only forward slashes split and backslashes stay inside names; any other
            // separator value splits on both. /a/b/c.txt gives /a/b, and /c.txt gives "" because
            // its separator is at index 0.
            if(pathSeparator.Equals(cRSlash))
                last = fullPath.LastIndexOfAny(new char[] {cRSlash}, fullPath.Length - 1, fullPath.Length);
            else
                last = fullPath.LastIndexOfAny(new char[] {cSlash, cRSlash}, fullPath.Length - 1, fullPath.Length);
            string retstr;
            if(last != -1)
                retstr = fullPath.Substring(0, last);
            else
                retstr = "";
            return retstr;
        }

        public static string Combine(string p1, string p2)
        {
            // Separators at the seam are stripped on both sides so that exactly one platform
            // separator joins the parts. On Windows, C:\a\ and /b give C:\a\b. An empty p1 leaves
            // the result starting with a separator.
            p1 = p1.TrimEnd(new char[] {'\\', '/'});
            p2 = p2.TrimStart(new char[] {'\\', '/'});
            return String.Format("{0}{1}{2}", p1, Path.DirectorySeparatorChar.ToString(), p2);
        }

        public static char GetPathSeperatorFromRootPath(string path)
        {
            // A forward slash anywhere wins over a backslash, and a separator-free path with a
            // colon second, such as C:, counts as a Windows drive. In every other case, including
            // empty input, the null character is returned.
            if (path.Length > 0)
            {
                if (path.Contains("/"))
                {
                    return '/';
                }
                if (path.Contains("\\"))
                {
                    return '\\';
                }
                if (path.Length > 1 && path[1] == ':')
                {
                    return '\\';
                }
            }
            return '\0';
        }

        public static string GetCommonApplicationDataPath()
        {
            Platform.OS platform = Platform.GetOS();
            // Mac gets a fixed system folder rather than the .NET common application data folder.
            if(platform == Platform.OS.Mac)
                return "/Library/Application Support";
            else
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        public static string GetZalrovelLogPath()
        {
            Platform.OS platform = Platform.GetOS();
            if(platform == Platform.OS.Windows)
                return string.Format("{0}{1}{2}", GetCommonApplicationDataPath(), Path.DirectorySeparatorChar, "Zalrovel Backup");
            else
                return "/var/log";
        }

        public static string GetZalrovelTempPath()
        {
            Platform.OS platform = Platform.GetOS();
            // Windows uses the same folder as the log path, and other platforms use a fixed folder
            // under /tmp.
            if (platform == Platform.OS.Windows)
                return string.Format("{0}{1}{2}", GetCommonApplicationDataPath(), Path.DirectorySeparatorChar, "Zalrovel Backup");
            else
                return "/tmp/ZalrovelBackup";
        }

        public static string GetZalrovelLogSearchPath()
        {
            Platform.OS platform = Platform.GetOS();
            // The non-Windows pattern also matches extra text between the name prefix and .log.
            if (platform == Platform.OS.Windows)
                return "armabackup.log*";
            else
                return "armabackup*.log*";
        }
    }
}
