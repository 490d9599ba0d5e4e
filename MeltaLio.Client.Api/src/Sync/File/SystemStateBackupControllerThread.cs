/*
 * Runs a system-state backup for one sync. On SyncGo it exports the boot configuration with
 * bcdedit and claims the source path through SystemStateApi for shadow or external copies. It then
 * scans the folder tree under BasePath, sends it to the server folder by folder, and closes with
 * SyncFolderStructureDone. Later per-file messages either start a BackupFileThread for their
 * SyncOpId (send file, checksum header, S3 uploads and deletes) or are posted to the thread
 * already running for that id (checksum sets, chunk changes, upload re-initiation). S3 upload
 * requests first try to create the bucket while IsS3BucketCreated is false, and a failure there is
 * answered at once with a failed done message. final releases the path claim.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
#pragma warning disable S4502 // Make sure that disabling this feature is safe here.

namespace MeltaLio.Client.Api.Sync.File
{
    using MeltaLio.Client.Api.Channel;
    using MeltaLio.Common.Messaging;
    using MeltaLio.Common.Messaging.Sync;
    using System.IO;
    using System.Linq;
    using MeltaLio.Common.Machine.DataInterfaces;
    using MeltaLio.Common.Logging;
    using MeltaLio.Common.Functions;
    using ICSharpCode.SharpZipLib.Zip;

    public class SystemStateBackupControllerThread : BackupControllerThread {
        /// <summary>
        /// Counts files added to scan trees over the controller's lifetime. It is never reset
        /// between scans and only drives a progress log line every 1000 files.
        /// </summary>
        private int _FileCount = 0;

        private SystemStateApi systemState = null;
        private FileSystemApi fileSystem = null;

        public SystemStateBackupControllerThread(Connection exChanel, FileSystemApi fs, SystemStateApi ss, SyncStart info) : 
            base(exChanel, info, "Service System State Backup") {
                Log.Info("ClientAPI", "SystemStateBackupController", "Start Thread");

                systemState = ss;
                fileSystem = fs;
        }


        /// <summary>
        /// Messages that continue an operation already under way are posted to that operation's
        /// thread instead of starting a new one.
        /// </summary>
        protected override void processXDSMessages(MeltaLio.Common.Messaging.SMsgTransport m)
        {
            switch (m.MsgType) {
                case EnumMsgType.SyncGo: syncGo(); break;
                case EnumMsgType.SyncSendFile: processSendFile(m); break;

                case EnumMsgType.SyncChecksumHeader: processChecksumHeader(m); break;
                case EnumMsgType.SyncChecksumsSet: processChecksums(m); break;

                case EnumMsgType.SyncS3UploadFileByClient: processS3UploadFile(m); break;
                case EnumMsgType.SyncS3UploadFilePackageByClient: processS3UploadFilePackage(m); break;

                case EnumMsgType.SyncS3UploadFileInChunks:   processS3UploadFileInChunks(m);                 break;
                case EnumMsgType.SyncS3UploadFilePackageInChunks:   processS3UploadFilePackageInChunks(m);          break;
                case EnumMsgType.SyncS3UploadChunksModified:   processS3UploadChunksModified(m);               break;
                case EnumMsgType.SyncS3DeleteFileByClient:   processS3DeleteFileByClient(m);                 break;
            }
        }


        protected override void final()
        {
            // Releases the claim made in syncGo, using the same SyncId and callback.
            if (systemState != null) {
                systemState.NotifyPathRelease(gInfo.SyncId, pathUsageErrorCallback);
            }
        }

        private void processSendFile(MeltaLio.Common.Messaging.SMsgTransport m) {
            SyncSendFile msg = new SyncSendFile();
            msg.Deserialize(m.Payload);
            startNewFileSyncThread(m, msg.SyncOpId);
        }

        /// <summary>
        /// The bucket call is made only while IsS3BucketCreated is false. A null or empty errMsg
        /// counts as success. On failure no file thread is started, and SyncS3UploadDone with
        /// Success false and the error text goes back, addressed to the SyncOpId.
        /// </summary>
        private void processS3UploadFile(MeltaLio.Common.Messaging.SMsgTransport m)
        {
            SyncS3UploadFileByClient msg = new SyncS3UploadFileByClient();
            msg.Deserialize(m.Payload);

            string errMsg = string.Empty;

            if (IsS3BucketCreated == false)
            {
                errMsg = CreateS3BucketIfNotExists(msg.BucketName,
                                                   msg.S3StorageURL,
                                                   msg.S3StorageKey,
                                                   msg.S3StorageSecret,
                                                   msg.S3RegionEndPoint,
                                                   msg.S3UseHttp,
                                                   msg.S3ForcePathStyle);
            }

            if (string.IsNullOrEmpty(errMsg) == true)
            {
                startNewFileSyncThread(m, msg.SyncOpId);
            }
            else
            {
                SyncS3UploadDone doneMsg = new SyncS3UploadDone();
                doneMsg.TargetId = msg.SyncOpId;
                doneMsg.Success = false;
                doneMsg.ErrorMsg = errMsg;
                gConn.Send(doneMsg);
            }
        }

        /// <summary>
        /// Follows the same pattern as processS3UploadFile, but a bucket failure is answered with
        /// SyncS3UploadPackageDone.
        /// </summary>
        private void processS3UploadFilePackage(MeltaLio.Common.Messaging.SMsgTransport m)
        {
            SyncS3UploadFilePackageByClient msg = new SyncS3UploadFilePackageByClient();
            msg.Deserialize(m.Payload);

            string errMsg = string.Empty;

            if (IsS3BucketCreated == false)
            {
                errMsg = CreateS3BucketIfNotExists(msg.BucketName,
                                                   msg.S3StorageURL,
                                                   msg.S3StorageKey,
                                                   msg.S3StorageSecret,
                                                   msg.S3RegionEndPoint,
                                                   msg.S3UseHttp,
                                                   msg.S3ForcePathStyle);
            }

            if (string.IsNullOrEmpty(errMsg) == true)
            {
                startNewFileSyncThread(m, msg.SyncOpId);
            }
            else
            {
                SyncS3UploadPackageDone doneMsg = new SyncS3UploadPackageDone();
                doneMsg.TargetId = msg.SyncOpId;
                doneMsg.Success = false;
                doneMsg.ErrorMsg = errMsg;
                gConn.Send(doneMsg);
            }
        }

        private void processS3UploadFileInChunks(MeltaLio.Common.Messaging.SMsgTransport m)
        {
            SyncS3UploadFileInChunks msg = new SyncS3UploadFileInChunks();
            msg.Deserialize(m.Payload);

            string errMsg = string.Empty;

            if (IsS3BucketCreated == false)
            {
                errMsg = CreateS3BucketIfNotExists(msg.BucketName,
                                                   msg.S3StorageURL,
                                                   msg.S3StorageKey,
                                                   msg.S3StorageSecret,
                                                   msg.S3RegionEndPoint,
                                                   msg.S3UseHttp,
                                                   msg.S3ForcePathStyle);
            }

            if (string.IsNullOrEmpty(errMsg) == true)
            {
                // When the upload is re-initiated with a new size, the message goes to the thread
                // already registered for this SyncOpId rather than starting a second thread.
                if (msg.ReInitiateUploadWithNewFileSize == false)
                {
                    startFileThreadByConfigSetting(m, msg.ProfileName, msg.SyncOpId);
                }
                else
                {
                    gConn.ThreadsMessageQ.PostMessage(msg.SyncOpId, m);
                }
            }
            else
            {
                SyncS3UploadFileInChunksDone doneMsg = new SyncS3UploadFileInChunksDone();
                // FileSizeOnDisk is sent as 0 because no file was read before the failure.
                doneMsg.FileSizeOnDisk = 0;
                doneMsg.TargetId = msg.SyncOpId;
                doneMsg.Success = false;
                doneMsg.ErrorMsg = errMsg;
                gConn.Send(doneMsg);
            }
        }

        private void processS3UploadFilePackageInChunks(MeltaLio.Common.Messaging.SMsgTransport m)
        {
            SyncS3UploadFilePackageInChunks msg = new SyncS3UploadFilePackageInChunks();
            msg.Deserialize(m.Payload);

            string errMsg = string.Empty;

            if (IsS3BucketCreated == false)
            {
                errMsg = CreateS3BucketIfNotExists(msg.BucketName,
                                                   msg.S3StorageURL,
                                                   msg.S3StorageKey,
                                                   msg.S3StorageSecret,
                                                   msg.S3RegionEndPoint,
                                                   msg.S3UseHttp,
                                                   msg.S3ForcePathStyle);
            }

            if (string.IsNullOrEmpty(errMsg) == true)
            {
                startFileThreadByConfigSetting(m, msg.ProfileName, msg.SyncOpId);
            }
            else
            {
                SyncS3UploadPackageInChunksDone doneMsg = new SyncS3UploadPackageInChunksDone();
                doneMsg.TargetId = msg.SyncOpId;
                doneMsg.Success = false;
                doneMsg.ErrorMsg = errMsg;
                gConn.Send(doneMsg);
            }
        }

        /// <summary>
        /// Chunk changes belong to an upload already in progress, so they are only posted to that
        /// SyncOpId's thread.
        /// </summary>
        private void processS3UploadChunksModified(MeltaLio.Common.Messaging.SMsgTransport m) {
            SyncS3UploadChunksModified msg = new SyncS3UploadChunksModified();
            msg.Deserialize(m.Payload);
            gConn.ThreadsMessageQ.PostMessage(msg.SyncOpId, m);
        }

        /// <summary>
        /// Deletes need no bucket check here. They go straight to a new file thread.
        /// </summary>
        private void processS3DeleteFileByClient(MeltaLio.Common.Messaging.SMsgTransport m) {
            SyncS3DeleteFileByClient msg = new SyncS3DeleteFileByClient();
            msg.Deserialize(m.Payload);
            startFileThreadByConfigSetting(m, msg.ProfileName, msg.SyncOpId);
        }

        private void startFileThreadByConfigSetting(MeltaLio.Common.Messaging.SMsgTransport m, string profileName, int syncOpId) {
            startNewFileSyncThread(m, syncOpId);
        }

        /// <summary>
        /// The checksum header starts the file thread. The checksum sets that follow are only
        /// posted to it, so for a given SyncOpId the header must be handled first.
        /// </summary>
        private void processChecksumHeader(MeltaLio.Common.Messaging.SMsgTransport m)
        {
            SyncChecksumHeader msg = new SyncChecksumHeader();
            msg.Deserialize(m.Payload);
            startNewFileSyncThread(m, msg.SyncOpId);
        }

        private void processChecksums(MeltaLio.Common.Messaging.SMsgTransport m)
        {            
            SyncChecksumsSet msg = new SyncChecksumsSet();
            msg.Deserialize(m.Payload);
            gConn.ThreadsMessageQ.PostMessage(msg.SyncOpId, m);
        }


        /// <summary>
        /// The steps run in this order: BCD export, path claim, folder scan, then the done message.
        /// The server gets SyncFolderStructureDone only after every SyncFolderStructure message
        /// from scanFolder has been sent.
        /// </summary>
        private void syncGo()
        {
            //output details of backed-up bcd
            Process bcdEditProcess = new Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    FileName = "bcdedit",
                    Arguments = " /export \"" + BCD.GetBCDSavePath() + "\" "
                }
            };

            // Where bcdedit cannot run (not installed) the failure is logged and the backup goes on.
            try
            {
            bcdEditProcess.Start();
            // WaitForExit waits at most 100 ms. ReadToEnd then reads standard output until the
            // process closes it.
            bcdEditProcess.WaitForExit(100);
            string bcdOutput = bcdEditProcess.StandardOutput.ReadToEnd();
            if (bcdOutput != "") Log.Debug("SystemStateBackupController", "Backing up BCD", bcdOutput);  
            }
            catch (Exception ex)
            {
                Log.Error("SystemStateBackupController", "Backing up BCD", "bcdedit failed: {0}", ex.Message);
            }
            // Dispose runs after the try block, whether or not Start or the read threw.
            bcdEditProcess.Dispose();

            // With shadow copy the claim covers BasePath; with an external copy it covers AltRootPath.
            // With any other read type no path is claimed before the scan.
            if (gInfo.ReadType == EnumDiskReadType.ShaddowCopy) {
                // Both status updates bracket NotifyPathUsage, so progress reads CreateSnapshot
                // while the claim is being made.
                gSyncState.UpdateSync("Creating shadow copy...", SyncState.Sync.SyncStatus.CreateSnapshot);
                  
                Log.Debug("SystemStateBackupController", "SyncGo", "NotifyPathUsage (" + gInfo.SyncId + ")");
                systemState.NotifyPathUsage(gInfo.SyncId, gInfo.BasePath, gInfo.FileFilters, pathUsageErrorCallback);

                gSyncState.UpdateSync("Shadow copy creation done.", SyncState.Sync.SyncStatus.SnapshotDone);
            }
            else if (gInfo.ReadType == EnumDiskReadType.ExternalCopy) {
                systemState.NotifyPathUsage(gInfo.SyncId, gInfo.AltRootPath, gInfo.FileFilters, pathUsageErrorCallback);
            }

            // start the scan
            Log.Info("SystemStateBackupController", "SyncGo", "Scanning folders... (" + gInfo.SyncId + ")");
            gSyncState.UpdateSync("Scanning folders...", SyncState.Sync.SyncStatus.Scanning);

            // An empty relFolder scans BasePath itself. Its replies are addressed to this
            // controller's queue.
            scanFolder(gInfo.SyncId, eventQ.QueueId, "");

            // Success is false when the scan returned early because of an abort or a lost logon.
            SyncFolderStructureDone m = new SyncFolderStructureDone();
            m.Message = "";
            m.Success = !gSyncState.Abort && gConn.Authenticated;
            m.TargetId = eventQ.QueueId;
            gConn.Send(m);
            Log.Debug("SystemStateBackupController", "SyncGo", "sent scan done  (" + gInfo.SyncId + ")");

            gSyncState.UpdateSync("Scanning done.", SyncState.Sync.SyncStatus.ScanDone);
        }

        /// <summary>
        /// Reports a path-usage warning twice: to the server as a sync log message and to the local
        /// log.
        /// </summary>
        private void pathUsageErrorCallback(string msg) {
            sendLogMessage(Common.Logging.EnumLogType.Warning, msg);
            Log.Warning("System State Thread", "VSS", msg);
        }


        /// <summary>
        /// Same register, start, post order as in the restore controller, but the backup thread
        /// runs at BelowNormal priority.
        /// </summary>
        private void startNewFileSyncThread(MeltaLio.Common.Messaging.SMsgTransport m, int syncOpId) {
            BackupFileThread t = new BackupFileThread(gConn, fileSystem, gInfo.SyncId, syncOpId, gSyncState, false);
            System.Threading.Thread ft = new System.Threading.Thread(new System.Threading.ThreadStart(t.Start));
            ft.Priority = System.Threading.ThreadPriority.BelowNormal;
            gConn.ThreadsMessageQ.Add(ft, t.EventQueue);
            ft.Start();
            gConn.ThreadsMessageQ.PostMessage(syncOpId, m);
        }




        /// <summary>
        /// Walks or creates one tree node per segment of folderInfo.Path, then merges that folder's
        /// files and subfolder names into the last node. Names are lowercased, so "Windows" and
        /// "windows" end up in one node. For example, with root.Name "" and Path
        /// "Windows\System32", the nodes created are "windows" with Path "\windows" and "system32"
        /// with Path "\windows\system32".
        /// </summary>
        private void InjectToTree(FileSystemApi.FsFolder folderInfo, ref FileSystemApi.FsFolder root) {
            string path = folderInfo.Path;

            string[] patharray = path.Split(Path.DirectorySeparatorChar);

            //navigate to correct folder
            FileSystemApi.FsFolder curr = root;
            string fullPath = root.Name;
            for (int i = 0; i < patharray.Length; i++)
            {
                string name = (patharray[i]).ToLower();
                fullPath = fullPath + Path.DirectorySeparatorChar + name;
                //find the corresponding folder in the tree
                //create non-existent folders
                if (!curr.SubFolders.Contains(name))
                {
                    curr.SubFolders.Add(name);
                    curr.Children.Add(name, new FileSystemApi.FsFolder() {
                        Name = name,
                        Path = fullPath,
                        Root = root.Name
                    });
                }
                //navigate down a step
                curr = curr.Children[name];
            }

            //file
            foreach (FileSystemApi.FsFileInfo f in folderInfo.Files)
            {
                // A file already in the node's list, by the list's Contains, is not added or
                // counted again, so overlapping scan results do not double the count.
                if (!curr.Files.Contains(f)) {
                    curr.Files.Add(f);
                    _FileCount++;
                    // The first argument is true only at every 1000th file, for example at 1000 or
                    // 2000.
                    Log.Info((_FileCount % 1000 == 0), "SystemState", "AddToTree", "Files added total of: {0}", _FileCount);
                }
            }
            //subfolder
            foreach (string dir in folderInfo.SubFolders)
            {
                string name = (dir).ToLower();
                // Subfolder names become child nodes even when the scan gave no contents for them,
                // so they are sent later as empty folders.
                if (!curr.SubFolders.Contains(name))
                {
                    curr.SubFolders.Add(name);
                    curr.Children.Add(name, new FileSystemApi.FsFolder() {
                        Name = name,
                        Path = fullPath + Path.DirectorySeparatorChar + name,
                        Root = root.Name
                    });
                }
            }
        }


        /// <summary>
        /// Sends the tree depth-first, each folder before its children, as one SyncFolderStructure
        /// message per node, all to threadId. The temporary root goes first with RelFolderPath "".
        /// gSyncState is updated for each folder just before its message is sent.
        /// </summary>
        private void send(FileSystemApi.FsFolder folderInfo, int threadId) {
            SyncFolderStructure fsMsg = new SyncFolderStructure();
            fsMsg.TargetId = threadId;

            fsMsg.RelFolderPath = folderInfo.Path;
            fsMsg.MsgVersion = 1;
            fsMsg.ErrorMessage = "";
            fsMsg.Files = new BasicFile[0];
            fsMsg.Folders = folderInfo.SubFolders.ToArray();
            fsMsg.Files = new BasicFile[folderInfo.Files.Count];
            for (int i = 0; i < folderInfo.Files.Count; i++) {
                fsMsg.Files[i] = new BasicFile();
                fsMsg.Files[i].Name = folderInfo.Files[i].Name;
                fsMsg.Files[i].ModifiedDate = folderInfo.Files[i].Modified;
                fsMsg.Files[i].Size = folderInfo.Files[i].Size;
                // EncryptedOnDisk is true only when the file's attributes include the Encrypted
                // flag.
                fsMsg.Files[i].EncryptedOnDisk = (((folderInfo.Files[i].Attribs & FileAttributes.Encrypted) != 0) ? true : false);
            }

            gSyncState.UpdateSync(folderInfo);

            gConn.Send(fsMsg);

            foreach (FileSystemApi.FsFolder f in folderInfo.Children.Values) {
                send(f, threadId);
            }
        }



        /// <summary>
        /// An abort or lost logon returns before any scan or message. syncGo then sends
        /// SyncFolderStructureDone with Success false.
        /// </summary>
        private void scanFolder(long syncId, int threadId, string relFolder) {
            if (gSyncState.Abort)
                return;
                
            if (!gConn.Authenticated)
                return;


            char seperator = PathUtils.GetPathSeperatorFromRootPath(gInfo.BasePath);
            // With relFolder empty, fullpath is BasePath followed by one separator, taken from
            // BasePath's own form.
            string fullpath = gInfo.BasePath + seperator + relFolder;

            // Only folders whose Root equals BasePath, ignoring case through ToLower, are kept.
            // Folders reported under any other root are dropped from the tree.
            List<FileSystemApi.FsFolder> folders = systemState.ScanFolder(syncId, fullpath, gInfo.FileFilters, gInfo.PathFilters, pathUsageErrorCallback).ToList().Where(x => x.Root.ToLower() == gInfo.BasePath.ToLower()).ToList();

            //create temporary object just to simplify tree creation
            FileSystemApi.FsFolder root = new FileSystemApi.FsFolder();
            // Because the root's Name is empty, every node path built in InjectToTree starts with
            // a separator.
            root.Name = "";
            root.Root = gInfo.BasePath;
            root.Path = "";

            //append all folders to root obj
            foreach (FileSystemApi.FsFolder f in folders) {
                InjectToTree(f, ref root);
            }

            //send everything back
            send(root, threadId);
        }

    }
}
