// Stand-in for AlphaFS Alphaleonis.Win32.Filesystem.Directory, DirectoryInfo, DirectoryEnumerationOptions
// and FileSystemEntryInfo: the members MeltaLio.Client.Windows.FileSystem calls, through System.IO.
using System;
using System.Collections.Generic;
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    [Flags]
    public enum DirectoryEnumerationOptions
    {
        None = 0,
        Files = 1,
        Folders = 2,
        FilesAndFolders = Files | Folders
    }

    public static class Directory
    {
        public static bool Exists(string path) { return System.IO.Directory.Exists(path); }
        public static DirectoryInfo CreateDirectory(string path) { System.IO.Directory.CreateDirectory(path); return new DirectoryInfo(path); }
        public static void Delete(string path, bool recursive) { System.IO.Directory.Delete(path, recursive); }
        public static string GetDirectoryRoot(string path) { return System.IO.Directory.GetDirectoryRoot(path); }

        /// <summary>Lists the entries of one folder (not its subfolders) matching searchPattern; T is FileSystemEntryInfo.</summary>
        public static IEnumerable<T> EnumerateFileSystemEntryInfos<T>(string path, string searchPattern, DirectoryEnumerationOptions options)
        {
            foreach (FileSystemInfo fsi in new System.IO.DirectoryInfo(path).EnumerateFileSystemInfos(searchPattern, SearchOption.TopDirectoryOnly))
            {
                bool isDir = (fsi.Attributes & FileAttributes.Directory) != 0;
                if (isDir ? (options & DirectoryEnumerationOptions.Folders) == 0 : (options & DirectoryEnumerationOptions.Files) == 0)
                    continue;
                // Only T = FileSystemEntryInfo works here; any other T throws InvalidCastException
                // at the first entry, whereas AlphaFS also accepts string and FileSystemInfo.
                yield return (T)(object)new FileSystemEntryInfo(fsi);
            }
        }
    }

    public class DirectoryInfo
    {
        readonly System.IO.DirectoryInfo info;
        public DirectoryInfo(string path) { info = new System.IO.DirectoryInfo(path); }
        public string FullName { get { return info.FullName; } }
        public DirectoryInfo Root { get { return new DirectoryInfo(info.Root.FullName); } }
        public DirectoryInfo Parent { get { return info.Parent == null ? null : new DirectoryInfo(info.Parent.FullName); } }
    }

    public class FileSystemEntryInfo
    {
        internal FileSystemEntryInfo(FileSystemInfo fsi)
        {
            FileName = fsi.Name;
            FullPath = fsi.FullName;
            Attributes = fsi.Attributes;
            FileSize = fsi is System.IO.FileInfo ? ((System.IO.FileInfo)fsi).Length : 0;
            CreationTimeUtc = fsi.CreationTimeUtc;
            LastWriteTimeUtc = fsi.LastWriteTimeUtc;
        }

        public string FileName { get; private set; }
        public string FullPath { get; private set; }
        /// <summary>
        /// Gives FullPath unchanged, unlike AlphaFS, whose LongFullPath carries the \\?\ long-path
        /// prefix.
        /// </summary>
        public string LongFullPath { get { return FullPath; } }
        public FileAttributes Attributes { get; private set; }
        public long FileSize { get; private set; }
        public DateTime CreationTimeUtc { get; private set; }
        public DateTime LastWriteTimeUtc { get; private set; }
        public bool IsDirectory { get { return (Attributes & FileAttributes.Directory) != 0; } }
        public bool IsReparsePoint { get { return (Attributes & FileAttributes.ReparsePoint) != 0; } }
        /// <summary>Off Windows the only reparse points are symbolic links.</summary>
        public bool IsSymbolicLink { get { return IsReparsePoint; } }
    }
}
