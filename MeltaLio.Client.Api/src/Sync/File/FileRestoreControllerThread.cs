/*
 * Drives the restore side of one sync. On SyncGo it asks the server for a restore scan addressed
 * to this controller's queue, and the scan reply sets the file and byte totals in the shared sync
 * state. Each restore request (RestoreFileInit, RestoreFromS3ByClient, RestoreFromS3InChunks) gets
 * its own RestoreFileThread, which is registered with the connection and then handed the original
 * message for its SyncOpId. cleanupRestoreFolder makes sure a target folder exists, mapping it
 * under AltRootPath when one is set, and can remove entries missing from a given listing. Failures
 * are written to gSyncState through addErrorToSync instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MeltaLio.Client.Api.Sync.File
{
    using MeltaLio.Client.Api.Channel;
    using MeltaLio.Common.Messaging;
    using MeltaLio.Common.Messaging.Sync;
    using System.IO;
    using MeltaLio.Common.Machine.DataInterfaces;
    using MeltaLio.Common.Logging;
    using MeltaLio.Common.Functions;
    using ICSharpCode.SharpZipLib.Zip;
    using System.Linq;
    using Client.Api.Config;


    public class FileRestoreControllerThread : BackupControllerThread {

        private FileSystemApi fileSystem = null;

        public FileRestoreControllerThread(Connection exChanel, FileSystemApi fs, SyncStart info)
            :base(exChanel, info, "Service File Restore Thread") {
            
            fileSystem = fs;
        }


        /// <summary>
        /// Any message type without a case here is dropped without a reply.
        /// </summary>
        protected override void processXDSMessages(MeltaLio.Common.Messaging.SMsgTransport m)
        {
            switch (m.MsgType)
            {
                case EnumMsgType.SyncGo:   syncGo();                           break;
                case EnumMsgType.RestoreScan:   processRestoreScan(m);              break;
                case EnumMsgType.RestoreFileInit:   processRestoreFileInit(m);          break;

                case EnumMsgType.RestoreFromS3ByClient:   processRestoreFileFromS3Storage(m);     break;
                case EnumMsgType.RestoreFromS3InChunks:   processRestoreFileFromS3InChunks(m);    break;
            }
        }

        protected override void final()
        {
            
        }

        private void syncGo()
        {
            // TargetId carries this controller's queue id, so the scan reply can be routed back
            // here and handled by processRestoreScan.
            RestoreScan scanRequest = new RestoreScan();
            scanRequest.TargetId = eventQ.QueueId;
            gConn.Send(scanRequest);

            Console.WriteLine(" >> send request for restore scan");
        }

        private void processRestoreScan(MeltaLio.Common.Messaging.SMsgTransport m)
        {
            RestoreScan scanReply = new RestoreScan();
            scanReply.Deserialize(m.Payload);
            // These totals are the baseline the sync state uses for restore progress. The reply
            // carries no file list.
            gSyncState.UpdateSync(scanReply.NumberOfFiles, scanReply.TotalBytes);

            if (SettingsConfig.ZalrovelDebugEnabled) { Log.Debug("Client.API", "Restore Scan - END", "Total files: {0}, Total Bytes: {1}", scanReply.NumberOfFiles, scanReply.TotalBytes); }
        }


        /// <summary>
        /// The three restore handlers below deserialize the payload only to read SyncOpId. The raw
        /// transport m is forwarded, so the file thread parses the message again itself.
        /// </summary>
        private void processRestoreFileInit(MeltaLio.Common.Messaging.SMsgTransport m) {
            RestoreFileInit msg = new RestoreFileInit();
            msg.Deserialize(m.Payload);
            startNewFileSyncThread(m, msg.SyncOpId);
        }

        private void processRestoreFileFromS3Storage(MeltaLio.Common.Messaging.SMsgTransport m) {
            RestoreFromS3ByClient msg = new RestoreFromS3ByClient();
            msg.Deserialize(m.Payload);
            startNewFileSyncThread(m, msg.SyncOpId);
        }

        private void processRestoreFileFromS3InChunks(MeltaLio.Common.Messaging.SMsgTransport m) {
            RestoreFromS3InChunks msg = new RestoreFromS3InChunks();
            msg.Deserialize(m.Payload);
            startNewFileSyncThread(m, msg.SyncOpId);
        }


        /// <summary>
        /// The target is origPath, or, when AltRootPath is set, origPath with its root removed and
        /// re-based. For example, if the root of "C:\Data\Docs" is "C:\", the relative part is
        /// "Data\Docs" and an AltRootPath of "D:\Restore" gives "D:\Restore\Data\Docs". Cleanup
        /// runs only when doClean is true and the folder already existed.
        /// </summary>
        private void cleanupRestoreFolder(int syncId, string origPath, List<SyncState.DataItem> files, List<SyncState.DataItem> subFolders, bool doClean) {
            string usePath;
            bool bNewFolder;

            if (gInfo.AltRootPath.Length > 0) {
                string relPath = origPath.Remove(0, PathUtils.GetPathRoot(origPath).Length);
                usePath = PathUtils.Combine(gInfo.AltRootPath, relPath);
            }
            else {
                usePath = origPath;
            }

            // bNewFolder is set before CreateFolder, so a failed create still skips cleanup. If
            // FolderExists itself throws, bNewFolder stays false, and cleanup is tried on the
            // folder.
            bNewFolder = false;
            try {

                if (!fileSystem.FolderExists(syncId, usePath)){
                    bNewFolder = true;
                    fileSystem.CreateFolder(syncId, usePath);
                }
            }
            catch (Exception ex) {
                addErrorToSync(usePath, String.Format("Could not create folder: {0}", ex.Message));
            }

            if (!bNewFolder && doClean) {
                FileSystemApi.FsFolder currentFolders = null;
                try{
                    string s = PathUtils.GetFileName(usePath);
                    // A last segment with a dot that is not an existing folder is taken to be a
                    // file name, so the scan runs on its parent folder.
                    if (s.Contains(".") && !fileSystem.FolderExists(syncId, usePath)) {
                        s = PathUtils.GetPath(usePath, Path.DirectorySeparatorChar);
                    }
                    else {
                        s = usePath;
                    }

                    // Empty filter lists and a null callback ask for a plain listing of that one
                    // folder.
                    currentFolders = fileSystem.ScanFolder(syncId, s, new List<string>(), new List<string>(), null);
                }
                catch (Exception ex) {
                    addErrorToSync(usePath, String.Format("Could not read folder: {0}", ex.Message));
                }

                // remove orphan files
                if (currentFolders != null) {
                    string curFile = "";
                    // A failed delete is reported for its path, and the loop goes on with the
                    // other orphan files.
                    foreach (FileSystemApi.FsFileInfo file in currentFolders.Files) {
                        try {
                            // Names are matched with ordinal, case-sensitive equality, so an entry
                            // whose name differs from the listing only by case counts as an orphan
                            // and is deleted.
                            if (files.Exists(delegate(SyncState.DataItem f) { return f.Name == file.Name; }) == false) {
                                // file does no longer exist
                                curFile = PathUtils.Combine(usePath, file.Name);
                                fileSystem.DeleteFile(syncId, curFile);
                            }
                        }
                        catch (Exception ex) {
                            addErrorToSync(curFile, String.Format("Could not delete file: {0}", ex.Message));
                        }
                    }

                    // remove non existent sub folders
                    string curFolder = "";
                    // As with files, a failed folder delete does not stop the other folder deletes.
                    foreach (string folder in currentFolders.SubFolders) {
                        try{
                            if (subFolders.Exists( delegate(SyncState.DataItem f) { return f.Name == folder; } ) == false) {
                                // folder does no longer exist
                                curFolder = PathUtils.Combine(usePath, folder);
                                fileSystem.DeleteFolder(syncId, curFolder);
                            }
                        }
                        catch (Exception ex) {
                            addErrorToSync(curFolder, String.Format("Could not delete folder: {0}", ex.Message));
                        }
                    }

                }
            }
        }

        /// <summary>
        /// The prefix test ignores case. For example, BasePath "C:\Data" and fullPath
        /// "c:\data\a.txt" give RelPath "\a.txt". Each call also sets Errors, so one failure marks
        /// the whole sync.
        /// </summary>
        private void addErrorToSync(string fullPath, string msg) {
            // A path that does not begin with BasePath, such as one under AltRootPath, is kept whole.
            string relPath = fullPath.StartsWith(gInfo.BasePath, StringComparison.OrdinalIgnoreCase) ? fullPath.Remove(0, gInfo.BasePath.Length) : fullPath;

            SyncState.Sync.FolderError error = new SyncState.Sync.FolderError();
            error.Message = msg;
            error.RelPath = relPath;
            gSyncState.FolderErrors.Add(error);
            gSyncState.Errors = true;
        }

        /// <summary>
        /// The thread's queue is added to ThreadsMessageQ before the thread starts and before the
        /// message is posted. That way the post for syncOpId has a registered queue to reach.
        /// </summary>
        private void startNewFileSyncThread(MeltaLio.Common.Messaging.SMsgTransport m, int syncOpId) {
            RestoreFileThread t = new RestoreFileThread(gConn, fileSystem, gInfo.SyncId, syncOpId, gSyncState);
            System.Threading.Thread ft = new System.Threading.Thread(new System.Threading.ThreadStart(t.Start));
            gConn.ThreadsMessageQ.Add(ft, t.EventQueue);
            ft.Start();
            gConn.ThreadsMessageQ.PostMessage(syncOpId, m);
        }

    }
}
