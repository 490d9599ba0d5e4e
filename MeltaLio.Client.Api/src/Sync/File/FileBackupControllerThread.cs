using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine.DataInterfaces;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Sync;
using MeltaLio.Client.Api.Channel;
using MeltaLio.Client.Api.Config;

namespace MeltaLio.Client.Api.Sync.File
{
    /// <summary>
    /// A controller to orchestrate the file backup operations.
    /// </summary>
    public class FileBackupControllerThread : BackupControllerThread
    {

        private FileSystemApi fileSystem;
        bool failSingleFileForTesting = false;
        private const string AlwaysWarningProfile = "AlwaysWarningProfile";
        private const string AlwaysFailureProfile = "AlwaysFailureProfile";

        /// <summary>
        /// Constructor requires the Filesystem Interface.
        /// </summary>
        /// <param name="exChanel">The connection we talk to Master on.</param>
        /// <param name="fs">A file system interface.</param>
        /// <param name="info">Parameters we need for a sync operation.</param>
        public FileBackupControllerThread(Connection exChanel, FileSystemApi fs, SyncStart info) :
            base(exChanel, info, "Service File Backup")
        {
            fileSystem = fs;

            // The base path is resolved once here and written back into gInfo. Every later scan
            // prefixes folders with this resolved form.
            FileSystemApi.FSPath path = fileSystem.ResolvePath(info.BasePath);

            // The basepath corrected for EXTEND path is sent ack to Master.
            gInfo.BasePath = path.Path;
        }

        /// <summary>
        /// Dispatch the messages received from Master.
        /// </summary>
        protected override void processXDSMessages(SMsgTransport m)
        {
            switch (m.MsgType)
            {
                // Aquire folder structure from local file system.
                case EnumMsgType.SyncGo:
                    syncGo();
                    break;

                // Aquire file to put on Master.
                case EnumMsgType.SyncSendFile:
                    processSendFile(m); 
                    break;

                // Set checksum header so we know how many sets around the way
                case EnumMsgType.SyncChecksumHeader:
                    processChecksumHeader(m);
                    break;

                // Set the checksums - Copy File Chunks over the network
                case EnumMsgType.SyncChecksumsSet:
                    processChecksums(m);
                    break;
                //For S3 Backup (Restic/Rsync)
                case EnumMsgType.SyncS3UploadFileByClient:
                    processS3UploadFile(m);
                    break;
                case EnumMsgType.SyncS3UploadFilePackageByClient:
                    processS3UploadFilePackage(m);
                    break;
                case EnumMsgType.SyncS3UploadFileInChunks:
                    processS3UploadFileInChunks(m);
                    break;
                case EnumMsgType.SyncS3UploadFilePackageInChunks:
                    processS3UploadFilePackageInChunks(m);
                    break;
                case EnumMsgType.SyncS3UploadChunksModified:
                    processS3UploadChunksModified(m);
                    break;
                case EnumMsgType.SyncS3DeleteFileByClient:
                    processS3DeleteFileByClient(m);
                    break;
            }
        }

        /// <summary>
        /// Called at the end of the thread, removes from the resource interface.
        /// </summary>
        protected override void final()
        {
            // Releases the path usage registered in syncGo. This is guarded because the file
            // system handle may never have been set.
            if (fileSystem != null)
                fileSystem.NotifyPathRelease(gInfo.SyncId, new FileSystemApi.NotifyPathUsageError(pathUsageErrorCallback));
        }

        /// <summary>
        /// Process request to Send a file message.
        /// </summary>
        /// <param name="m">the transport message</param>
        private void processSendFile(SMsgTransport m)
        {
            SyncSendFile mx = new SyncSendFile();
            mx.Deserialize(m.Payload);

            // Start up a new Backup file sender thread.
            startNewFileSyncThread(m, mx.SyncOpId);
        }

