/*
 * Serves system-state data on Windows through one shared Snapshots instance, with every call keyed
 * by sync id. NotifyPathUsage and NotifyPathRelease register and release drive use, and GetDrives
 * and ScanFolder read the drives and folders that Snapshots gives for that id. ScanFolder enables
 * the backup privilege and maps each folder's live path through ReplacementPath. It lists the
 * entries under the mapped path one level deep, but reports the live root and relative path. Add
 * builds a sorted folder tree in which each setting's ancestors are inserted first with empty
 * patterns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using Alphaleonis.Win32.Security;
using MeltaLio.Client.Windows.FileSystem.Vss;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine.DataInterfaces;
using static MeltaLio.Common.Machine.DataInterfaces.FileSystemApi;

namespace MeltaLio.Client.Windows.FileSystem
{
    public class WindowsSystemStateApi : SystemStateApi
    {
        /// <summary>
        /// Throttle for ScanFolder: after every 10000 entries, counted across all folders and
        /// patterns of one call, the thread sleeps 50 milliseconds.
        /// </summary>
        private const int scanDiceLimit = 10000;
        private const int scanDiceSleep = 50;

        /// <summary>
        /// Every public method here delegates to this one instance, passing the sync id through.
        /// </summary>
        private Snapshots gVss;
        private ConcurrentDictionary<long, List<LockInfo>> gSyncLocks = new ConcurrentDictionary<long, List<LockInfo>>();

        public WindowsSystemStateApi()
        {
            gVss = new Snapshots();
        }

        /// <summary>
        /// Only the drive of folder, as given by PathUtils.GetDrive, is registered under syncId;
        /// filters is not passed on.
        /// </summary>
        public override void NotifyPathUsage(long syncId, string folder, string filters, NotifyPathUsageError errorCallback)
        {
            gVss.RegisterDriveUse(syncId, PathUtils.GetDrive(folder), false, errorCallback);
        }


        /// <summary>
        /// Release goes by sync id alone, with no drive given.
        /// </summary>
        public override void NotifyPathRelease(long syncId, NotifyPathUsageError errorCallback)
        {
            gVss.UnregisterDriveUse(syncId, errorCallback);
        }

        public override string[] GetDrives(long syncId)
        {
            return gVss.SystemStateDrives(syncId).ToArray();
        }

        /// <summary>
        /// Inserts filesetting keyed by its path with a lowercased first character, after
        /// recursively inserting its ancestors. For c:\a\b on an empty list, the drive root is
        /// added first with an empty RelFilePath, then c:\a, then c:\a\b with RelFilePath a\b.
        /// </summary>
        private void Add(FolderSettings filesetting, ref SortedList<string, FolderSettings> folderStructure)
        {
            var abspath = CorrectAbsPath(filesetting.AbsFilePath);

            // A present key is never replaced; a non-empty pattern is appended after ';', so *.dll
            // then *.sys yields *.dll;*.sys, and an ancestor insert with an empty pattern leaves
            // an existing filter intact.
            if (folderStructure.ContainsKey(abspath))
            {
                // if the file seting exists we don't have to add it again as is
                // we can simply update the scanpattern
                if (filesetting.ScanPattern != "")
                {
                    var folder = folderStructure[abspath];
                    folder.ScanPattern += ";" + filesetting.ScanPattern;
                }
            }
            else
            {
                var di = new DirectoryInfo(abspath);
                // Recursion stops at the root, so the root's parent is never looked up.
                if (di.Root.FullName != abspath)
                {

                    // add the parent of the file setting with no file filter so that all folders can be listed 
                    // but only if it does not exists, otherwise it would lose the file filter
                    var parent = CorrectAbsPath(di.Parent.FullName);
                    var parentFolder = new DirectoryInfo(parent);
                    
                    Add(new FolderSettings() {AbsFilePath = parentFolder.FullName, ScanPattern = "", Root = parentFolder.Root.FullName}, ref folderStructure);
                }
                folderStructure.Add(abspath, filesetting);
                // Strips the root's characters from the front: with a 3-character root such as
                // c:\, c:\a\b leaves a\b.
                var subFolder = abspath.Remove(0, di.Root.FullName.Length);
                folderStructure[abspath].RelFilePath = subFolder;
            }
        }

        /// <summary>
        /// Lowercases only the first character, the drive letter of a rooted path: C:\Windows
        /// becomes c:\Windows, so keys in Add compare alike. Strings of length 0 or 1 come back
        /// unchanged.
        /// </summary>
        private string CorrectAbsPath(string path)
        {
            var result = path;
            if (path.Length > 1)
            {
                var driveLetter = result.Substring(0, 1).ToLower();
                result = result.Remove(0, 1);
                result = driveLetter + result;
            }

            return result;

        }

        private string CorrectRelPath(string path)
        {
            var result = path;
            if (path.Length > 1)
            {
                var driveLetter = result.Substring(0, 1).ToUpper();
                result = result.Remove(0, 1);
                result = driveLetter + result;
            }
            return result;
        }

        /// <summary>
        /// Returns one FsFolder per system-state folder whose snapshot path exists; a folder that
        /// throws is left out and the rest are scanned. Each failure goes to warningCallback.
        /// </summary>
        public override FsFolder[] ScanFolder(long syncId, string mpath, string fileFilters, string pathFilters, NotifyPathUsageError warningCallback)
        {
            // Declared outside the try, so folders gathered before an outer failure are still
            // returned.
            var result = new List<FsFolder>();
            try
            {
              
                // The backup privilege stays enabled for the whole scan, so entries can be listed
                // under the backup right, and it is reverted when the using block disposes the
                // enabler.
                using (new PrivilegeEnabler(Privilege.Backup))
                {
                    var folders = new SortedList<string, FolderSettings>();
                    var fs = gVss.SystemStateFolders(syncId);
                    var usingSnapshot = false;
                    var scanCount = 0;
                    foreach (var folderSetting in fs)
                    {
                        try
                        {
                            // folder is the path actually read, possibly inside a snapshot, while
                            // Root and Path below come from the live AbsolutePath.
                            var folder = gVss.ReplacementPath(syncId, folderSetting.AbsolutePath, warningCallback, out usingSnapshot);

                            // A mapped path that does not exist is skipped with no warning.
                            if (Alphaleonis.Win32.Filesystem.Directory.Exists(folder))
                            {

                                var f = new FsFolder();
                                // Trailing separators are trimmed, so a root of C:\ is stored as
                                // C:.
                                f.Root = Alphaleonis.Win32.Filesystem.Directory.GetDirectoryRoot(folderSetting.AbsolutePath).TrimEnd(new char[] {'\\', '/'});

                                f.Name = "";
                                f.SubFolders = new List<string>();
                                f.Files = new List<FsFileInfo>();
                                f.ErrorMesage = "";

                                f.Path = folderSetting.GetRelativePath().TrimEnd(new char[] {'\\', '/'});

                                // by multiple the file filters (putting a ; between them), we can scan all data in one parse
                                foreach (var ff in folderSetting.ScanPattern.Split(new char[] {';'}))
                                {
                                    // With no recursive option, only the direct children of folder
                                    // are listed. Each pattern is a separate enumeration, so
                                    // entries come grouped by pattern in ScanPattern order.
                                    foreach (var fi in Alphaleonis.Win32.Filesystem.Directory.EnumerateFileSystemEntryInfos<Alphaleonis.Win32.Filesystem.FileSystemEntryInfo>(folder, ff, Alphaleonis.Win32.Filesystem.DirectoryEnumerationOptions.FilesAndFolders))
                                    {
                                        if (fi.IsDirectory)
                                        {
                                            f.SubFolders.Add(fi.FileName);
                                        }
                                        else
                                        {
                                            var finf = new FsFileInfo()
                                            {
                                                Name = fi.FileName,
                                                Attribs = fi.Attributes,
                                                Size = fi.FileSize,
                                                Modified = fi.LastWriteTimeUtc,
                                                Created = fi.CreationTimeUtc
                                            };
                                            f.Files.Add(finf);
                                        }
                                        // Make sure we don't trash the file system pretty bad by giving it some breathing room
                                        if (++scanCount == scanDiceLimit)
                                        {
                                            // In one call with 25000 entries, the thread pauses
                                            // twice, at the 10000th and the 20000th.
                                            System.Threading.Thread.Sleep(scanDiceSleep);
                                            scanCount = 0;
                                        }
                                   
                                    }
                                }

                                // Reached only when every pattern was enumerated without throwing;
                                // a failure part-way drops the partly filled FsFolder.
                                result.Add(f);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A folder that cannot be read is reported and left out; the scan
                            // goes on with the next one.
                            if (warningCallback != null)
                            {
                                warningCallback(String.Format("System state folder {0}: {1}", folderSetting.AbsolutePath, ex.Message));
                            }
                        }
                    }

                   
                }
            }
            catch (Exception ex)
            {
                // Reached when enabling the privilege or reading the folder list throws. The
                // message goes to the console and to warningCallback if one is given, and the
                // folders collected so far are still returned.
                Console.WriteLine(ex.Message);
                if (warningCallback != null)
                {
                    warningCallback(String.Format("System state scan: {0}", ex.Message));
                }
            }

            return result.ToArray();
        }

        private void pathUsageErrorCallback(string msg)
        {

        }

        #region locks

        private class LockInfo : IEquatable<LockInfo>
        {
            public long SyncID { get; set; }
            public string FolderPath { get; set; }
            public string Filters { get; set; }

            public bool Equals(LockInfo other)
            {
                return Comparer(FolderPath, other.FolderPath) && Comparer(Filters, other.Filters) && SyncID == other.SyncID;
            }

            private bool Comparer(string s1, string s2)
            {
                return true;
            }
        }

        #endregion
    }
}
