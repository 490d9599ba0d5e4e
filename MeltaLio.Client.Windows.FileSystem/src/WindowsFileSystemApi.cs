/*
 * Lists, opens, copies and changes files on Windows for numbered syncs, sending most paths through
 * gVss.ReplacementPath first so that a sync can read from a drive snapshot in place of the live
 * file. A sync first calls NotifyPathUsage, which registers its drive with gVss or falls back to
 * copy mode, and later calls NotifyPathRelease to drop that registration by sync id. In between,
 * ScanFolder lists one folder level with exclusion patterns, and OpenFileForRead opens a file with
 * backup privileges, rebuilding a lost snapshot under a static lock and then trying several open
 * methods and a temporary copy. Encryption helpers move raw encrypted data, and ReadStream reads
 * exact byte counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Alphaleonis.Win32.Security;
using MeltaLio.Common.Machine.DataInterfaces;
using MeltaLio.Client.Windows.FileSystem.EncryptedFiles;
using System.IO;
using MeltaLio.Client.Api.Config;
using MeltaLio.Client.Common;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using File = Alphaleonis.Win32.Filesystem.File;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace MeltaLio.Client.Windows.FileSystem {
    /// <summary>
    /// Each instance holds its own gVss, so paths are mapped only for syncs that were registered
    /// through this same object.
    /// </summary>
    public class WindowsFileSystemApi : MeltaLio.Common.Machine.DataInterfaces.FileSystemApi {
        /// <summary>
        /// Keyed by sync id: every per-sync call below asks this object for a replacement path, and
        /// registration, release and re-snapshot in OpenFileForRead all change what it returns.
        /// </summary>
        Vss.Snapshots gVss = null;
        /// <summary>
        /// Static, so it is shared across instances; OpenFileForRead locks on it to let only one
        /// thread at a time rebuild a snapshot. Each constructor call assigns it a new object.
        /// </summary>
        private static object gSyncReSnapshotLock;
        public WindowsFileSystemApi() : base() {
            gVss = new Vss.Snapshots();
            gSyncReSnapshotLock = new object();
        }
        
        /// <summary>
        /// This returns false whenever snapshot registration fails or throws. In that case the
        /// folder is registered for copy mode instead.
        /// </summary>
        public override bool NotifyPathUsage(long syncId, string folder, bool usingVss, FileSystemApi.NotifyPathUsageError errorCallback) {
            // Starts true and is cleared only on the snapshot branch, so a caller that passes
            // usingVss false always gets true back.
            bool success = true;
            if (usingVss) {
                // Make sure we have a snapshot first

                try {
                    // Only the drive part of the folder is registered here, while the copy-mode
                    // fallback on the next lines registers the whole folder.
                    if (gVss.RegisterDriveUse(syncId, PathUtils.GetDrive(folder), true, errorCallback) == false) {
                        success = false;
                        gVss.RegisterCopyDriveUse(syncId, folder);
                    }
                } catch {
                    // The exception itself is dropped; only the sync id and folder are logged
                    // before falling back to copy mode.
                    Log.Error("Windows.FileSystem", "VSS Snapshot Failed", "Fallback to File copy mode. SyncID: {0}, BasePath: {1}", syncId, folder);
                    success = false;
                    gVss.RegisterCopyDriveUse(syncId, folder);
                }
            } else {
                // Copy mode is chosen outright when the caller asks for no snapshot; no drive
                // registration is tried.
                gVss.RegisterCopyDriveUse(syncId, folder);
            }

            return success;
        }

        public override void NotifyPathRelease(long syncId, FileSystemApi.NotifyPathUsageError errorCallback) {
            // Released by sync id alone, so every registration made for this sync through
            // NotifyPathUsage is handed to gVss in one call.
            gVss.UnregisterDriveUse(syncId, errorCallback);
        }

        /// <summary>
        /// The different way of specifying a path is to either use a path without any wild cards. This 
        /// will result in everything in the folder to be extracted. An improvement on this is to include
        /// a file pattern in the path e.g. d:\temp\t*1.* this would only include the files within that 
        /// folder that were avtually required. Unfortunately, if this is the case then the path and the 
        /// name need to be separated i.e. the path helds the base path d:\temp and the name the file pattern
        /// i.e. t*1.*.
        /// </summary>
        public override FileSystemApi.FSPath ResolvePath(string mpath) {
            // The name defaults to "*", so a path that matches no branch below comes back
            // unchanged with a match-all pattern; resolvedPath holds only the last path segment
            // and is never returned itself.
            string resolvedName = "*";
            string resolvedPath = PathUtils.GetFileName(mpath);
            // Environment variables are expanded only for the existence checks; the branches below
            // still try the raw path first.
            string resolvedWithVariables = Environment.ExpandEnvironmentVariables(mpath);

            // An existing folder keeps the path exactly as given, with pattern "*".
            if (Directory.Exists(mpath)) {
                resolvedName = "*";
                resolvedPath = PathUtils.GetFileName(mpath);
            }
            else if (Directory.Exists(resolvedWithVariables)) {
                resolvedName = "*";
                resolvedPath = PathUtils.GetFileName(resolvedWithVariables);
            }
            else if (File.Exists(mpath)) {
                // For an existing file, e.g. "d:\temp\a.txt", the result is Path "d:\temp" and
                // FilePattern "a.txt", so a scan with that pattern lists just this one file.
                mpath = PathUtils.GetPath(mpath, Path.DirectorySeparatorChar);
                resolvedName = resolvedPath;
            }
            else if (File.Exists(resolvedWithVariables)) {
                // Same as the branch above, but both the folder and the file name come from the
                // expanded path.
                mpath = PathUtils.GetPath(resolvedWithVariables, Path.DirectorySeparatorChar);
                resolvedName = PathUtils.GetFileName(resolvedWithVariables);
            }
            else if (resolvedPath.Contains("?") || resolvedPath.Contains("*")) {
                // Assume there are specific file extraction
                mpath = PathUtils.GetPath(mpath, Path.DirectorySeparatorChar);
                // For "d:\temp\t*1.*", which names neither a folder nor a file, the last segment
                // holds wildcards, so the result is Path "d:\temp" and FilePattern "t*1.*".
                resolvedName = resolvedPath;
            }

            return new FileSystemApi.FSPath { Path = mpath, FilePattern = resolvedName };
        }

        public override FileSystemApi.FsFolder ScanFolder(long syncId, string mpath, List<string> lFilesToExclude, List<string> lFoldersToExclude, FileSystemApi.NotifyPathUsageError warningCallback) {
            // Lists everything in the folder by passing the match-all pattern to the full
            // overload.
            return ScanFolder(syncId, mpath, "*", lFilesToExclude, lFoldersToExclude, warningCallback);
        }

        public override FileSystemApi.FsFolder ScanFolder(long syncId, string mpath, string filePattern, List<string> lFilesToExclude, List<string> lFoldersToExclude, FileSystemApi.NotifyPathUsageError warningCallback) {
            // mPathOrig keeps the caller's path without its drive prefix; it builds the per-file
            // paths used in exclusion checks and debug logs, while the folder itself is read from
            // the replaced path.
            string mPathOrig = mpath;
            // A bare "d:" becomes "d:\" so that it names the drive's root folder.
            if (mpath.EndsWith(Path.VolumeSeparator)) {
                // Root drive only i.e. d: - strange but we will treat as the same as d:\
                mpath = String.Format("{0}\\", mpath);
            }
            // Trace: "d:\temp" has its volume separator at index 1, so mPathOrig becomes "\temp";
            // a path with no volume separator keeps the whole string.
            if (mpath.IndexOf(Path.VolumeSeparator) > 0 && mpath.IndexOf(Path.VolumeSeparator) < mpath.Length) {
                mPathOrig = mpath.Remove(0, mpath.IndexOf(Path.VolumeSeparator)+1);
            }
            FileSystemApi.FsFolder node = new FileSystemApi.FsFolder();
            try {
                // Name and Path are filled before any access, so even a failed scan returns a node
                // that says which folder it was.
                node.Name = PathUtils.GetFolderName(mpath);
                node.Path = mpath;

                // Scan all files 
                if (SettingsConfig.ZalrovelDebugEnabled) {
                    Log.Debug("WindowsFileSystemApi", "ScanFolder", "Sync ID: {0}, Base Path: {1}", syncId, mpath);
                }

                // Access the snapshot path for the folder - it could have been replace as the result of a snapshot being unavailable
                bool usingSnapshot = false;
                // The live path can come back unchanged when no snapshot is available; either way
                // node.Path keeps the caller's path, while listing and exclusion use the replaced
                // one.
                string replacedPath = gVss.ReplacementPath(syncId, mpath, warningCallback, out usingSnapshot);
                if ( SettingsConfig.ZalrovelDebugEnabled ) {
                    Log.Debug("WindowsFileSystemApi", "ScanFolder", "Sync ID: {0}, NewPath: {1}", syncId, replacedPath);
                }

                // The backup privilege is held only inside this block, so enumeration can reach
                // entries whose access lists would otherwise refuse this account.
                using (new PrivilegeEnabler(Privilege.Backup)) {
                    // A missing folder is not an error: the node returns with no files, no
                    // subfolders and no error message.
                    if (Directory.Exists(replacedPath)) {
                        // Basic scan the source folder for files - this process could be repeated by the deletion 
                        // to quickly remove files that are no longer in the source window.
                        var rFiles = Directory.EnumerateFileSystemEntryInfos<FileSystemEntryInfo>(replacedPath, filePattern , DirectoryEnumerationOptions.FilesAndFolders);
                        // The enumeration is lazy, so Count() in this debug log walks the folder
                        // once more before the loop walks it again.
                        if (SettingsConfig.ZalrovelDebugEnabled) {
                            Log.Debug("WindowsFileSystemApi", "ScanFolder", "Sync ID: {0}, NewPath: {1}, Items Found: {2}", syncId, replacedPath, rFiles.Count());
                        }

                        int fileCount = 0;
                        int folderCount = 0;
                        foreach (var fInfo in rFiles) {
                            // Drops the "." and ".." entries and any reparse point or symbolic
                            // link, so junctions and links are neither listed nor followed.
                            if (!fInfo.FileName.Equals(Path.CurrentDirectoryPrefix) && !fInfo.FileName.Equals("..") && !fInfo.IsReparsePoint && !fInfo.IsSymbolicLink) {
                                // As per documentation System.IO.ReparsePoint is not really supported
                                // http://www.alphaleonis.com/products/developer-tools/alphafs/documentation/api-reference/alphaleonis-win32-filesystem-directory-enumerateFileSystemEntryInfos-method-string-string-directoryenumerationoptions-/
                                string fileNamePath = Path.Combine(mPathOrig, fInfo.FileName);
                                // fileNamePath joins the drive-less original path to the entry
                                // name, e.g. "\temp" and "a.txt" give "\temp\a.txt".
                                if (fInfo.IsDirectory) {
                                    bool includeFolder = true;
                                    foreach (string folderExclude in lFoldersToExclude) {
                                        // Folder patterns are regular expressions tried against
                                        // the entry's long and normal full paths, which lie under
                                        // the replaced path, ignoring case; the first match
                                        // excludes the folder and stops the loop.
                                        if (Regex.IsMatch(fInfo.LongFullPath, folderExclude, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
                                            Regex.IsMatch(fInfo.FullPath, folderExclude, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) {
                                                includeFolder = false;
                                            if (SettingsConfig.ZalrovelDebugEnabled) {
                                                Log.Debug("WindowsFileSystemApi", "ScanFolder", "Sync ID: {0}, Drop Folder: {1}, Match: {2}", syncId, fInfo.LongFullPath, folderExclude);
                                            }
                                            break;
                                        }
                                    }
                                    if (includeFolder) {
                                        // Only the name is recorded; this method does not descend,
                                        // so each subfolder needs its own ScanFolder call to be
                                        // listed.
                                        this.includeFolder(fInfo.FileName, node);
                                        folderCount++;
                                    } 
                                }
                                else {
                                    bool includeFile = true;
                                    foreach (string fileExclude in lFilesToExclude) {
                                        // File patterns are regular expressions tried against
                                        // three forms: the drive-less original path, the bare file
                                        // name and the entry's full replaced path; any one match
                                        // drops the file.
                                        if (Regex.IsMatch(fileNamePath, fileExclude, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
                                            Regex.IsMatch(fInfo.FileName, fileExclude, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
                                            Regex.IsMatch(fInfo.FullPath, fileExclude, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) {
                                            includeFile = false;
                                            if (SettingsConfig.ZalrovelDebugEnabled) {
                                                Log.Debug("WindowsFileSystemApi", "ScanFolder", "Sync ID: {0}, Drop File: {1}, Match: {2}", syncId, fileNamePath, fileExclude);
                                            }
                                            break;
                                        }
                                    }
                                    if (includeFile) {
                                        // Timestamps are read inside includeFile, where a failure
                                        // leaves that field unset instead of aborting the scan.
                                        this.includeFile(fInfo, node, syncId, mpath);
                                        fileCount++;
                                    }
                                }
                            }
                            // Progress is logged after any entry that leaves the file count at a
                            // non-zero multiple of 1000 or the folder count at a non-zero multiple
                            // of 100, e.g. at 1000 files or 200 folders.
                            if ((fileCount % 1000 == 0 && fileCount != 0) || (folderCount % 100 == 0 && folderCount != 0)) {
                                Log.Info("WindowsFileSystemApi", "ScanFolder", "Sync ID: {0}, FileCount: {1}, DirCount: {2}", syncId, fileCount, folderCount);
                            }
                        }
                    }
                }
            } catch (Exception e) {
                // Node as an error - we have a problem scanning this folder
                if (SettingsConfig.ZalrovelDebugEnabled) {
                    Log.Debug("WindowsFileSystemApi", "ScanFolder", "Sync ID: {0}, Base Path: {1}, Error Message: {2}", syncId, mpath, e.Message);
                }

                // Any exception, including one from the path mapping or from enumeration part-way
                // through, ends the scan; entries added so far stay in the node beside the
                // message.
                node.ErrorMesage = e.Message;
            }

            return node;
        }

        public override FileSystemApi.FsFileInfo GetFileAttibutes(long syncId, string p) {
            FileSystemApi.FsFileInfo nfo = new FileSystemApi.FsFileInfo();
            // This overload of ReplacementPath takes no callback and gives no error flag; the file
            // is read from whatever path comes back.
            string replacedPath = gVss.ReplacementPath(syncId, p);

            using (new PrivilegeEnabler(Privilege.Backup, Privilege.Restore)) {
                // All four values come from this one FileInfo on the replaced path, so they
                // describe the snapshot copy when one is mapped; times are in UTC.
                FileInfo sfInfo = new FileInfo(replacedPath);
                nfo.Name = sfInfo.Name;
                nfo.Attribs = sfInfo.Attributes;
                nfo.Size = sfInfo.Length;
                nfo.Modified = sfInfo.LastWriteTimeUtc;
                nfo.Created = sfInfo.CreationTimeUtc;
            }

            return nfo;
        }

        public override bool FileExists(long syncId, string p) {
            // Existence is checked on the mapped path, so for a snapshot-backed sync the answer
            // reflects the snapshot, not the live drive.
            string replacedPath = gVss.ReplacementPath(syncId, p);

            using (new PrivilegeEnabler(Privilege.Backup, Privilege.Restore)) {
                return File.Exists(replacedPath);
            }
        }

        public override bool FolderExists(long syncId, string p) {
            string replacedPath = gVss.ReplacementPath(syncId, p);

            using (new PrivilegeEnabler(Privilege.Backup, Privilege.Restore)) {
                return Directory.Exists(replacedPath);
            }
        }

        public override void CreateFolder(long syncId, string p) {
            // The folder is created on the mapped path; CreateDirectory also creates any missing
            // parent folders.
            string replacedPath = gVss.ReplacementPath(syncId, p);

            using (new PrivilegeEnabler(Privilege.Backup, Privilege.Restore)) {
                Directory.CreateDirectory(replacedPath);
            }
        }

        public override Stream OpenFileForRead(long syncId, string p, out string replacementPath, out string tempPath) {
            // The backup privilege covers the whole method, including every retry and the
            // temporary copy below.
            using (new PrivilegeEnabler(Privilege.Backup)) {
                bool usingSnapshot = false; 
                bool error = false;
                string useableFile = p;
                // error can only be set inside the branch below, so when no snapshot exists the
                // live path is used and no rebuild is tried.
                bool snapshotExists = gVss.DoesSnapshotExists(syncId);
                if (snapshotExists) {
                    useableFile = gVss.ReplacementPath(syncId, p, out error);
                    usingSnapshot = true;
                } else {
                    Log.Error("Windows.FileSystem", "OpenFileForRead", "Snapshot doesn't exists. Actual Path: {0}, Sync ID: {1}", p, syncId);
                }

                // tempPath stays empty unless a temporary copy ends up being the file opened.
                replacementPath = useableFile;
                tempPath = "";
                if (error) {
                    // A rebuild is tried only when the lookup reported an error and handed back
                    // the original path unchanged, meaning the sync had no usable mapping.
                    if (p.Equals(replacementPath, StringComparison.OrdinalIgnoreCase) || !snapshotExists) {
                        // Snapshot failure - we need to stop this by re-snapshotting the affect drive
                        lock (gSyncReSnapshotLock) {
                            // Inside the lock the path is looked up again, because another thread
                            // holding the lock before this one may already have rebuilt the
                            // snapshot; the rebuild below runs only if the path is still unmapped.
                            string drive = PathUtils.GetDrive(p);

                            try {
                                replacementPath = useableFile = gVss.ReplacementPath(syncId, p, out error);
                                if (p.Equals(replacementPath, StringComparison.OrdinalIgnoreCase)) {
                                    Log.Info("Windows.FileSystem", "OpenFileForRead", "Initiating a Re-Snapshot. Actual Path: {0}, Replacement Path: {1}, Sync ID: {2}, SnapshotExists: {3}", p, useableFile, syncId, snapshotExists);

                                    // We would have failed to find the snapshot in the dictionary - remove from the snapshot drive anyway
                                    if (snapshotExists) {
                                        // The stale registration is dropped before registering
                                        // again, with a null callback so failures are not reported
                                        // to any caller.
                                        Log.Info("Windows.FileSystem", "OpenFileForRead", "Removing old snapshot item. Actual Path: {0}, Sync ID: {1}, SnapshotExists: {2}", p, syncId, snapshotExists);
                                        gVss.UnregisterDriveUse(syncId, null);
                                    }

                                    Log.Info("Windows.FileSystem", "OpenFileForRead", "Starting Re-Snapshot... Actual Path: {0}, Sync ID: {1}", p, syncId);

                                    // make sure the snapshot is established, and made active
                                    if (gVss.RegisterDriveUse(syncId, drive, true, null)) {
                                        // A successful registration is checked again, and the path
                                        // is remapped only if a snapshot now exists for this sync.
                                        snapshotExists = gVss.DoesSnapshotExists(syncId);
                                        if (snapshotExists) {
                                            Log.Info("Windows.FileSystem", "OpenFileForRead", "Re-snapshotting is success. Sync ID: {0}, SnapshotDrive: {1}, Actual Path: {2}", syncId, drive, p);
                                            replacementPath = useableFile = gVss.ReplacementPath(syncId, p, out error);
                                            usingSnapshot = true;
                                        }
                                        else {
                                            Log.Error("Windows.FileSystem", "OpenFileForRead", "Re-snapshotting is success but snapshot doesn't exists in the dictionary. Sync ID: {0}, SnapshotDrive: {1}, Actual Path: {2}", syncId, drive, p);
                                        }
                                    } else {
                                        Log.Error("Windows.FileSystem", "OpenFileForRead", "Re-snapshotting failed. Sync ID: {0}, SnapshotDrive: {1}, Actual Path: {2}", syncId, drive, p);
                                    }
                                }
                            } catch (Exception ex) {
                                // A failed rebuild is only logged; the method continues with
                                // whatever path it has and relies on the open attempts below.
                                Log.Error("Windows.FileSystem", "OpenFileForRead", "Re-snapshotting thrown exception. Sync ID: {0}, SnapshotDrive: {1}, Actual Path: {2}, Exception: {3}", syncId, drive, p, ex.Message);
                            }
                        }
                    }
                }

                // Check if the file exists directly
                if (!File.Exists(useableFile)) {
                    // When the mapped file is missing and there is no snapshot, the live path p is
                    // used instead; with a snapshot present the missing snapshot path is kept, and
                    // only the later fallback on p can reach the live file.
                    Log.Error("Windows.FileSystem", "OpenFileForRead", "File doesn't exists. Actual Path: {0}, Replacement Path: {1}, Sync ID: {2}", p, useableFile, syncId);

                    if (!snapshotExists) {
                        Log.Error("Windows.FileSystem", "OpenFileForRead", "Snapshot doesn't exists.");
                        useableFile = p;
                        usingSnapshot = false;
                    }else {
                        Log.Info("Windows.FileSystem", "OpenFileForRead", "Snapshot is present.");
                    }
                } else if (p.Equals(replacementPath, StringComparison.OrdinalIgnoreCase)) {
                    // we didn't replace anything
                    usingSnapshot = false;
                    // Clearing usingSnapshot here means the fallback on the original path near the
                    // end is skipped, since the attempts already target p.
                    Log.Error("Windows.FileSystem", "OpenFileForRead", "Failed to get replacement path from the snapshot. Actual Path: {0}, Replacement Path: {1}, Sync ID: {2}", p, useableFile, syncId);

                    if (!snapshotExists) {
                        Log.Error("Windows.FileSystem", "OpenFileForRead", "Snapshot doesn't exists.");
                    } else {
                        Log.Info("Windows.FileSystem", "OpenFileForRead", "Snapshot is present.");
                    }

                }

                // fs stays null if every attempt fails, so callers must handle a null stream.
                Stream fs = null;
                bool gotFile = false;

                // First we try opening the file just normally with backup intent
                try {                    
                    // The first attempt opens the chosen path for backup reading with no delay.
                    fs = File.OpenBackupRead(useableFile);
                    gotFile = true;
                } catch (Exception exc) {
                    Log.Warning("FileSystemAPI", "OpenFileForRead", "Unable to access file to sync. Error: {0}", exc.Message);
                }                

                // We will attempt this five times, with a random delay to reduce likelyhood
                // of locking against competing read operations across multiple syncs.
                if (!gotFile)
                {
                    // Each later attempt waits rnd.Next(5000), i.e. 0 to 4999 ms, first; along the
                    // longest route there are eight such pauses, so one call can block for up to
                    // about 40 seconds.
                    Random rnd = new Random();
                    Thread.Sleep(rnd.Next(5000));
                    try
                    {
                        fs = File.OpenBackupRead(useableFile);
                        gotFile = true;
                    }
                    catch (Exception exc)
                    {
                        Log.Warning("FileSystemAPI", "OpenFileForRead", "Unable to access file to sync. Error: {0}", exc.Message);
                    }

                    // Now we try opening the file with backup intent, but also file-share settings that overlook competing
                    // processes/concurrent access challenges
                    if (!gotFile)    
                        {
                            try
                            {
                                Thread.Sleep(rnd.Next(5000));
                                Log.Warning("FileSystemAPI", "OpenFileForRead", "Using method 2 to open file {0}", useableFile);
                                // Method 2 opens the existing file through a BackupFileStream,
                                // positioned at its start.
                                fs = new BackupFileStream(useableFile, FileMode.Open);
                                gotFile = true;
                            }
                            catch (Exception exc)
                            {
                                Log.Warning("FileSystemAPI", "OpenFileForRead", "Using method 2 to open file {0}. Error: {1}", useableFile, exc.Message);
                            }
                            
                            if (!gotFile)
                            {
                                try
                                {
                                    Thread.Sleep(rnd.Next(5000));
                                    Log.Warning("FileSystemAPI", "OpenFileForRead", "Using method 3 to open file {0}", useableFile);
                                    // This third method opens the file with read-write access, not
                                    // read-only.
                                    fs = File.Open(useableFile, FileMode.Open, FileAccess.ReadWrite);
                                    gotFile = true;
                                }
                                catch (Exception exc)
                                {
                                    Log.Warning("FileSystemAPI", "OpenFileForRead", "Using method 3 to open file {0}. Error: {1}", useableFile, exc.Message);
                                }

                                // Final ditch method to open the file - we have to copy the file content to a temporary file.  We do this with
                                // a filepath that has the thread id first, so that we are able to easily identify any hanging temps due to 
                                // force-closes and other causes.
                                if (!gotFile)
                                {
                                    try
                                    {
                                        Thread.Sleep(rnd.Next(5000));
                                        Log.Warning("FileSystemAPI", "OpenFileForRead", "Using method FileCopy to open file {0}", useableFile);
                                        string tempFilePath = ClientConst.TempFilePath;
                                        // The copy is named from the thread id and the file name,
                                        // e.g. thread 12 and "report.docx" give "12_report.docx",
                                        // joined straight onto ClientConst.TempFilePath, which
                                        // therefore has to end with a separator.
                                        string tempFile = String.Format("{0}_{1}", Thread.CurrentThread.ManagedThreadId, Alphaleonis.Win32.Filesystem.Path.GetFileName(useableFile));
                                        string copyFile = String.Format("{0}{1}", tempFilePath, tempFile);
                                        // Create folder
                                        if (!Directory.Exists(Alphaleonis.Win32.Filesystem.Path.RemoveTrailingDirectorySeparator(tempFilePath)))
                                        {
                                            // A freshly created folder cannot hold a stale copy,
                                            // which is why the delete runs only when the folder
                                            // already existed.
                                            Directory.CreateDirectory(Alphaleonis.Win32.Filesystem.Path.RemoveTrailingDirectorySeparator(tempFilePath));
                                        }
                                        else if (File.Exists(copyFile))
                                        {   // clear out stale file if it exists
                                            // A file of the same name left by this thread earlier
                                            // is removed so that the copy, which is not allowed to
                                            // overwrite, can go ahead.
                                            File.Delete(copyFile);
                                        }

                                        // Check free space of fileCopyTarget path
                                        DiskSpaceInfo fileCopyTarget = new DiskSpaceInfo(Directory.GetDirectoryRoot(copyFile));
                                        // Space is checked on the drive that holds the copy: free
                                        // bytes must exceed the file length plus 5,242,880 bytes
                                        // (5 MiB), e.g. a 10,000,000 byte file needs more than
                                        // 15,242,880 bytes free.
                                        FileInfo toBeCopied = new FileInfo(useableFile);
                                        fileCopyTarget.Refresh();
                                        // On too little space no copy is made; the attempt is
                                        // logged and gotFile stays false.
                                        if (fileCopyTarget.FreeBytesAvailable > (toBeCopied.Length + (1024 * 1024 * 5)))
                                        {
                                            // OpenSourceForWrite is passed to the copy, which
                                            // reads the chosen path, the snapshot path when one is
                                            // mapped.
                                            File.Copy(useableFile, copyFile, CopyOptions.OpenSourceForWrite);
                                            Log.Info("FileSystemAPI", "OpenFileForRead", "FileCopy Complete for file {0} Copyfile is {1}", useableFile, copyFile);
                                            Thread.Sleep(rnd.Next(5000));
                                            fs = File.OpenBackupRead(copyFile);
                                            // tempPath tells the caller which copy is open; apart
                                            // from clearing a stale copy beforehand, this method
                                            // never deletes it.
                                            tempPath = copyFile;
                                            gotFile = true;
                                        }
                                        else
                                        {   // not enough free space in target volume, skip
                                            Log.Warning("FileSystemAPI", "OpenFileForRead", "FileCopy Failed no enough freespace for file {0}, copyfile is {1}, Size required: {2} bytes, FreeSpace: {3}", useableFile, copyFile, toBeCopied.Length + (1024 * 1024 * 5), fileCopyTarget.FreeBytesAvailable);
                                        }
                                    }
                                    catch (Exception exc)
                                    {
                                        Log.Warning("FileSystemAPI", "OpenFileForRead", "FileCopy Failed for file {0}. Error: {1}", useableFile, exc.Message);
                                    }

                                    // This last try, for replicating the file and then opening the copy, is only relevant if we have obtained a File Snapshot.
                                    // We must not try to do this with the original input file, since it would just result in us wasting time.
                                    if (!gotFile && usingSnapshot)
                                    {
                                        // These two final attempts reopen and copy the live path
                                        // p, and run only when the steps above were aimed at a
                                        // snapshot path.
                                        Thread.Sleep(rnd.Next(5000));
                                        try
                                        {
                                            // If this succeeds, the stream is of the live file
                                            // while replacementPath still names the snapshot path.
                                            fs = File.OpenBackupRead(p);
                                            gotFile = true;
                                        }
                                        catch (Exception exc)
                                        {
                                            Log.Warning("FileSystemAPI", "OpenFileForRead", "Unable to access file to sync. Error: {0}", exc.Message);
                                        }

                                        // Final ditch method to open the file - we have to copy the file content to a temporary file.  We do this with
                                        // a filepath that has the thread id first, so that we are able to easily identify any hanging temps due to 
                                        // force-closes and other causes.
                                        if (!gotFile)
                                        {
                                            try
                                            {
                                                Thread.Sleep(rnd.Next(5000));
                                                Log.Warning("FileSystemAPI", "OpenFileForRead", "Using method FileCopy to open file {0}", p);
                                                string tempFilePath = ClientConst.TempFilePath;
                                                string tempFile = String.Format("{0}_{1}", Thread.CurrentThread.ManagedThreadId, Alphaleonis.Win32.Filesystem.Path.GetFileName(p));
                                                string copyFile = String.Format("{0}{1}", tempFilePath, tempFile);
                                                // Create folder
                                                if (!Directory.Exists(Alphaleonis.Win32.Filesystem.Path.RemoveTrailingDirectorySeparator(tempFilePath)))
                                                {
                                                    Directory.CreateDirectory(Alphaleonis.Win32.Filesystem.Path.RemoveTrailingDirectorySeparator(tempFilePath));
                                                }
                                                else if (File.Exists(copyFile))
                                                {   // risk clearing out stale file if it exists
                                                    File.Delete(copyFile);
                                                }

                                                // Check free space of fileCopyTarget path
                                                DiskSpaceInfo fileCopyTarget = new DiskSpaceInfo(Directory.GetDirectoryRoot(copyFile));
                                                FileInfo toBeCopied = new FileInfo(p);
                                                fileCopyTarget.Refresh();
                                                if (fileCopyTarget.FreeBytesAvailable > (toBeCopied.Length + (1024 * 1024 * 5)))
                                                {
                                                    // The copy comes from the live file p; its name
                                                    // follows the thread-id pattern above with p's file
                                                    // name.
                                                    File.Copy(p, copyFile, CopyOptions.OpenSourceForWrite);
                                                    Log.Info("FileSystemAPI", "OpenFileForRead", "FileCopy Complete for file {0} Copyfile is {1}", p, copyFile);
                                                    Thread.Sleep(rnd.Next(5000));
                                                    fs = File.OpenBackupRead(copyFile);
                                                    tempPath = copyFile;
                                                }
                                                else
                                                {   // not enough free space in target volume, skip
                                                    Log.Warning("FileSystemAPI", "OpenFileForRead", "FileCopy Failed no enough freespace for file {0}, copyfile is {1}, Size required: {2} bytes, FreeSpace: {3}", p, copyFile, toBeCopied.Length + (1024 * 1024 * 5), fileCopyTarget.FreeBytesAvailable);
                                                }
                                            }
                                            catch (Exception exc)
                                            {
                                                Log.Warning("FileSystemAPI", "OpenFileForRead", "FileCopy Failed for file {0}. Error: {1}", p, exc.Message);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                }
            
                return fs;
            }
        }

        public override Stream OpenFileForRead(string p) {
            // Opens the exact path given, with no mapping and no retries; on failure it logs and
            // returns null.
            Stream fs = null;
            try {
                fs = File.OpenBackupRead(p);
            } catch ( Exception e) {
                Log.Warning("FileSystemAPI", "OpenFileForRead", "Unable to open file path {0}. Error: {1}", p, e.Message);
            }

            return fs;
        }

        public override FileStream CreateFileForWrite(long syncId, string p) {
            // File.Create on the mapped path either makes a new file or truncates one that exists.
            return File.Create(gVss.ReplacementPath(syncId, p));
        }

        public override void CopyFile(long syncId, string src, string dst, bool overwrite) {
            // Without overwrite the copy fails when the destination exists; with it, None lets the
            // destination be replaced.
            CopyOptions copyOption = CopyOptions.FailIfExists;
            if (overwrite) {
                copyOption = CopyOptions.None;
            }
            // The source is mapped with the caller's sync id, the destination with the fixed id
            // -99L.
            File.Copy(gVss.ReplacementPath(syncId, src), gVss.ReplacementPath(-99L, dst), copyOption);
        }

        public override void CopyEncrypted(long syncId, string src, string dst, bool srcEncrypted) {
            // Convert the file paths - if a snapshot doesn't exist the normal path will be returned
            string srcSSPath = gVss.ReplacementPath(syncId, src);
            // The destination is mapped under the fixed id -98L, not the caller's sync id.
            string dstSSPath = gVss.ReplacementPath(-98L, dst);
            
            if (srcEncrypted) {
                // Copy encrypting on the source - decrypting it (duh). The source file should be encrypted if the source is from a snapshot
                using (EfsFile sf = new EfsFile(srcSSPath, Efs.OpenFlags.OpenForBackup)) {
                    // The source is opened for backup, and its raw encrypted form is streamed into
                    // a plain new file at the destination.
                    using (FileStream df = File.Create(dstSSPath)) {
                        sf.BackupTo(df);
                    }
                }
            } else {
                // Copy encrypted one - but is encrypted on the target 
                using (EfsFile df = new EfsFile(dstSSPath, Efs.OpenFlags.CreateForRestore)) {
                    // The plain source file is read and restored into an encrypted file created
                    // for restore at the destination.
                    using (FileStream sf = File.OpenRead(srcSSPath)) {
                        df.RestoreFrom(sf);
                    }
                }
            }
        }

        /// <summary>
        /// Copy an encrpyted file from a source path - but use the snapshot internally if required
        /// </summary>
        public override bool CopyEncrypted(long syncId, string src, Stream dstStream, out string errMsg) {
            // Failures never throw: the exception message goes to errMsg and the method returns
            // false.
            bool copied = false;
            errMsg = string.Empty;

            try {
                // Try and read the file from the snapshot if usable.
                var srcReplacement = gVss.ReplacementPath(syncId, src);
                // The raw encrypted form is exported into the caller's stream; the stream is left
                // open for the caller to close.
                File.ExportEncryptedFileRaw(srcReplacement, dstStream);
                copied = true;
            }
            catch (Exception e) {
                errMsg = e.Message;
            }

            return copied;
        }

        public override bool CopyDecrypted(long syncId, string dst, Stream srcStream, out string errMsg) {
            // Like CopyEncrypted above, errors come back through errMsg and false rather than as
            // exceptions.
            bool copied = false;
            errMsg = string.Empty;
            try {
                var dstReplacement = gVss.ReplacementPath(syncId, dst);
                // Raw encrypted data from srcStream is imported into the mapped destination path.
                File.ImportEncryptedFileRaw(srcStream, dstReplacement);
                copied = true;
            } catch (Exception e) {
                errMsg = e.Message;
            }
            return copied;
        }


        public override bool BackupEncryptedFile(string src, string dst) {
            // Passed straight to Efs with the paths as given; no mapping is applied.
            return Efs.BackupFile(src, dst);
        }

        public override bool RestoreEncryptedFile(string src, string dst) {
            // Passed straight to Efs with the paths as given; no mapping is applied.
            return Efs.RestoreFile(src, dst);
        }

        public override void DeleteFile(long syncId, string p) {
            // Deletes on the mapped path, so with a snapshot mapped for this sync the target is
            // the snapshot path.
            File.Delete(gVss.ReplacementPath(syncId, p));
        }

        public override void DeleteFolder(long syncId, string p) {
            // The true argument deletes the folder with all of its contents.
            Directory.Delete(gVss.ReplacementPath(syncId, p), true);
        }

        public override void MoveFile(long syncId, string origPath, string newPath) {
            // Move both paths to the current snapshot - if available
            string origFile = gVss.ReplacementPath(syncId, origPath);
            // Both ends are mapped with the same sync id, so source and target resolve against the
            // same mapping.
            string newFile = gVss.ReplacementPath(syncId, newPath);
            File.Move(origFile, newFile);            
        }

        public override void ChangeFileModified(string path, DateTime mod) {
            // Sets creation and last-write time to mod and last-access time to the current UTC
            // time; the path is used as given, without mapping.
            File.SetTimestampsUtc(path, mod, DateTime.UtcNow, mod);
        }

        public override void ChangeFileAttributes(string path, FileAttributes attribs) {
            // Replaces the whole attribute set, so any flag not in attribs is cleared; the path is
            // used as given.
            File.SetAttributes(path, attribs);
        }

        public override byte[] ReadStream(Stream stream, int len) {
            // The buffer is exactly len bytes: zero returns an empty array, and a negative len
            // throws before any read.
            byte[] buffer = new byte[len];

            int start = 0;
            int left = len;
            while (left > 0) {
                // Read may return fewer bytes than asked, so the loop keeps reading into the rest
                // of the buffer until it is full.
                var count = stream.Read(buffer, start, left);
                if (count <= 0) {
                    // Trace: len 10 with reads of 6 then 0 bytes throws with 4 bytes left, so a
                    // short stream never yields a part-filled buffer.
                    throw new EndOfStreamException(string.Format("End of stream reached with {0} bytes left to read", left));
                }
                left -= count;
                start += count;
            }

            return buffer;
        }
		
		public override string CreateTempFilePath()
		{
			// Only a path is built, no file is created; a new Guid per call makes each name
			// distinct.
			var tempPath = Alphaleonis.Win32.Filesystem.Path.GetTempPath();
			var name = String.Format("{0}.ZalsaRia", Guid.NewGuid());
			return Alphaleonis.Win32.Filesystem.Path.Combine(tempPath, name);
		}

        /// <summary>
        /// for relPathFilter = "parentSubFolder\*.*", returns true for filePath:"c:\...\parentSubFolder\Any.Txt"
        /// </summary>
        bool IsRelativePathFilterMatched(string relPathFilter, string filePath) {
            // Trace: filter "sub\*.*" and "c:\a\sub\x.txt" give folder suffix "sub\" and file name
            // "x.txt"; the offset 9 - 4 = 5 leaves "sub\", which matches, so Pattern.Match decides
            // on "*.*" against "x.txt".
            bool match = false;
            int lastBackSlashPathFilterIndex = relPathFilter.LastIndexOf('\\');
            // A filter with no backslash, or one only at index 0, never matches.
            if (lastBackSlashPathFilterIndex > 0) {
                string relPathFilterFolder = relPathFilter.Substring(0, lastBackSlashPathFilterIndex + 1);
                string relPathFileNameFilter = relPathFilter.Substring(lastBackSlashPathFilterIndex + 1);
                int lastBackSlashIndex = filePath.LastIndexOf("\\");
                string filePathFolder = filePath.Substring(0, lastBackSlashIndex + 1);
                string fileName = filePath.Substring(lastBackSlashIndex + 1);
                int commonIndex = filePathFolder.Length - relPathFilterFolder.Length;
                // The folder must be strictly longer than the filter folder, and its ending is
                // compared ignoring case.
                if (commonIndex > 0 && filePathFolder.Substring(commonIndex).Equals(relPathFilterFolder, StringComparison.OrdinalIgnoreCase)) {
                    match = Pattern.Match(fileName, relPathFileNameFilter);
                }
            }

            return match;
        }

        bool IsExcludeFolderMatched(List<string> excludeFoldersPathList, string folderPath) {
            bool match = false;
            foreach (string excludeFolderPath in excludeFoldersPathList) {
                // Each entry is compared as a case-insensitive suffix of folderPath; an empty list
                // returns false, and an empty entry matches any folder.
                int commonIndex = folderPath.Length - excludeFolderPath.Length;
                if (commonIndex >= 0) {
                    match = folderPath.Substring(commonIndex).Equals(excludeFolderPath, StringComparison.OrdinalIgnoreCase);
                    if (match) {
                        break;
                    }
                }
            }
            return match;
        }

        private void includeFolder(string name, FileSystemApi.FsFolder folder) {
            // Only the name is stored; the caller builds the full path from the parent node when
            // needed.
            folder.SubFolders.Add(name);
        }

        private void includeFile(FileSystemEntryInfo fileData, FileSystemApi.FsFolder folder, long syncId, string mpath) {
            // Name, attributes and size come straight from the enumeration entry, so no extra file
            // access is made per file.
            FileSystemApi.FsFileInfo fle = new FileSystemApi.FsFileInfo();
            fle.Name = fileData.FileName;
            fle.Attribs = fileData.Attributes;
            fle.Size = fileData.FileSize;
            // Each timestamp is read in its own try, so a failure leaves just that field at its
            // default while the file is still added.
            try {
                fle.Modified = fileData.LastWriteTimeUtc;
            } catch (Exception e) {
                if (SettingsConfig.ZalrovelDebugEnabled) {
                    Log.Error("WindowsFileSystemApi", "includeFile", "Sync ID: {0}, File Name: {1}, Base Path: {2}, Error Message: {3}", syncId, fle.Name, mpath, e.Message);
                }
            }
            try {
                fle.Created = fileData.CreationTimeUtc;
            } catch (Exception e) {
                if (SettingsConfig.ZalrovelDebugEnabled) {
                    Log.Error("WindowsFileSystemApi", "includeFile", "Sync ID: {0}, File Name: {1}, Base Path: {2}, Error Message: {3}", syncId, fle.Name, mpath, e.Message);
                }
            }
            folder.Files.Add(fle);
        }
    }
}