        /// <summary>
        /// Process request to Send a file to S3 message.
        /// </summary>
        /// <param name="m">the transport message</param>
        private void processS3UploadFile(SMsgTransport m)
        {
            SyncS3UploadFileByClient mx = new SyncS3UploadFileByClient();
            mx.Deserialize(m.Payload);

            string errorMsg = string.Empty;
            //if bucket is not created yet then create it 
            if (!IsS3BucketCreated)
            {
                // Bucket creation is tried only while IsS3BucketCreated is false. Any non-empty
                // error stops this request and is reported back as a failed upload.
                errorMsg = CreateS3BucketIfNotExists(mx.BucketName, mx.S3StorageURL, mx.S3StorageKey, mx.S3StorageSecret, mx.S3RegionEndPoint, mx.S3UseHttp, mx.S3ForcePathStyle);
            }

            if (string.IsNullOrEmpty(errorMsg))
            {
                startFileThreadByConfigSetting(m, mx.ProfileName, mx.SyncOpId);
            }
            else
            {
                //bucket is not created and not exists so far meaning its fatal atempt by atempt will not help 
                //send bucket not found error to master
                SyncS3UploadDone mDone = new SyncS3UploadDone();
                mDone.TargetId = mx.SyncOpId;
                mDone.Success = false;
                mDone.ErrorMsg = errorMsg;

                gConn.Send(mDone);
            }
        }

        /// <summary>
        /// Process request to Send a file package to S3 message.
        /// </summary>
        /// <param name="m">the transport message</param>
        private void processS3UploadFilePackage(SMsgTransport m)
        {
            SyncS3UploadFilePackageByClient mx = new SyncS3UploadFilePackageByClient();
            mx.Deserialize(m.Payload);

            string errorMsg = string.Empty;
            //if bucket is not created yet then create it 
            if (!IsS3BucketCreated)
            {
                errorMsg = CreateS3BucketIfNotExists(mx.BucketName, mx.S3StorageURL, mx.S3StorageKey, mx.S3StorageSecret, mx.S3RegionEndPoint, mx.S3UseHttp, mx.S3ForcePathStyle);
            }

            if (string.IsNullOrEmpty(errorMsg))
            {
                startFileThreadByConfigSetting(m, mx.ProfileName, mx.SyncOpId);
            }
            else
            {
                //bucket is not created and not exists so far meaning its fatal atempt by atempt will not help 
                //send bucket not found error to master
                SyncS3UploadPackageDone mDone = new SyncS3UploadPackageDone();
                mDone.TargetId = mx.SyncOpId;
                mDone.Success = false;
                mDone.ErrorMsg = errorMsg;

                gConn.Send(mDone);
            }
        }

        /// <summary>
        /// Process request to Send a file to S3 message.
        /// </summary>
        /// <param name="m">the transport message</param>
        private void processS3UploadFileInChunks(SMsgTransport m)
        {
            SyncS3UploadFileInChunks mx = new SyncS3UploadFileInChunks();
            mx.Deserialize(m.Payload);

            string errorMsg = string.Empty;
            //if bucket is not created yet then create it 
            if (!IsS3BucketCreated)
            {
                errorMsg = CreateS3BucketIfNotExists(mx.BucketName, mx.S3StorageURL, mx.S3StorageKey, mx.S3StorageSecret, mx.S3RegionEndPoint, mx.S3UseHttp, mx.S3ForcePathStyle);
            }

            if (string.IsNullOrEmpty(errorMsg))
            {
                // A re-initiate request goes to the worker thread that already exists for this
                // SyncOpId, not to a new thread. That worker must still be registered, or the
                // message has no receiver.
                if (!mx.ReInitiateUploadWithNewFileSize)
                {
                    startFileThreadByConfigSetting(m, mx.ProfileName, mx.SyncOpId);
                }
                else
                {
                    // The message is routed by SyncOpId to the running worker's event queue.
                    gConn.ThreadsMessageQ.PostMessage(mx.SyncOpId, m);
                }
            }
            else
            {
                //bucket is not created and not exists so far meaning its fatal atempt by atempt will not help 
                //send bucket not found error to master
                SyncS3UploadFileInChunksDone mFileInChunksDone = new SyncS3UploadFileInChunksDone();
                // On failure nothing was read, so the reported size on disk is zero.
                mFileInChunksDone.FileSizeOnDisk = 0;
                mFileInChunksDone.TargetId = mx.SyncOpId;
                mFileInChunksDone.Success = false;
                mFileInChunksDone.ErrorMsg = errorMsg;
                gConn.Send(mFileInChunksDone);
            }
        }

