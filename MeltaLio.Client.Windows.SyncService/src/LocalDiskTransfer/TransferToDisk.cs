/*
 * Copies the folders configured in device profiles to a local drive on a worker thread, reporting
 * each stage to the GUI. run refuses to start while a sync is running. It then writes a
 * bulk-upload account file, which also yields the destination root, and calls copyProfiles. For
 * each FS_Path of each selected profile, copyProfiles creates a shadow copy, scans to count files
 * and bytes, copies recursively, then releases the path. gNFiles and gNBytes are reset for each
 * folder and shared by both phases, so they first hold the totals and then the progress. Stop only
 * sets gAbort, which each folder visit of the recursive walks checks, and which the profile loop
 * checks after each profile.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;

using MeltaLio.Client.Api;
using MeltaLio.Client.Api.Config;
using MeltaLio.Common.Messaging.Info.ClientService;
using MeltaLio.Common.Messaging.Info.Machine;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine.DataInterfaces;
using MeltaLio.Common.Machine.Licence;
using MeltaLio.Client.Common.ServiceInterface;
using MeltaLio.Client.Windows.FileSystem;

namespace MeltaLio.Client.Windows.SyncService.LocalDiskTransfer
{
    public partial class TransferToDisk
    {        
        XDSApi gApi;
        GuiServiceInterface gGui;
        long gGuiId;

        WindowsFileSystemApi gFs;

        // account to save
        Account gAccount;

        Thread gThread;
        string gDriveName;
        long[] gProfileIds;

        // stats collected
        long gNFiles;
        /// <summary>
        /// File and byte counters, written only from the worker thread and read by the send
        /// methods.
        /// </summary>
        long gNBytes;

        /// <summary>
        /// Set by Stop on the caller's thread and polled by the worker; nothing here resets it.
        /// </summary>
        bool gAbort;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first throttle check always sends.
        /// </summary>
        DateTime gLastUpdateSend;
        /// <summary>
        /// Filled by createBulkUploadAccFile, which must run before copyProfiles uses it.
        /// </summary>
        string gBaseDstPath;

        public TransferToDisk(XDSApi api, GuiServiceInterface gui, long guiId, Account account, string driveName, long[] profileIds)
        {
            gFs = new WindowsFileSystemApi();
            gApi = api;
            gGui = gui;
            gGuiId = guiId;
            gAccount = account;
            gDriveName = driveName;
            gProfileIds = profileIds;
            gAbort = false;
        }

        #region public interface

        public void Start()
        {
            // Each call starts a new foreground thread, which keeps the process alive until run
            // returns.
            gThread = new Thread(run);
            gThread.Start();
        }

        public void Stop()
        {
            gAbort = true;
        }
        #endregion

        private void run()
        {
            gNFiles = 0;
            gNBytes = 0;
            // Any running sync blocks the transfer; -2 is the same progress state sent when run
            // finishes normally.
            if (MeltaLio.Client.Api.Sync.SyncState.Instance.GetSyncRunningCount() > 0)
            {
                sendFolderProgress("A sync is running.", -2);
                return;
            }

            // Must come before copyProfiles because it sets gBaseDstPath.
            createBulkUploadAccFile();

            copyProfiles();

            // The message is empty on normal completion and "Aborted" if Stop was called.
            sendFolderProgress(gAbort ? "Aborted" : "", -2);
        }

        private void createShaddowCopy(int syncId, string folder)
        {
            gFs.NotifyPathUsage(syncId, folder, true, vssErrorCallback);
        }

        private void vssErrorCallback(string msg)
        {
            sendFolderProgress("Could not create shadow copy: " + msg, -1);
            // Blocks the calling thread for two seconds after each reported shadow-copy error.
            Thread.Sleep(2000);
        }

        /// <summary>
        /// Folders are counted over the chosen profiles first so the total-progress message has its
        /// denominator before any copy starts. No profile ids (null) means every profile.
        /// </summary>
        private void copyProfiles()
        {
            int totalFolders = 0;
            foreach (Profile currProfile in gApi.DeviceConfig.Profiles)
            {
                // A profile is skipped when its Id is not in the chosen ids.
                if (gProfileIds != null && Array.IndexOf(gProfileIds, currProfile.Id) < 0)
                    continue;
                // Each FS_Path entry counts as one folder; for example, profiles with 2 and 3
                // paths give totalFolders = 5.
                List<KeyValue> paths = currProfile.FindSettings("FS_Path");
                totalFolders += paths.Count;
            }

            int currFolderStarted = 0;

            foreach (Profile currProfile in gApi.DeviceConfig.Profiles)
            {
                if (gProfileIds != null && Array.IndexOf(gProfileIds, currProfile.Id) < 0)
                    continue;
                List<KeyValue> paths = currProfile.FindSettings("FS_Path");
                List<KeyValue> patterns = currProfile.FindSettings("FS_FileFilter");
                List<KeyValue> folderFilters = currProfile.FindSettings("FS_FolderFilter");

                string strFilesToExclude = patternMerge(patterns);
                string strFoldersToExclude = patternMerge(folderFilters);
               
                // Stays 0 for every path, so each shadow copy and release pair uses the same id.
                int syncId = 0;
                foreach (KeyValue path in paths)
                {
                    // Sent before and after each folder; the first of 5 folders sends 0/5, then
                    // 1/5.
                    sendTotalProgress(path.Value, currFolderStarted, totalFolders);

                    // Zeroed so this folder's totals do not include the previous folder's.
                    gNFiles = 0;
                    gNBytes = 0;
                    sendFolderProgress("Creating shadow copy...", -1);
                    sendFilesTotals();
                    createShaddowCopy(syncId, path.Value);

                    #region prep data
                    List<string> lExcludeRegExFolderW = new List<string>(Pattern.PatternsSplit(strFoldersToExclude));
                    // A fixed System Volume Information entry is always excluded as a folder, on
                    // top of the profile's filters.
                    lExcludeRegExFolderW.Add(@"\System Volume Information\*{3808876B-C176-4e48-B7AE-04046E6CC752}");
                    List<string> lExcludeRegExFolder = new List<string>();
                    // An empty pattern (no filter set) would become a regex that matches every path.
                    foreach (string strFilter in lExcludeRegExFolderW)
                        if (strFilter != "")
                            lExcludeRegExFolder.Add(Pattern.WildCardToRegex(strFilter));

                    List<string> lExcludeRegExW = new List<string>(Pattern.PatternsSplit(strFilesToExclude));
                    // For files, any braced name under System Volume Information and the same
                    // fixed entry are always excluded.
                    lExcludeRegExW.Add(@"\System Volume Information\*{*}");
                    lExcludeRegExW.Add(@"\System Volume Information\*{3808876B-C176-4e48-B7AE-04046E6CC752}");
                    List<string> lExcludeRegEx = new List<string>();
                    foreach (string strFilter in lExcludeRegExW)
                        if (strFilter != "")
                            lExcludeRegEx.Add(Pattern.WildCardToRegex(strFilter));
                    #endregion

                    // The scan phase only counts; sendFilesTotals inside recursiveScan reports the
                    // growing totals.
                    sendFolderProgress("Scanning folder...", -1);
                    recursiveScan(syncId, path.Value, lExcludeRegEx, lExcludeRegExFolder);

                    // Preparation messages use state -1; state 0 marks the start of copying.
                    sendFolderProgress("Copying Files...", 0);
                    // Reset again so the same counters now measure copy progress against the
                    // totals just sent.
                    gNFiles = 0;
                    gNBytes = 0;
                    sendFilesUpdate();

                    // The colon is removed so the drive letter becomes a folder; "C:\Docs" becomes
                    // "C\Docs" and is combined with gBaseDstPath.
                    string strDst = PathUtils.Combine(gBaseDstPath, path.Value.Replace(":", ""));
                    
                    // do now the recursive copy
                    recursiveCopy(syncId, path.Value, strDst, lExcludeRegEx, lExcludeRegExFolder);

                    sendFilesUpdate();
                    // Pairs with createShaddowCopy for this path and must follow the copy.
                    gFs.NotifyPathRelease(syncId, vssErrorCallback);
                    currFolderStarted++;
                    sendTotalProgress(path.Value, currFolderStarted, totalFolders);
                }
                // The path loop does not check gAbort, so the current profile's remaining paths
                // still run, but their walks return at once; the profile loop breaks here.
                if (gAbort) // intersted for aborting this foreach as well
                    break;
            }
            sendFilesUpdate();
        }

        #region files

        private void createBulkUploadAccFile()
        {            
            BulkUploadAccount acc = new BulkUploadAccount();
            acc.MachineId = gAccount.MachineID;
            acc.MachineName = gAccount.MachineName;
            acc.Key = gAccount.Key;
            // Writes the account file to the drive, and the destination root is then taken from
            // the same drive name.
            acc.Save(gDriveName);
            gBaseDstPath = acc.GetDestPath(gDriveName);
        }

        private void recursiveScan(int syncId, string path, List<string> lFilesToExclude, List<string> lFoldersToExclude)
        {
            if (gAbort)
                return;
            // A scan error is reported, but counting and recursion still use whatever files and
            // subfolders were returned.
            FileSystemApi.FsFolder strFolder = gFs.ScanFolder(syncId, path, lFilesToExclude, lFoldersToExclude, null);
            if (strFolder.ErrorMesage != null)
            {
                sendError(path, strFolder.ErrorMesage);
            }
            gNFiles += strFolder.Files.Count;
            foreach (FileSystemApi.FsFileInfo it in strFolder.Files)
            {
                gNBytes += it.Size;
            }
            foreach (string it in strFolder.SubFolders)
            {
                recursiveScan(syncId, PathUtils.Combine(path, it), lFilesToExclude, lFoldersToExclude);
            }
            DateTime now = DateTime.Now;
            // Checked after the subfolders, so totals update as each folder finishes, at most once
            // every 50 ms.
            if ((now - gLastUpdateSend).TotalMilliseconds > 50)
            {             
                // no more than once every 0.050 sec
                sendFilesTotals();
                gLastUpdateSend = now;
            }
        } 
           
        private void recursiveCopy(int syncId, string srcPath, string dstPath, List<string> lFilesToExclude, List<string> lFoldersToExclude)
        {
            if (gAbort)
                return;
            FileSystemApi.FsFolder strFolder = gFs.ScanFolder(syncId, srcPath, lFilesToExclude, lFoldersToExclude, null);
            // build target folder
            try
            {
                // If the target folder cannot be made, the error is reported and the file copies
                // are still attempted.
                if (!gFs.FolderExists(-1,dstPath)) // create target folder
                    gFs.CreateFolder(-1, dstPath);
            }
            catch (Exception ex)
            {
                sendError(dstPath, ex.Message);
            }
            // do backup files
            foreach (FileSystemApi.FsFileInfo file in strFolder.Files)
            {
                string src = PathUtils.Combine(srcPath, file.Name);
                string dst = PathUtils.Combine(dstPath, file.Name);
                try
                {
                    // Files with the Encrypted attribute go through CopyEncrypted; all others go
                    // through CopyFile.
                    if ((file.Attribs & FileAttributes.Encrypted) != 0)
                    {
                        gFs.CopyEncrypted(syncId, src, dst, true);
                    }
                    else
                    {
                        gFs.CopyFile(syncId, src, dst, true);
                    }
                }
                catch (Exception ex)
                {
                    // Only this exact message counts as an existing target, which then gets the
                    // newer-file check; any other failure is reported.
                    if (ex.Message == "Path already exists")
                    {
                        copyIfNewer(syncId, src, file, dst);
                    }
                    else
                    {
                        sendError(src, ex.Message);
                    }
                }                
                // Counted whether the copy succeeded, failed or was skipped, so progress can reach
                // the scanned totals.
                gNBytes += file.Size;
                gNFiles += 1;
                DateTime now = DateTime.Now;
                if ((now - gLastUpdateSend).TotalMilliseconds > 50)
                {
                    // no more than once every 0.050 sec
                    sendFilesUpdate();
                    gLastUpdateSend = now;
                }
            }
            // do it again for all subfolders
            foreach (string ee in strFolder.SubFolders)
            {
                // Files are handled before subfolders, so the walk is depth-first.
                recursiveCopy(syncId, PathUtils.Combine(srcPath, ee), PathUtils.Combine(dstPath, ee), lFilesToExclude, lFoldersToExclude);
            }
        }

        private void copyIfNewer(int syncId, string src, FileSystemApi.FsFileInfo srcInfo, string dst)
        {
            try
            {
                FileSystemApi.FsFileInfo dstInfo = gFs.GetFileAttibutes( -99, dst);
                // Only a strictly newer source overwrites; an equal or older timestamp leaves the
                // target as it is.
                if (srcInfo.Modified > dstInfo.Modified)
                {
                    if ((srcInfo.Attribs & FileAttributes.Encrypted) != 0)
                    {
                        gFs.CopyEncrypted( syncId, src, dst, true );
                    }
                    else
                    {
                        gFs.CopyFile( syncId, src, dst, true );
                    }
                }
            }catch(Exception ex)
            {
                // Errors from reading the target or from the copy are reported and do not stop the
                // walk.
                sendError(src, ex.Message);
            }
        }

        #endregion

        #region UI Communication

        /// <summary>
        /// Sends the folder path with its position; current counts the folders already finished.
        /// </summary>
        private void sendTotalProgress(string folder, int current, int num)
        {
            ClientDiskTransferTotalProgress p = new ClientDiskTransferTotalProgress();
            p.Folder = folder;
            p.CurrentFolder = current;
            p.TotalFolders = num;
            gGui.SendMessage(p);
        }

        /// <summary>
        /// Carries a status text with a progress state: -2 for the end of the run, -1 for
        /// preparing, 0 for copying.
        /// </summary>
        private void sendFolderProgress(string message, int progressState)
        {
            ClientDiskTransferFolderProgress p = new ClientDiskTransferFolderProgress();
            p.Message = message;
            p.ProgressState = progressState;
            gGui.SendMessage(p);
        }

        /// <summary>
        /// Scan-phase counts, sent with a different message type than the copy progress that uses
        /// the same fields.
        /// </summary>
        private void sendFilesTotals()
        {
            ClientDiskTransferFilesTotals p = new ClientDiskTransferFilesTotals();
            p.NumFiles = gNFiles;
            p.TotalBytes = gNBytes;
            gGui.SendMessage(p);
        }

        private void sendFilesUpdate()
        {
            ClientDiskTransferFilesProgress p = new ClientDiskTransferFilesProgress();
            p.NumFiles = gNFiles;
            p.TotalBytes = gNBytes;
            gGui.SendMessage(p);
        }

        /// <summary>
        /// Errors are sent one path at a time and never stop the transfer.
        /// </summary>
        private void sendError(string path, string message)
        {
            ClientDiskTransferError p = new ClientDiskTransferError();
            p.Path = path;
            p.Message = message;
            gGui.SendMessage(p);
        }
        
        #endregion UI Communication

        /// <summary>
        /// Joins the setting values with ';'; "*.tmp" and "*.bak" give "*.tmp;*.bak", and an empty
        /// list gives "".
        /// </summary>
        private string patternMerge(List<KeyValue> patterns)
        {
            StringBuilder builder = new StringBuilder();
            for(int i = 0; i < patterns.Count; i++)
            {                
                builder.Append(patterns[i].Value);
                
                if(i < patterns.Count - 1)
                    builder.Append(";");
            }
            return builder.ToString();
        }       
    }
}