        /// <summary>
        /// Process request to Send a file package to S3 message.
        /// </summary>
        /// <param name="m">the transport message</param>
        private void processS3UploadFilePackageInChunks(SMsgTransport m)
        {
            SyncS3UploadFilePackageInChunks mx = new SyncS3UploadFilePackageInChunks();
            mx.Deserialize(m.Payload);

            string errorMsg = string.Empty;
            //if bucket is not created yet then create it 
            if (!IsS3BucketCreated)
            {
                errorMsg = CreateS3BucketIfNotExists(mx.BucketName, mx.S3StorageURL, mx.S3StorageKey, mx.S3StorageSecret, mx.S3RegionEndPoint, mx.S3UseHttp, mx.S3ForcePathStyle);
            }

            if (string.IsNullOrEmpty(errorMsg))
            {
                startFileThreadByConfigSetting(m, mx.ProfileName, mx.SyncOpId);
            }
            else
            {
                //bucket is not created and not exists so far meaning its fatal atempt by atempt will not help 
                //send bucket not found error to master
                SyncS3UploadPackageInChunksDone mPackageInChunksDone = new SyncS3UploadPackageInChunksDone();
                mPackageInChunksDone.TargetId = mx.SyncOpId;
                mPackageInChunksDone.Success = false;
                mPackageInChunksDone.ErrorMsg = errorMsg;
                gConn.Send(mPackageInChunksDone);
            }
        }

        /// <summary>
        /// To start file thread depending on the config setting
        /// This setting is only for Unit test
        /// </summary>
        /// <param name="m"> SMsgTransport message</param>
        /// <param name="profileName">Profile Name</param>
        /// <param name="syncOpId"> Sync ID</param>
        private void startFileThreadByConfigSetting(SMsgTransport m, string profileName, int syncOpId)
        {
            bool alwaysFailProfile = string.Equals(profileName, FileBackupControllerThread.AlwaysFailureProfile, StringComparison.OrdinalIgnoreCase);
            bool alwaysWarningProfile = string.Equals(profileName, FileBackupControllerThread.AlwaysWarningProfile, StringComparison.OrdinalIgnoreCase);
            // The test profiles only take effect when the testing agent is enabled. Otherwise
            // those profile names go through the normal path.
            if (SettingsConfig.TestingAgentEnabled && (alwaysFailProfile || alwaysWarningProfile))
            {
                if (alwaysWarningProfile)
                {
                    // The warning profile forces only the first file to fail on this controller
                    // and lets every later one succeed. The flag is never reset for the life of
                    // this controller.
                    if (!failSingleFileForTesting)
                    {
                        startNewFileSyncThread(m, syncOpId, true);
                        failSingleFileForTesting = true;
                    }
                    else
                    {
                        startNewFileSyncThread(m, syncOpId, false);
                    }
                }
                else if (alwaysFailProfile)
                {
                    startNewFileSyncThread(m, syncOpId, true);
                }
            }
            else
            {
                // Start up a new Backup file sender thread.
                startNewFileSyncThread(m, syncOpId);
            }
        }

        /// <summary>
        /// Process request to content S3upload
        /// </summary>
        /// <param name="m">the transport message</param>
        private void processS3UploadChunksModified(SMsgTransport m)
        {
            SyncS3UploadChunksModified mx = new SyncS3UploadChunksModified();
            mx.Deserialize(m.Payload);

            // Modified-chunk notices belong to an upload already running, so they are posted to
            // that worker and no thread is started.
            gConn.ThreadsMessageQ.PostMessage(mx.SyncOpId, m);
        }

        /// <summary>
        /// To deleted by file by client Profile name.
        /// </summary>
        /// <param name="m">the SMsgTransport message</param>
        private void processS3DeleteFileByClient(SMsgTransport m)
        {
            SyncS3DeleteFileByClient mx = new SyncS3DeleteFileByClient();
            mx.Deserialize(m.Payload);
            Log.Info(SettingsConfig.ZalrovelDebugEnabled, "BackupFileControllerThread", "DeleteFileS3", "Delete file:{0} for Profile:{1}", mx.FullPath, mx.ProfileName);
            startFileThreadByConfigSetting(m, mx.ProfileName, mx.SyncOpId);
        }

        /// <summary>
        /// Process request to set the checksum header.
        /// </summary>
        /// <param name="m">the transport message</param>
        private void processChecksumHeader(SMsgTransport m)
        {
            SyncChecksumHeader mx = new SyncChecksumHeader();
            mx.Deserialize(m.Payload);

            // Start up a new Backup file sender thread.
            startNewFileSyncThread(m, mx.SyncOpId);
        }

        /// <summary>
        /// Process setting checksums to the thread FileSync.
        /// </summary>
        /// <param name="m">the transport message</param>
        private void processChecksums(SMsgTransport m)
        {
            SyncChecksumsSet mx = new SyncChecksumsSet();
            mx.Deserialize(m.Payload);

            // Checksum sets follow a checksum header, which already started the worker for this
            // SyncOpId.
            gConn.ThreadsMessageQ.PostMessage(mx.SyncOpId, m);
        }

        /// <summary>
        /// Do a file system scan
        /// </summary>
        private void syncGo()
        {
            Stopwatch stopWatch = new Stopwatch();

            // Shadow reads register the path with snapshot creation before scanning, so the scan
            // reads from the shadow copy.
            if (gInfo.ReadType == EnumDiskReadType.ShaddowCopy)
            {
                gSyncState.UpdateSync("Creating shadow copy...", SyncState.Sync.SyncStatus.CreateSnapshot);
                if (SettingsConfig.ZalrovelDebugEnabled)
                {
                    stopWatch.Start();
                    Log.Debug("Client.API", "Snapshot - START", "Profile ID: {0}, Sync ID: {1}, Base Path: {2}", gInfo.ProfileId, gInfo.SyncId, gInfo.BasePath);
                }
                fileSystem.NotifyPathUsage(gInfo.SyncId, gInfo.BasePath, true, new FileSystemApi.NotifyPathUsageError(pathUsageErrorCallback));
                if (SettingsConfig.ZalrovelDebugEnabled)
                {
                    stopWatch.Stop();
                    // The elapsed milliseconds are divided by 1000.0 so the log shows fractional
                    // seconds, for example 2500 ms logs as 2.5.
                    Log.Debug("Client.API", "Snapshot - END", "Profile ID: {0}, Sync ID: {1}. Snapshot time: {2} Seconds", gInfo.ProfileId, gInfo.SyncId, stopWatch?.ElapsedMilliseconds / 1000.0);
                }
                gSyncState.UpdateSync("Shadow copy creation completed.", SyncState.Sync.SyncStatus.SnapshotDone);
            }
            else if (gInfo.ReadType == EnumDiskReadType.ExternalCopy)
            {
                // The shadow copy avail on failed to create a shadow copy but we want to read anyway - assume remote server.
                fileSystem.NotifyPathUsage(gInfo.SyncId, gInfo.AltRootPath, false, new FileSystemApi.NotifyPathUsageError(pathUsageErrorCallback));
            }

            if (gInfo.ScanItems != null && gInfo.ScanItems.Length > 0)
            {
                // Scan the folders for file structure.
                List<string> lExcludeFolder = gInfo.ExcludeFoldersPathList;
                string[] filtersArray = MeltaLio.Common.Functions.Pattern.PatternsSplit(gInfo.PathFilters);
                // This adds to the same list object that gInfo.ExcludeFoldersPathList returned, so
                // the path filters and registry entries stay on gInfo after the scan.
                lExcludeFolder.AddRange(filtersArray);

                List<string> lExcludeFiles = new List<string>(MeltaLio.Common.Functions.Pattern.PatternsSplit(gInfo.FileFilters));

                // Code to add special registry exclusions.
                Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default);
                // When the key is absent, OpenSubKey returns null and the scan runs with only the
                // configured filters.
                Microsoft.Win32.RegistryKey nobackupKey = registryKey.OpenSubKey(@"System\CurrentControlSet\Control\BackupRestore\FilesNotToBackup");
                if (nobackupKey != null)
                {
                    foreach (string keyName in nobackupKey.GetValueNames())
                    {
                        // Only multi-string values are read, because the cast to string[] below
                        // would throw for any other value kind.
                        if (nobackupKey.GetValueKind(keyName) == Microsoft.Win32.RegistryValueKind.MultiString)
                        {
                            foreach (string exclude in (string[])nobackupKey.GetValue(keyName))
                            {
                                string noIncludeExclude = System.Environment.ExpandEnvironmentVariables(exclude);
                                // There are two entries:  One that ends with '/s' and we do subfolders.
                                if (noIncludeExclude.EndsWith("/s"))
                                {
                                    // A value ending in "/s" applies to the folder and all its
                                    // subfolders, so it is added to both exclusion lists. Three
                                    // characters come off the end, the marker and the separator
                                    // before it, so "C:\Temp\* /s" becomes "C:\Temp\*".
                                    lExcludeFolder.Add(noIncludeExclude.Remove(noIncludeExclude.Length - 3, 3));
                                    lExcludeFiles.Add(noIncludeExclude.Remove(noIncludeExclude.Length - 3, 3));
                                }
                                else // and one that doesn't, and we simply exclude the folder.
                                {
                                    // Without the "/s" marker the value only goes to the file
                                    // exclusions, so its subfolders are still scanned.
                                    lExcludeFiles.Add(noIncludeExclude);
                                }
                            }
                        }
                    }
                    nobackupKey.Close();
                }
                registryKey.Close();
                List<string> regexFilePaths = new List<string>();
                foreach (string exFolder in lExcludeFolder)
                {
                    // Empty patterns are dropped, because an empty wildcard could turn into a
                    // regex that matches every path.
                    if (!string.IsNullOrEmpty(exFolder))
                    {
                        regexFilePaths.Add(MeltaLio.Common.Functions.Pattern.WildCardToRegex(exFolder));
                    }
                }

                List<string> regexFilters = new List<string>();
                foreach (string filter in lExcludeFiles)
                {
                    if (!string.IsNullOrEmpty(filter))
                    {
                        regexFilters.Add(MeltaLio.Common.Functions.Pattern.WildCardToRegex(filter));
                    }
                }

                gSyncState.UpdateSync("Scanning folders...", SyncState.Sync.SyncStatus.Scanning);
                if (SettingsConfig.ZalrovelDebugEnabled)
                {
                    stopWatch.Restart();
                    Log.Debug("Client.API", "Folder Scan - START", "Profile ID: {0}, Sync ID: {1}, Base Path: {2}, Search Pattern: {3}, ScanItems: {4}", gInfo.ProfileId, gInfo.SyncId, gInfo.BasePath, gInfo.FileFilters, gInfo.ScanItems.Length);
                    Log.Debug("Client.API", "Folder Scan - START", "Profile ID: {0}, Sync ID: {1}, Exclude folders: {2}", gInfo.ProfileId, gInfo.SyncId, string.Join("; ", regexFilePaths));
                    Log.Debug("Client.API", "Folder Scan - START", "Profile ID: {0}, Sync ID: {1}, Exclude files: {2}", gInfo.ProfileId, gInfo.SyncId, string.Join("; ", regexFilters));
                }

                // spend time traversing the file system in blocking mode
                // other option is to use an nextfile event to send responses async so we can receive commands whilst 
                // streaming. This would allow termination and configuration changes as well as looking to prioritise the 
                // active backup.
                gConn.GetTCPClient.SetBlocking(true);
                // Each folder runs in its own try block, so one failing folder is logged and the
                // rest are still scanned. The socket stays blocking for the whole loop, so
                // commands from Master wait until the scan ends.
                foreach (string folder in gInfo.ScanItems)
                {
                    try
                    {
                        // Once the event queue stops running, the rest of the folders are skipped
                        // without error, and the done message is still sent.
                        if (eventQ.Running)
                        {
                            if (SettingsConfig.ZalrovelDebugEnabled)
                                Log.Debug("Client.API", "START - Folder Scan", " >> QueueID: {0}, Scanning Folder: {1}, Profile ID: {2}, Sync ID: {3}", eventQ.QueueId.ToString(), folder, gInfo.ProfileId, gInfo.SyncId);
                            scanFolder(gInfo.SyncId, eventQ.QueueId, folder, regexFilters, regexFilePaths);
                            if (SettingsConfig.ZalrovelDebugEnabled)
                                Log.Debug("Client.API", "END - Folder Scan", " >> QueueID: {0}, Scanning Folder: {1}, Profile ID: {2}, Sync ID: {3}", eventQ.QueueId.ToString(), folder, gInfo.ProfileId, gInfo.SyncId);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Client.API", "Folder Scan - Exception", "QueueID: {0}, Scanning Folder: {1}, Profile ID: {2}, Sync ID: {3}, Exception: {4}", eventQ != null ? eventQ.QueueId.ToString() : "NULL", folder != null ? folder : "NULL", gInfo.ProfileId, gInfo.SyncId, e.Message);
                    }
                }
                // Non-blocking mode is only restored after the loop. That is reached because every
                // folder's exceptions are caught above.
                gConn.GetTCPClient.SetBlocking(false);
                if (SettingsConfig.ZalrovelDebugEnabled)
                {
                    stopWatch.Stop();
                    Log.Debug("Client.API", "Folder Scan - END", "Profile ID: {0}, Sync ID: {1}, Folder Scan Time: {2} Seconds", gInfo.ProfileId, gInfo.SyncId, stopWatch?.ElapsedMilliseconds / 1000.0);
                }
            }
            else
            {
                Log.Error("Client.API", "No Folder ScanItems", "Profile ID: {0}, Sync ID: {1}, Base Path: {2}, ScanItems: {3}", gInfo.ProfileId, gInfo.SyncId, gInfo.BasePath, gInfo.ScanItems != null ? gInfo.ScanItems.Length.ToString() : "NULL");
            }

            SyncFolderStructureDone done = new SyncFolderStructureDone();
            done.Message = "";
            done.Success = !gSyncState.Abort && gConn.Authenticated;

            // The done message is addressed to the controller's own queue id, not to a scan or
            // file operation. It is sent with Success true even when there were no scan items or a
            // folder threw, and with false when an abort or a lost logon stopped the scan.
            done.TargetId = eventQ.QueueId;
            gConn.Send(done);

            Console.WriteLine(" >> sent scan done");

            if (SettingsConfig.ZalrovelDebugEnabled)
                Log.Debug("Client.API", "Sent Scan Done", "Profile ID: {0}, Sync ID: {1}, Base Path: {2}", gInfo.ProfileId, gInfo.SyncId, gInfo.BasePath);

            gSyncState.UpdateSync("Scanning done.", SyncState.Sync.SyncStatus.ScanDone);
        }

        private void pathUsageErrorCallback(string msg)
        {
            // send an "informational" log event of the problem, throw a warning and continue with backup.
            sendLogMessage(EnumLogType.Warning, msg);
            // Path usage problems are reported as warnings both to Master and to the local log,
            // and the backup goes on.
            Log.Warning("Backup Thread", "VSS", msg);
            return;
        }

        /// <summary>
        /// Start a new backup file thread and hand it the message.
        /// </summary>
        /// <param name="m">the transport message</param>
        /// <param name="syncOpId">The sync operation ID the thread listens on.</param>
        /// <param name="forceFail">Forces the file operation to fail (testing only).</param>
        private void startNewFileSyncThread(SMsgTransport m, int syncOpId, bool forceFail = false)
        {
            BackupFileThread fileSender = new BackupFileThread(gConn, fileSystem, gInfo.SyncId, syncOpId, gSyncState, forceFail);
            // Each file operation gets its own thread. BelowNormal priority keeps transfers from
            // starving the controller.
            Thread fileThread = new Thread(new ThreadStart(fileSender.Start));
            fileThread.Priority = ThreadPriority.BelowNormal;
            // The thread's queue is registered before the thread starts and before the message is
            // posted, so the PostMessage below can find a receiver for syncOpId.
            gConn.ThreadsMessageQ.Add(fileThread, fileSender.EventQueue);
            fileThread.Start();
            gConn.ThreadsMessageQ.PostMessage(syncOpId, m);
        }

        /// <summary>
        /// Scan a folder for files and folder listing all the metadata with it.
        /// </summary>
        /// <param name="syncId">The sync ID of the sync operation.</param>
        /// <param name="threadId">The unique threadId of this operation.</param>
        /// <param name="relFolder">The folder to start scanning in (+subs)</param>
        private void scanFolder(Int64 syncId, Int32 threadId, string relFolder, List<string> lFilesToExclude, List<string> lFoldersToExclude)
        {
            // The abort and authentication checks come at entry, again just before the send, and
            // again before each recursion. A sync aborted in the middle of a scan then stops
            // sending structure at the next point it reaches.
            if (gSyncState.Abort || !gConn.Authenticated)
            {
                Log.Error("Client.API", "ScanFolder", "Stopping Folder scan. SyncID: {0}, Folder: {1}, Aborted: {2}, Authenticated: {3}", syncId, relFolder != null ? relFolder : "NULL", gSyncState.Abort, gConn.Authenticated);
                return;
            }

            // A null folder is only logged here. string.Format below turns null into an empty
            // string, so the base path itself gets scanned.
            if (relFolder == null)
            {
                Log.Error("Client.API", "ScanFolder", "Folder is NULL. Sync ID: {0}, Base Path: {1}", syncId, gInfo.BasePath);
            }
            // The relative folder is appended to the base path as it is, so it must bring its own
            // leading separator if one is needed.
            string folder = string.Format("{0}{1}", gInfo.BasePath, relFolder);
            if (SettingsConfig.ZalrovelDebugEnabled)
                Log.Debug("Client.API", "ScanFolder", "Sync ID: {0}, Base Path: {1}", syncId, folder);

            FileSystemApi.FsFolder scanned = fileSystem.ScanFolder(syncId, folder, lFilesToExclude, lFoldersToExclude, new FileSystemApi.NotifyPathUsageError(pathUsageErrorCallback));
            // State is updated with the scan result before the abort check, so counts reflect
            // folders scanned even when the send is skipped.
            gSyncState.UpdateSync(scanned);

            if (SettingsConfig.ZalrovelDebugEnabled)
                Log.Debug("Client.API", "ScanFolder", "START- Sync ID: {0}, Base Path: {1}, Folders: {2}, Files: {3}, Error: {4}", syncId, folder, scanned.SubFolders.Count, scanned.Files.Count, scanned.ErrorMesage);

            SyncFolderStructure mS = new SyncFolderStructure();
            mS.TargetId = threadId;
            mS.RelFolderPath = relFolder;
            mS.MsgVersion = 1;
            mS.ErrorMessage = scanned.ErrorMesage;
            mS.Files = new BasicFile[scanned.Files.Count];

            for (int i = 0; i < scanned.Files.Count; i++)
            {
                mS.Files[i] = new BasicFile();
                mS.Files[i].Name = scanned.Files[i].Name;
                mS.Files[i].ModifiedDate = scanned.Files[i].Modified;
                mS.Files[i].Size = scanned.Files[i].Size;
                // Encrypted is read from the attribute bit flags, so other attributes on the same
                // file don't affect the result.
                mS.Files[i].EncryptedOnDisk = (scanned.Files[i].Attribs & System.IO.FileAttributes.Encrypted) != 0;
            }

            mS.Folders = scanned.SubFolders.ToArray();

            // This serializes the message a second time only to log its size, which costs extra
            // work on large folders when debugging is on.
            if (SettingsConfig.ZalrovelDebugEnabled)
                Log.Debug("Client.API", "ScanFolder", "END - Sync ID: {0}, Base Path: {1}, Folders: {2}, Files: {3}, Error: {4}, MessageSent Size: {5}", syncId, folder, scanned.SubFolders.Count, scanned.Files.Count, scanned.ErrorMesage, mS.Serialize().Length);

            // if any suspicious acts were measured then halt and catch fire.
            if (gSyncState.Abort || !gConn.Authenticated)
            {
                Log.Error("Client.API", "ScanFolder", "Stopping Folder scan just before send. SyncID: {0}, Folder: {1}, Aborted: {2}, Authenticated: {3}, Folders: {4}, Files: {5}", syncId, relFolder != null ? relFolder : "NULL", gSyncState.Abort, gConn.Authenticated, scanned.SubFolders.Count, scanned.Files.Count);
                return;
            }

            // send a message to sync folder structure on the other side.
            gConn.Send(mS);

            // and do recursive search down into each one.
            for (int i = 0; i < scanned.SubFolders.Count; i++)
            {
                if (gSyncState.Abort || !gConn.Authenticated)
                {
                    Log.Error("Client.API", "ScanFolder", "Stopping Folder scan loop. SyncID: {0}, Folder: {1}, Aborted: {2}, Authenticated: {3}, Folders: {4}", syncId, relFolder != null ? relFolder : "NULL", gSyncState.Abort, gConn.Authenticated, scanned.SubFolders.Count);
                    return;
                }

                // Recursion goes depth-first with relative paths, so every SyncFolderStructure
                // message carries a path relative to BasePath.
                string newSub = MeltaLio.Common.Functions.PathUtils.Combine(relFolder, scanned.SubFolders[i]);
                scanFolder(syncId, threadId, newSub, lFilesToExclude, lFoldersToExclude);
                // This short pause between subfolders slows the flood of structure messages down.
                Thread.Sleep(10); 
            }
        }
    }
}
