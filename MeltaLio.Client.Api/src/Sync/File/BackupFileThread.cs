/*
 * Runs one file's backup operation on its own worker thread. Start waits on the sync abort event
 * and on the operation's event queue, then drains the queue and routes each transport message by
 * type to a handler. The handlers cover four paths: a streamed send of the whole file with an MD5
 * computed on the fly; a checksum-driven delta through MatchCheckSums, which reads through
 * readFile and reports through sendPatchPackage, sendFileMD5, skipFile and updateProgress;
 * whole-file S3 uploads; and chunked S3 uploads that compare per-chunk MD5s with the base file's
 * list. The handlers share the open stream, path, offset and temp paths in fields, and most of
 * them end with shutdown, which closes the file, reports the item to the sync state once and stops
 * the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using MeltaLio.Client.Api.Channel;
using MeltaLio.Client.Api.Config;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine.DataInterfaces;
using MeltaLio.Common.Machine.Sync;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Sync;
using static MeltaLio.Common.Machine.DataInterfaces.FileSystemApi;

namespace MeltaLio.Client.Api.Sync.File {

    public class BackupFileThread : SyncOperationThread {
        /// <summary>
        /// Sync id passed to the snapshot reads and existence checks; openFile uses -1 instead when
        /// it reads a decrypted temp copy.
        /// </summary>
        private long gSyncId;
        /// <summary>
        /// Stream opened by openFile or by an upload handler. closeFile closes it and sets it back
        /// to null, and processChecksumSet ignores sums while it is null.
        /// </summary>
        private Stream gFileStream;
        private string gPath;
        /// <summary>
        /// Out value of every OpenFileForRead call. closeFile deletes it when it is longer than one
        /// character, so the empty string set in the constructor is never deleted.
        /// </summary>
        private string gTempPath;
        /// <summary>
        /// Stays -1 until openFile sets it to the expected size, or to the size of the decrypted
        /// copy. getFileLength and updateProgress read it.
        /// </summary>
        private long gFileSize;
        /// <summary>
        /// Next read position. readFile advances it by the requested length, and its value is the
        /// position handed to shutdown and skipFile.
        /// </summary>
        private long gOffset;
        /// <summary>
        /// Delta engine. It gets its data and reports its results only through the callbacks wired
        /// in the constructor.
        /// </summary>
        private MatchCheckSums gMatcher;
        private SyncState.Sync gSyncState;
        /// <summary>
        /// Set by the first shutdown, so that the file is closed and DataItemDone is called only
        /// once, however many paths reach shutdown.
        /// </summary>
        private bool gShutdown;
        /// <summary>
        /// Last whole percent reported to the sync state. updateProgress reports only when this
        /// value rises.
        /// </summary>
        private int gCurrentProgressPercent;
        /// <summary>
        /// Number of patch packages the receiver already has from an earlier attempt, taken from
        /// the checksum header.
        /// </summary>
        private long gPackageResumeCountTarget;
        /// <summary>
        /// Counts patch packages produced so far. sendPatchPackage sends a package only once this
        /// count has reached the target.
        /// </summary>
        private long gPackageResumeCount;
        /// <summary>
        /// Decrypted temp copy made by openFile for an encrypted file; closeFile deletes it.
        /// </summary>
        private string gTempFile;
        private FileSystemApi fileSystem;
        /// <summary>
        /// When set from forceFail, every S3 handler skips its work and reports a fixed failure
        /// message instead.
        /// </summary>
        private bool failThisFileSync;
        /// <summary>
        /// Size mismatches seen by UploadFileToS3InChunks. As a field it counts across repeated
        /// messages on this thread, not per message.
        /// </summary>
        private int fileSizeChangedRetryCount;
        
        // How many chunks should NODE send to HOST in a single batch to report the backup progress.
        const uint MaxChunksToSendProgressUpdate = 25;

        /// <summary>
        /// Binds the queue to opId, wires the matcher callbacks, and leaves the file size unknown
        /// until a handler opens a file.
        /// </summary>
        public BackupFileThread(Connection c, FileSystemApi fs, long sId, int opId, SyncState.Sync dsSync, bool forceFail = false) : base(c) {

            // Every outgoing message sets TargetId to this queue id, which ties replies to this
            // operation.
            eventQ.QueueId = opId;
            this.gSyncId = sId;
            this.gSyncState = dsSync;
            this.fileSystem = fs;
            this.gFileSize = -1;
            // The matcher pulls bytes through readFile and getFileLength and pushes results back
            // through the other callbacks. It therefore needs openFile to have set the stream and
            // size before the checksum header reaches it.
            this.gMatcher = new MatchCheckSums(this.readFile, this.getFileLength, this.sendPatchPackage, this.sendFileMD5, this.skipFile, this.checkAbort);
            this.gMatcher.UpdateProgress = new UpdateFileProgress(this.updateProgress);
            this.failThisFileSync = forceFail;
            // This empty folder path is used when reading files for encryption. 
            this.gTempPath = "";
        }

        public override void Start() {
            // The abort event sits at index 0, so a WaitAny result of 0 means abort. That order is
            // what the check below relies on.
            var events = new WaitHandle[] { this.gSyncState.AbortEvent, this.eventQ.WaitEvent };
            try {
                while (this.eventQ.Running) {
                    // Two hours without either event is treated as a failure; the throw lands in
                    // the catch below, which skips the file.
                    var i = WaitHandle.WaitAny(events, new TimeSpan(2, 0, 0));
                    if (i == WaitHandle.WaitTimeout) {
                        throw new Exception("File sync timeout");
                    }
                    // Abort wins over queued work: the loop ends and control falls to the final
                    // shutdown.
                    if (i == 0) {
                        break;
                    }

                    object q = null;
                    // One wake-up can cover several queued messages, so the queue is drained until
                    // GetNextItem returns null before the thread waits again.
                    do {
                        q = this.eventQ.GetNextItem();
                        if (q != null) {
                            var m = q as SMsgTransport;
                            // Message types not listed here are read from the queue and dropped
                            // without any reply.
                            switch (m.MsgType) {
                                case EnumMsgType.SyncSendFile: this.processSendFile(m); break;
                                case EnumMsgType.SyncChecksumHeader: this.processChecksumHeader(m); break;
                                case EnumMsgType.SyncChecksumsSet: this.processChecksumSet(m); break;
                                case EnumMsgType.SyncSkipFile: this.processSkipFile(m); break;
                                case EnumMsgType.SyncS3UploadFileByClient: this.UploadFileToS3(m); break;
                                case EnumMsgType.SyncS3UploadFilePackageByClient: this.UploadFilePackageToS3(m); break;
                                case EnumMsgType.SyncS3UploadFileInChunks: this.UploadFileToS3InChunks(m); break;
                                case EnumMsgType.SyncS3UploadFilePackageInChunks: this.UploadFilePackageToS3InChunks(m); break;
                                case EnumMsgType.SyncS3UploadChunksModified: this.UploadFileChunksModified(m); break;
                                case EnumMsgType.SyncS3DeleteFileByClient:this.DeleteFileS3ByClient(m);break;
                            }
                        }
                    } while (q != null);
                }
            }
            catch (Exception ex) {
                // An exception from any handler ends the loop. skipFile then tells the peer the
                // file was skipped, giving the exception text, and shuts down at the current
                // offset.
                Log.Exception("File Sync", ex);
                this.skipFile(this.gOffset, ex.Message);
            }

            // Runs after an abort, after the queue stops or after an exception. If a handler
            // already shut down, gShutdown keeps the file close and the DataItemDone report from
            // happening twice.
            this.shutdown(this.gOffset, "");
            this.eventQ.Shutdown(true);
        }

        /// <summary>
        /// The method is called everytime,
        /// 1. Node sends single file from the current snapshot for tape backup.
        /// 2. Node sends single file from the current snapshot for archive backup.   
        /// </summary>
        /// <param name="m"></param>
        private void processSendFile(SMsgTransport m) {
            // Queue id captured once and stamped on every file package sent below.
            var id = this.eventQ.QueueId;
            var msg = new SyncSendFile();
            msg.Deserialize(m.Payload);
            this.gPath = msg.FullPath;
            // The send starts from byte 0: openFile is called with offset 0, and msg.Offset is
            // only reached by reading forward.
            this.gOffset = 0;
            if (SettingsConfig.ZalrovelDebugEnabled)
            {
                Log.Debug("Client.API", "SendFile", "File Path: {0}, Size: {1}", gPath, msg.Size);
            }
           
            // openFile registers the item and checks the modified time and size. It may swap in a
            // decrypted temp copy. When it fails it has already sent a skip and shut down.
            if (this.openFile(0, msg.Size, msg.ModifiedDate)) {
                // Compute MD5 while sending
                var hash = MD5.Create();
                // The loop bound comes from the opened stream. For an encrypted file that is the
                // temp copy's length, not msg.Size.
                var size = this.gFileStream.Length;
                var readLength = 0;

                // Seek to resume point
                while (this.gOffset < msg.Offset) {
                    if (this.gSyncState.Abort) {
                        return;
                    }

                    // Min keeps the last read before the resume point from passing msg.Offset.
                    readLength = (int)Math.Min(FileSyncConstants.MaxPackageSize, msg.Offset - this.gOffset);
                    var data = this.readFile(this.gOffset, readLength);
                    hash.TransformBlock(data, 0, data.Length, null, 0); // Compute MD5 for the existing data
                }

                do {
                    if (this.gSyncState.Abort) {
                        return;
                    }

                    // Send the file or the rest of the file (offset is now > 0 for resumed file)
                    readLength = (int)Math.Min(FileSyncConstants.MaxPackageSize, size - this.gOffset);
                    var data = this.readFile(this.gOffset, readLength);
                    if (data != null) {
                        var sfp = new SyncFilePackage();
                        sfp.TargetId = id;
                        // readFile has already moved gOffset past this data, so subtracting
                        // data.Length gives the offset where the package starts.
                        sfp.Offset = this.gOffset - data.Length;
                        sfp.Data = data;
                        hash.TransformBlock(data, 0, data.Length, null, 0); // Compute MD5 while sending
                        // Only the last package carries the MD5. TransformFinalBlock with empty
                        // input completes the hash over every block seen so far.
                        if (this.gOffset == size) {
                            hash.TransformFinalBlock(new byte[0], 0, 0);
                            sfp.MD5 = hash.Hash;
                        }
                        // A failed send is only logged; the loop goes on to the next package.
                        if (!this.gConn.Send(sfp)) {
                            Log.Error("Client.API", "SendFile Failed", "Send Message Failed File {0} from {1}", this.gPath, msg.FullPath);
                        }

                        // Reports progress in whole-percent steps against gFileSize.
                        this.updateProgress(this.gOffset);
                    }
                } while (this.eventQ.Running && this.gOffset < size); // Send the rest of the file
            }
            // Runs whether openFile succeeded or not. If skipFile already shut down, gShutdown
            // stops the item from being reported a second time.
            this.shutdown(this.gOffset, "");
        }

        /// <summary>
        /// Starts the delta path. The header names the file, the resume count and the block layout,
        /// and the SyncChecksumsSet messages that follow feed the sums to the matcher.
        /// </summary>
        private void processChecksumHeader(SMsgTransport m) {
            var msg = new SyncChecksumHeader();
            msg.Deserialize(m.Payload);
            this.gPath = msg.FullPath;
            // The resume counter restarts at zero, so sendPatchPackage suppresses the first
            // PackageResumeCount packages the matcher produces.
            this.gPackageResumeCountTarget = msg.PackageResumeCount;
            this.gPackageResumeCount = 0;

            // The matcher gets the header only when the file opened at msg.Offset; otherwise
            // skipFile has already ended the operation.
            if (this.openFile(msg.Offset, msg.NewFileSize, msg.NewModifiedDate)) {
                this.gMatcher.ProcessSumsHeader(msg.Count, msg.BLength, msg.S2Length, msg.Remainder);
            }
        }

        private void processChecksumSet(SMsgTransport m) {
            var css = new SyncChecksumsSet();
            css.Deserialize(m.Payload);
            // Sums that arrive with no open stream are dropped, whether the open failed or
            // shutdown already closed the file.
            if (this.gFileStream != null) {
                foreach (var cs in css.Set) {
                    // Pairs go to the matcher in the order they are listed in the set.
                    this.gMatcher.ProcessSums(cs.Sum1, cs.Sum2);
                }
            }
        }

        private void processSkipFile(SMsgTransport m) {
            var msg = new SyncSkipFile();
            msg.Deserialize(m.Payload);
            // The peer asked to skip. Its message becomes the shutdown message, and any non-empty
            // text makes DataItemDone's success argument false.
            this.shutdown(this.gOffset, msg.Message);
        }

        /// <summary>
        /// Node initiates new file upload, file to be uploaded must be on the Disk. New file found in the snapshot Use case - from the current snapshot
        /// </summary>
        /// <param name="m"></param>
        private void UploadFileToS3(SMsgTransport m) {
            // Builds a done message that starts as a failure. It is filled in below and sent
            // unless the sync was aborted.
            var clientCmdId = this.eventQ.QueueId;
            var syncS3UploadDone = new SyncS3UploadDone();
            syncS3UploadDone.TargetId = clientCmdId;
            syncS3UploadDone.Success = false;
            // Set by OpenFileForRead and used only in the log lines.
            string GfileReplacementPath = "";
            // With failThisFileSync set, the upload is skipped and a fixed failure text is
            // reported.
            if (!this.failThisFileSync) {
                Stopwatch swClientFileTransfer = null;
                try {
                    var syncS3UploadFileByClient = new SyncS3UploadFileByClient();
                    syncS3UploadFileByClient.Deserialize(m.Payload);
                    this.gPath = syncS3UploadFileByClient.FullPath;
                    
                    // The stopwatch exists only in debug mode. Otherwise it stays null and the END
                    // log shows an empty time.
                    if (SettingsConfig.ZalrovelDebugEnabled)
                    {
                        swClientFileTransfer = new Stopwatch();
                        swClientFileTransfer.Start();
                        Log.Debug("Client.API", "S3 New File Transfer - START", "File Path: {0}, Size: {1}", gPath, syncS3UploadFileByClient.Size);
                    }
                   
                 
                    var useHttp = false;
                    var useHttpTmp = false;
                    // Text that does not parse as a boolean, including null, leaves the default
                    // false.
                    if (true == bool.TryParse(syncS3UploadFileByClient.S3UseHttp, out useHttpTmp)) {
                        useHttp = useHttpTmp;
                    }
                    // Parsed the same way as S3UseHttp; an unreadable value leaves path-style
                    // addressing off.
                    var forcePathStyle = false;
                    var forcePathStyleTmp = false;
                    if (true == bool.TryParse(syncS3UploadFileByClient.S3ForcePathStyle, out forcePathStyleTmp)) {
                        forcePathStyle = forcePathStyleTmp;
                    }

                    var metaDataKeyValues = new Dictionary<string, string>();
                    // For any EncryptionType other than "0" (ignoring case), the type and key are
                    // attached as object metadata; for "0" the metadata stays empty.
                    if(!syncS3UploadFileByClient.EncryptionType.Equals("0", StringComparison.OrdinalIgnoreCase))
                    {
                        metaDataKeyValues.Add("Encryption_Method", syncS3UploadFileByClient.EncryptionType);
                        metaDataKeyValues.Add("Encryption_Key", syncS3UploadFileByClient.EncryptionKey);
                    }

                    // A new S3 client is built for each message from the endpoint and credentials
                    // the message carries.
                    var S3 = new AmazonS3Api(syncS3UploadFileByClient.S3StorageURL, syncS3UploadFileByClient.S3StorageKey, syncS3UploadFileByClient.S3StorageSecret, syncS3UploadFileByClient.S3RegionEndPoint, useHttp, forcePathStyle);
                    if (!this.gSyncState.Abort) {
                        // A file that is not encrypted on disk is streamed straight from the
                        // snapshot. An encrypted one is written through CopyEncrypted into an
                        // upload stream opened on S3.
                        if(!syncS3UploadFileByClient.EncryptedOnDisk)
                        {
                            // The stream goes into gFileStream so that the final shutdown closes
                            // it, and gTempPath is later deleted by closeFile.
                            this.gFileStream = this.fileSystem.OpenFileForRead(gSyncId, gPath, out GfileReplacementPath, out gTempPath);
                            if (this.gFileStream != null) {
                                syncS3UploadDone.Success = S3.UploadFile(this.gFileStream, syncS3UploadFileByClient.BucketName, syncS3UploadFileByClient.S3FilePath, metaDataKeyValues, out syncS3UploadDone.ErrorMsg);
                            }
                            else {
                                syncS3UploadDone.ErrorMsg = "Unable to access file to sync. Error: File open failed. ";
                            }
                        }
                        else
                        {
                            using (var sw = S3.GetUploadFileStream(syncS3UploadFileByClient.BucketName, syncS3UploadFileByClient.S3FilePath, metaDataKeyValues, out syncS3UploadDone.ErrorMsg)) {
                                // The copy runs only when the upload stream exists and
                                // GetUploadFileStream left no error text.
                                if (null!=sw && string.IsNullOrEmpty(syncS3UploadDone.ErrorMsg)) {
                                    syncS3UploadDone.Success = this.fileSystem.CopyEncrypted(this.gSyncId, this.gPath, sw, out syncS3UploadDone.ErrorMsg);
                                }
                                // A missing stream or a failed copy replaces any more specific
                                // error with the generic open-failed text.
                                if(null==sw || false==syncS3UploadDone.Success ) {
                                    syncS3UploadDone.ErrorMsg = "Unable to access file to sync. Error: File open failed. ";
                                }
                            }
                        }
                    }
                }
                catch (Exception exc) {
                    // Any exception, from deserializing to uploading, becomes a failure carrying
                    // the exception text.
                    syncS3UploadDone.Success = false;
                    syncS3UploadDone.ErrorMsg = "Unable to access file to sync. Error: " + exc.Message;
                }
                
                if (SettingsConfig.ZalrovelDebugEnabled) {

                    if (null != swClientFileTransfer) {
                        swClientFileTransfer.Stop();
                    }
                    // Debug-only summary of the outcome and elapsed seconds.
                    Log.Debug("Client.API", "S3 New File Transfer - END",
                    "{0}. File Path: {1}, File Transfer Time: {2} Seconds",
                        (syncS3UploadDone.Success ? "Success" : "Failed. Error: " + syncS3UploadDone.ErrorMsg), gPath, (null != swClientFileTransfer ? (swClientFileTransfer.ElapsedMilliseconds / 1000.0).ToString() : "")
                    );
                }
            }
            else {
                // Forced-failure branch; nothing is read or uploaded.
                syncS3UploadDone.Success = false;
                syncS3UploadDone.ErrorMsg = "Fake failure for testing icons. New file sync.";
            }

            // After an abort nothing is sent to the peer; the abort is only logged.
            if (!this.gSyncState.Abort) {
                if (!syncS3UploadDone.Success) {
                    Log.Error("Client.API", "UploadFileToS3 Failed", "Tried reading file {0} from {1}, Error: {2}", gPath, GfileReplacementPath, syncS3UploadDone.ErrorMsg);
                }
                // The done message carries the outcome, and a failed send is only logged.
                if (!this.gConn.Send(syncS3UploadDone)) {
                    Log.Error("Client.API", "UploadFileToS3 Failed", "Send Message Failed File {0} from {1}, Error: {2}", gPath, GfileReplacementPath, syncS3UploadDone.ErrorMsg);
                }
            } else {
                Log.Info("Client.API", "UploadFileToS3", "Aborting file upload. SyncId: {0}, File: {1}", gSyncId, gPath);
            }

            // The empty message makes DataItemDone's success argument true whatever the upload
            // did; the real outcome reaches the peer in the done message.
            this.shutdown(this.gOffset, "");
        }

        /// <summary>
        /// Node initiates new file upload, file to be uploaded must be on the Disk. Existing file found in the snapshot Use case - Latest base file where base file is a partial backup
        /// </summary>
        /// <param name="m"></param>
        private void UploadFilePackageToS3(SMsgTransport m) {
            // Follows UploadFileToS3, but before the new content is uploaded to S3FilePath it
            // first moves the current base objects to their archive paths within the same bucket.
            var clientCmdId = this.eventQ.QueueId;
            var syncS3UploadDone = new SyncS3UploadPackageDone();
            syncS3UploadDone.TargetId = clientCmdId;
            syncS3UploadDone.Success = false;
            string GfileReplacementPath = "";
            if (!this.failThisFileSync) {

                Stopwatch swClientFileTransfer = null;
                try {
                    var syncS3UploadFilePackageByClient = new SyncS3UploadFilePackageByClient();
                    syncS3UploadFilePackageByClient.Deserialize(m.Payload);
                    this.gPath = syncS3UploadFilePackageByClient.FullPath;

                    if (SettingsConfig.ZalrovelDebugEnabled)
                    {
                        swClientFileTransfer = new Stopwatch();
                        swClientFileTransfer.Start();
                        Log.Debug("Client.API", "S3 Package File Transfer - START", "File Path: {0}, Size: {1}", gPath, syncS3UploadFilePackageByClient.Size);
                    }
                   
                    var useHttp = false;
                    var useHttpTmp = false;
                    if (true == bool.TryParse(syncS3UploadFilePackageByClient.S3UseHttp, out useHttpTmp)) {
                        useHttp = useHttpTmp;
                    }
                    var forcePathStyle = false;
                    var forcePathStyleTmp = false;
                    if (true == bool.TryParse(syncS3UploadFilePackageByClient.S3ForcePathStyle, out forcePathStyleTmp)) {
                        forcePathStyle = forcePathStyleTmp;
                    }

                    var metaDataKeyValues = new Dictionary<string, string>();
                    if (!syncS3UploadFilePackageByClient.EncryptionType.Equals("0", StringComparison.OrdinalIgnoreCase))
                    {
                        metaDataKeyValues.Add("Encryption_Method", syncS3UploadFilePackageByClient.EncryptionType);
                        metaDataKeyValues.Add("Encryption_Key", syncS3UploadFilePackageByClient.EncryptionKey);
                    }


                    var S3 = new AmazonS3Api(syncS3UploadFilePackageByClient.S3StorageURL, syncS3UploadFilePackageByClient.S3StorageKey, syncS3UploadFilePackageByClient.S3StorageSecret, syncS3UploadFilePackageByClient.S3RegionEndPoint, useHttp, forcePathStyle);
                    if (!this.gSyncState.Abort) {
                        syncS3UploadDone.Success = false;
                        var ErrorMsg = string.Empty;
                        // Set when the message lists base-to-archive pairs. It suppresses the
                        // whole-base-file move further down.
                        bool isPartialBackupConfigSaved = false;

                        //Bahamut Enhancement - Latest base file for current data is partial backup for end node (Move only those chunks)
                        if (syncS3UploadFilePackageByClient.S3PathsToMoveFromBaseToArchive != null &&
                                      syncS3UploadFilePackageByClient.S3PathsToMoveFromBaseToArchive.Count > 0) {
                            isPartialBackupConfigSaved = true;
                            foreach (var pair in syncS3UploadFilePackageByClient.S3PathsToMoveFromBaseToArchive) {
                                // An abort stops the moves partway; pairs already moved stay
                                // moved, because nothing is rolled back.
                                if (this.gSyncState.Abort) {
                                    break;
                                }
                                // Each entry is "source,destination" within the same bucket. The
                                // source is deleted only after its copy succeeded; a failed copy of
                                // a source still there fails the upload, so the base data is kept.
                                string[] pairNode = pair.Split(',');
                                if (!S3.CopyFile(syncS3UploadFilePackageByClient.BucketName, pairNode[0], syncS3UploadFilePackageByClient.BucketName, pairNode[1], out ErrorMsg) && S3.FileExist(syncS3UploadFilePackageByClient.BucketName, pairNode[0])) {
                                    throw new Exception(ErrorMsg);
                                }
                                // The delete's result is not checked, and its error text
                                // overwrites ErrorMsg.
                                S3.DeleteFile(syncS3UploadFilePackageByClient.BucketName, pairNode[0], out ErrorMsg);
                            }
                        }


                        // Moving base file to archive in host only when customer had scheduled multiple backups and base file is full backup
                        if (!syncS3UploadFilePackageByClient.S3BaseFileDeleted && !isPartialBackupConfigSaved && !this.gSyncState.Abort) {
                            // A failed copy is tolerated when the source no longer exists; only a
                            // failed copy with the source still present throws.
                            if (!S3.CopyFile(syncS3UploadFilePackageByClient.BucketName, syncS3UploadFilePackageByClient.S3FilePath, syncS3UploadFilePackageByClient.BucketName, syncS3UploadFilePackageByClient.S3FileArchivePath, out ErrorMsg) && S3.FileExist(syncS3UploadFilePackageByClient.BucketName, syncS3UploadFilePackageByClient.S3FilePath)) {
                                throw new Exception(ErrorMsg);
                            }
                            S3.DeleteFile(syncS3UploadFilePackageByClient.BucketName, syncS3UploadFilePackageByClient.S3FilePath, out ErrorMsg);
                        }

                        // Same split as UploadFileToS3: a plain file is streamed from the
                        // snapshot, an encrypted one is copied into the S3 upload stream.
                        if (!syncS3UploadFilePackageByClient.EncryptedOnDisk) {
                            this.gFileStream = this.fileSystem.OpenFileForRead(gSyncId, gPath, out GfileReplacementPath, out gTempPath);
                            if (this.gFileStream != null) {
                                // If the sync aborts after the open, the upload is skipped and
                                // Success stays false.
                                if (!this.gSyncState.Abort) {
                                    syncS3UploadDone.Success = S3.UploadFile(this.gFileStream, syncS3UploadFilePackageByClient.BucketName, syncS3UploadFilePackageByClient.S3FilePath, metaDataKeyValues, out ErrorMsg);
                                }
                                // The S3 error text goes into the done message only on failure.
                                if (!syncS3UploadDone.Success) {
                                    syncS3UploadDone.ErrorMsg = ErrorMsg;
                                }
                            }
                            else {
                                syncS3UploadDone.ErrorMsg = "Unable to access file to sync. Error: File open failed. ";
                            }
                        }
                        else
                        {
                            // The stream comes from S3 and CopyEncrypted writes the snapshot file
                            // into it; the stream is disposed when the using block ends.
                            using (var sw = S3.GetUploadFileStream(syncS3UploadFilePackageByClient.BucketName, syncS3UploadFilePackageByClient.S3FilePath, metaDataKeyValues, out syncS3UploadDone.ErrorMsg)) {
                                if (null!= sw && string.IsNullOrEmpty(syncS3UploadDone.ErrorMsg)) {
                                    syncS3UploadDone.Success = this.fileSystem.CopyEncrypted(this.gSyncId, this.gPath, sw, out syncS3UploadDone.ErrorMsg);
                                }
                                // Any failure here is reported with the generic open-failed text.
                                if (null==sw || false==syncS3UploadDone.Success) {
                                    syncS3UploadDone.ErrorMsg = "Unable to access file to sync. Error: File open failed. ";
                                }
                            }                            
                        }
                    }
                }
                catch (Exception exc) {
                    syncS3UploadDone.Success = false;
                    syncS3UploadDone.ErrorMsg = "Unable to access file to sync. Error: " + exc.Message;
                }

                // Debug-only timing of the package upload.
                if (SettingsConfig.ZalrovelDebugEnabled) {

                    if (null != swClientFileTransfer) {
                        swClientFileTransfer.Stop();
                    }

                    Log.Debug("Client.API", "S3 Package File Transfer - END",
                        "{0}. File Path: {1}, File Transfer Time: {2} Seconds",
                        (syncS3UploadDone.Success ? "Success" : "Failed. Error: " + syncS3UploadDone.ErrorMsg), gPath, (null != swClientFileTransfer ? (swClientFileTransfer.ElapsedMilliseconds / 1000.0).ToString() : "")
                    );
                }
            }
            else {
                syncS3UploadDone.Success = false;
                syncS3UploadDone.ErrorMsg = "Fake failure for testing icons. Existing file sync.";
            }

            // Same reporting as UploadFileToS3: nothing is sent after an abort.
            if (!this.gSyncState.Abort) {
                if (!syncS3UploadDone.Success) {
                    Log.Error("Client.API", "UploadFilePackageToS3 Failed", "Tried reading file {0} from {1}, Error: {2}", gPath, GfileReplacementPath, syncS3UploadDone.ErrorMsg);
                }
                if (!this.gConn.Send(syncS3UploadDone)) {
                    Log.Error("Client.API", "UploadFilePackageToS3 Failed", "Send Message Failed File {0} from {1}, Error: {2}", gPath, GfileReplacementPath, syncS3UploadDone.ErrorMsg);
                }
            } else {
                Log.Info("Client.API", "UploadFilePackageToS3", "Aborting file upload. SyncId: {0}, File: {1}", gSyncId, gPath);
            }

            // Shuts down with an empty message; the outcome reaches the peer only through the done
            // message.
            this.shutdown(this.gOffset, "");
        }

        /// <summary>
        /// Node initiates new file upload in chunks, file to be uploaded must be on the Disk. New file found in the snapshot Use case - from the Latest snapshot
        /// </summary>
        /// <param name="m"></param>
        private void UploadFileToS3InChunks(SMsgTransport m) {
            // Uploads a new file as fixed-size chunks to the object paths listed in
            // S3FileIDsAndPaths, after any archive moves. Chunk ids with their returned values go
            // out in progress batches, and the remainder goes in the done message along with the
            // whole-file MD5.
            var clientCmdId = this.eventQ.QueueId;
            var syncS3UploadDone = new SyncS3UploadFileInChunksDone();
            syncS3UploadDone.TargetId = clientCmdId;
            syncS3UploadDone.Success = false;
            // Stays 0 here; nothing below sets it.
            syncS3UploadDone.FileSizeOnDisk = 0;
            string GfileReplacementPath = "";
            if (!this.failThisFileSync) {
                Stopwatch swClientFileTransfer = null;
                try {
                    var syncS3UploadFile = new SyncS3UploadFileInChunks();
                    syncS3UploadFile.Deserialize(m.Payload);
                    this.gPath = syncS3UploadFile.FullPath;
                    // One progress message is reused for every batch, and its list is replaced
                    // each time.
                    var syncS3ChunksProgressUpdate = new SyncS3ChunksProgressUpdate();
                    syncS3ChunksProgressUpdate.TargetId = clientCmdId;

                    if (SettingsConfig.ZalrovelDebugEnabled)
                    {
                        swClientFileTransfer = new Stopwatch();
                        swClientFileTransfer.Start();
                        Log.Debug("Client.API", "S3 New File Transfer (In Chunks) - START", "File Path: {0}, Size: {1}, ChunkSize: {2}", gPath, syncS3UploadFile.Size, syncS3UploadFile.ChunkSize);
                    }
                    

                    var useHttp = false;
                    var useHttpTmp = false;
                    if (true == bool.TryParse(syncS3UploadFile.S3UseHttp, out useHttpTmp)) {
                        useHttp = useHttpTmp;
                    }
                    var forcePathStyle = false;
                    var forcePathStyleTmp = false;
                    if (true == bool.TryParse(syncS3UploadFile.S3ForcePathStyle, out forcePathStyleTmp)) {
                        forcePathStyle = forcePathStyleTmp;
                    }

                    bool isLargeFile = false;
                    // More than 100 chunks turns on Info progress logging once per whole percent.
                    if (syncS3UploadFile.S3FileIDsAndPaths.Count > 100) {
                        isLargeFile = true;
                    }
                    Log.Info("Client.API", "Chunks Backup - New file - START", "Profile Name: {0}, Total Chunks: {1}, File Path: {2}, File Size: {3}, Chunk Size: {4}, Sync restarted due to filesize changed: {5}",
                                                syncS3UploadFile.ProfileName,
                                                syncS3UploadFile.S3FileIDsAndPaths.Count, 
                                                gPath,
                                                syncS3UploadFile.Size,
                                                syncS3UploadFile.ChunkSize,
                                                syncS3UploadFile.ReInitiateUploadWithNewFileSize);

                    var S3 = new AmazonS3Api(syncS3UploadFile.S3StorageURL, syncS3UploadFile.S3StorageKey, syncS3UploadFile.S3StorageSecret, syncS3UploadFile.S3RegionEndPoint, useHttp, forcePathStyle);
                    if (!this.gSyncState.Abort) {
                        // When the sync is already aborted, no stream is opened and the else
                        // branch below reports an open failure.
                        this.gFileStream = this.fileSystem.OpenFileForRead(gSyncId, gPath, out GfileReplacementPath, out gTempPath);
                    }
                    if (this.gFileStream != null) {

                        // An empty chunk list uploads nothing; Success stays false and the done
                        // message carries no error text.
                        if (syncS3UploadFile.S3FileIDsAndPaths.Count > 0) {
                            //Bahamut Enhancement - Latest base file for current data is partial backup for end node but new file has come for backup, so we are forcing full backup (Move all chunks to Archive directory)
                            // Moving base file to archive in host only when customer had scheduled multiple backups and base file is full backup
                            var ChunkUploadErrorMessage = "";
                            // The value has the form "source,destination". Copy followed by delete
                            // moves the object; a failed copy of a source still there fails the
                            // upload before the delete.
                            if (syncS3UploadFile.MoveBaseFileToArchive != null && syncS3UploadFile.MoveBaseFileToArchive != "" && !this.gSyncState.Abort) {
                                var pairNode = syncS3UploadFile.MoveBaseFileToArchive.Split(',');
                                if (!S3.CopyFile(syncS3UploadFile.BucketName, pairNode[0], syncS3UploadFile.BucketName, pairNode[1], out ChunkUploadErrorMessage) && S3.FileExist(syncS3UploadFile.BucketName, pairNode[0])) {
                                    throw new Exception(ChunkUploadErrorMessage);
                                }
                                S3.DeleteFile(syncS3UploadFile.BucketName, pairNode[0], out ChunkUploadErrorMessage);
                            }

                            // Each listed chunk is moved from base to archive before anything is
                            // uploaded; this happens only when the list is non-empty and the sync
                            // is not aborted.
                            if (syncS3UploadFile.S3ChunksPathsToMoveFromBaseToArchive != null && syncS3UploadFile.S3ChunksPathsToMoveFromBaseToArchive.Count > 0 && !this.gSyncState.Abort) {
                                Log.Info("Client.API", "Chunks Backup - Forced full backup", "Profile Name: {0}, Total Chunks to be moved from Base to Archive: {1}, File Path: {2}, File Size: {3}, Chunk Size: {4}",
                                                        syncS3UploadFile.ProfileName,
                                                        syncS3UploadFile.S3ChunksPathsToMoveFromBaseToArchive.Count,
                                                        gPath,
                                                        syncS3UploadFile.Size,
                                                        syncS3UploadFile.ChunkSize);

                                foreach (var pair in syncS3UploadFile.S3ChunksPathsToMoveFromBaseToArchive) {
                                    // An abort leaves some chunks moved and the rest in place.
                                    if (this.gSyncState.Abort) {
                                        break;
                                    }
                                    string[] pairNode = pair.Split(',');
                                    // The copy may fail only if its source is already gone;
                                    // otherwise the exception ends the upload before the delete.
                                    if (!S3.CopyFile(syncS3UploadFile.BucketName, pairNode[0], syncS3UploadFile.BucketName, pairNode[1], out ChunkUploadErrorMessage) && S3.FileExist(syncS3UploadFile.BucketName, pairNode[0])) {
                                        throw new Exception(ChunkUploadErrorMessage);
                                    }
                                    S3.DeleteFile(syncS3UploadFile.BucketName, pairNode[0], out ChunkUploadErrorMessage);
                                }
                            }

                            //Bahamut Enhancement - Use case:Missed backup for this file
                            // Stale files backup - Large files (example: 2GB or more), file size changed, we need to read
                            // freshly from the file on Disk and upload in chunks!

                            if (syncS3UploadFile.Size != this.gFileStream.Length && !this.gSyncState.Abort) {

                                // The field keeps counting across messages, so up to five restart
                                // requests are sent, and the sixth mismatch fails the file.
                                fileSizeChangedRetryCount++;

                                // Chunk count rounded up. With a length of 10 MiB and chunks of 4
                                // MiB this gives 2 + 1 = 3. The value is used only in the log
                                // lines.
                                long totalChunks = this.gFileStream.Length / syncS3UploadFile.ChunkSize;
                                totalChunks = (((this.gFileStream.Length % syncS3UploadFile.ChunkSize) > 0) ? totalChunks + 1 : totalChunks);

                                if (fileSizeChangedRetryCount <= 5) {

                                    Log.Info("Client.API", "Chunks Backup - New file - Detected file size change", "Profile Name: {0}, File Path: {1}, File Size in msg: {2}, File Size in disk: {3}, Chunk Size: {4}, Total Chunks from current file: {5}, Total chunks sent by Node: {6}, Retry count: {7}",
                                                                syncS3UploadFile.ProfileName,
                                                                gPath,
                                                                syncS3UploadFile.Size,
                                                                gFileStream.Length,
                                                                syncS3UploadFile.ChunkSize,
                                                                totalChunks,
                                                                syncS3UploadFile.S3FileIDsAndPaths.Count,
                                                                fileSizeChangedRetryCount);

                                    var syncS3ChunksFileSizeChangeDetected = new SyncS3ChunksFileSizeChangeDetected();
                                    syncS3ChunksFileSizeChangeDetected.TargetId = clientCmdId;
                                    syncS3ChunksFileSizeChangeDetected.CurrentFileSize = gFileStream.Length;

                                    // The return below skips shutdown, so the stream is closed
                                    // here and the queue is not shut down.
                                    if (this.gFileStream != null) {
                                        this.gFileStream.Close();
                                        this.gFileStream = null;
                                    }

                                    // After an abort the method does not return. It falls through
                                    // to the abort log and shutdown instead.
                                    if (!this.gSyncState.Abort) {
                                        this.gConn.Send(syncS3ChunksFileSizeChangeDetected);
                                        return;
                                    }
                                }
                                else {

                                    Log.Error("Client.API", "Chunks Backup - New file - Detected file size change - Failed after all retries", "Profile Name: {0}, File Path: {1}, File Size in msg: {2}, File Size in disk: {3}, Chunk Size: {4}, Total Chunks from current file: {5}, Total chunks sent by Node: {6}, Retry Count: {7}",
                                                                        syncS3UploadFile.ProfileName,
                                                                        gPath,
                                                                        syncS3UploadFile.Size,
                                                                        gFileStream.Length,
                                                                        syncS3UploadFile.ChunkSize,
                                                                        totalChunks,
                                                                        syncS3UploadFile.S3FileIDsAndPaths.Count,
                                                                        fileSizeChangedRetryCount);

                                    // do not send chunks checksums in response, fail the file backup with error message
                                    syncS3UploadDone.Success = false;
                                    // Fails the file without uploading any chunk once the retries
                                    // are used up.
                                    syncS3UploadDone.ErrorMsg = "Unable to access file to sync. Error: File size change detected after retries.";
                                }
                            }
                            else {

                                // One MD5 object is passed to every UploadFileChunk call and
                                // finalized after the loop into fileChecksum.
                                using (var md5Hash = MD5.Create()) {
                                    int diskReadBufferSize = SettingsConfig.DiskReadBufferSize;
                                    int chunksIterator = 0;
                                    var newChunksIDsChecksums = new List<string>();
                                    var metaDataKeyValues = new Dictionary<string, string>();
                                    if (!syncS3UploadFile.EncryptionType.Equals("0", StringComparison.OrdinalIgnoreCase))
                                    {
                                        metaDataKeyValues.Add("Encryption_Method", syncS3UploadFile.EncryptionType);
                                        metaDataKeyValues.Add("Encryption_Key", syncS3UploadFile.EncryptionKey);
                                    }
                                    int fileTransferPercentageComplete = 0;

                                    // The loop ends when the stream position reaches the length,
                                    // so it depends on each UploadFileChunk call moving Position
                                    // forward.
                                    while (this.gFileStream.Position < this.gFileStream.Length && !this.gSyncState.Abort) {
                                        if (chunksIterator + 1 > syncS3UploadFile.S3FileIDsAndPaths.Count) {
                                            Log.Error("Client.API", "Chunks Backup - New file - Unexpected chunks detected", "Profile Name: {0}, File Path: {1}, File Size in msg: {2}, File Size in disk: {3}, Chunk Size: {4}, Total chunks sent by Node: {5}, ChunksIteratorCnt: {6}, Stream current position: {7}",
                                                                syncS3UploadFile.ProfileName,
                                                                gPath,
                                                                syncS3UploadFile.Size,
                                                                gFileStream.Length,
                                                                syncS3UploadFile.ChunkSize,
                                                                syncS3UploadFile.S3FileIDsAndPaths.Count,
                                                                chunksIterator,
                                                                gFileStream.Position);
                                        }

                                        // Each entry has the form "id,path": [0] is the chunk id
                                        // and [1] is the object path it is uploaded to.
                                        var chunkInfoNode = syncS3UploadFile.S3FileIDsAndPaths[chunksIterator].Split(',');
                                        // Percent from the 1-based chunk number. With 200 chunks,
                                        // chunk index 49 gives 50 / 200 * 100 = 25.
                                        int fileTransferPercentage = (int)((((double)(chunksIterator + 1)) / ((double)syncS3UploadFile.S3FileIDsAndPaths.Count)) * 100);
                                        if (isLargeFile && fileTransferPercentage != fileTransferPercentageComplete) {
                                            fileTransferPercentageComplete = fileTransferPercentage;
                                            Log.Info("Client.API", "UploadFileToS3InChunks - Progress", "File:{0} - Complete:{1}%", syncS3UploadFile.FullPath, fileTransferPercentageComplete);
                                        }

                                        if (SettingsConfig.ZalrovelDebugEnabled)
                                        {
                                            Log.Debug("Client.API", "UploadFileToS3InChunks - Progress", "Uploading chunk No: {0}, File ID: {1}, File Path: {2}", chunksIterator, chunkInfoNode[0], chunkInfoNode[1]);
                                        }
                                        var fileReplacementPath = string.Empty;
                                        if (!this.gSyncState.Abort) {
                                            // The chunk starts at the stream's current position,
                                            // so chunks are uploaded strictly in list order from
                                            // the start of the file.
                                            syncS3UploadDone.Success = S3.UploadFileChunk(this.gFileStream,
                                                                                   syncS3UploadFile.BucketName,
                                                                                   chunkInfoNode[1],
                                                                                   this.gFileStream.Position,
                                                                                   syncS3UploadFile.ChunkSize,
                                                                                   diskReadBufferSize,
                                                                                   md5Hash,
                                                                                   metaDataKeyValues,
                                                                                   out fileReplacementPath,
                                                                                   out syncS3UploadDone.ErrorMsg);
                                        }
                                        // On failure the handler checks whether the file still
                                        // exists in the snapshot, for the log, then stops. The
                                        // done message carries the error and the pairs collected
                                        // since the last batch.
                                        if (!syncS3UploadDone.Success) {
                                            bool fileExists = this.fileSystem.FileExists(gSyncId, gPath);
                                            Log.Error("Client.API", "UploadFileToS3InChunks", "Error occurred while uploading chunk No: {0}, File ID: {1}, File Path: {2}, File exists in snapshot: {3}", chunksIterator, chunkInfoNode[0], chunkInfoNode[1], fileExists);
                                            break;
                                        }

                                        //we just upload chunk, we don't calculate checksum, node responds with checksum which is added to newchunksIDsChecksums list
                                        newChunksIDsChecksums.Add(string.Format("{0},{1}", chunkInfoNode[0], fileReplacementPath));
                                        chunksIterator++;

                                        // Report backup progress on every 25 files to avoid flooding from HOST. 
                                        if ((newChunksIDsChecksums.Count >= MaxChunksToSendProgressUpdate) && (this.gFileStream.Position < this.gFileStream.Length) && !this.gSyncState.Abort) {
                                            // The list is copied because it is cleared on the next
                                            // line.
                                            syncS3ChunksProgressUpdate.ChunkFileIDsAndChecksum = new List<string>(newChunksIDsChecksums);
                                            newChunksIDsChecksums.Clear();
                                            if (!this.gConn.Send(syncS3ChunksProgressUpdate)) {
                                                Log.Error("Client.API", "UploadFileToS3InChunks Failed", "Send Chunks Progress Update Message Failed. File {0} from {1}, Error: {2}", gPath, GfileReplacementPath, syncS3UploadDone.ErrorMsg);
                                            }
                                        }
                                    }

                                    // Whatever has not been sent in a batch.
                                    syncS3UploadDone.S3ChunkIDsAndChecksums = newChunksIDsChecksums;
                                    md5Hash.TransformFinalBlock(new byte[0], 0, 0);
                                    // BitConverter gives uppercase hex pairs separated by dashes;
                                    // removing the dashes leaves a 32-character checksum.
                                    syncS3UploadDone.fileChecksum = BitConverter.ToString(md5Hash.Hash).Replace("-", string.Empty);

                                    Log.Info("Client.API", "Chunks Backup - New file - END", "Profile Name: {0}, Total Chunks Uploaded: {1}, File Path: {2}, File Size: {3}, Chunk Size: {4}",
                                                    syncS3UploadFile.ProfileName,
                                                    syncS3UploadDone.S3ChunkIDsAndChecksums.Count,
                                                    gPath,
                                                    syncS3UploadFile.Size,
                                                    syncS3UploadFile.ChunkSize);
                                }
                            }                           
                        }
                        
                    }
                    else {
                        // Reached when the open failed or was skipped because of an abort.
                        syncS3UploadDone.ErrorMsg = "Unable to access file to sync. Error: File open failed. ";
                    }
                }
                catch (Exception exc) {
                    // Exceptions, including those from the archive moves, fail the upload with
                    // their text.
                    syncS3UploadDone.Success = false;
                    syncS3UploadDone.ErrorMsg = "Unable to access file to sync. Error: " + exc.Message;
                }

                if (SettingsConfig.ZalrovelDebugEnabled) {

                    if (null != swClientFileTransfer) {
                        swClientFileTransfer.Stop();
                    }

                    Log.Debug("Client.API", "S3 New File Transfer (In Chunks) - END",
                        "{0}. File Path: {1}, File Transfer Time: {2} Seconds",
                        (syncS3UploadDone.Success ? "Success" : "Failed. Error: " + syncS3UploadDone.ErrorMsg), gPath, (null != swClientFileTransfer ? (swClientFileTransfer.ElapsedMilliseconds / 1000.0).ToString() : "")
                    );
                }
            }
            else {
                syncS3UploadDone.Success = false;
                syncS3UploadDone.ErrorMsg = "Fake failure for testing icons. New file sync (In chunks).";
            }

            // Sends the done message unless the sync was aborted; size-change restarts returned
            // earlier and do not reach this point.
            if (!this.gSyncState.Abort) {
                if (!syncS3UploadDone.Success) {
                    Log.Error("Client.API", "UploadFileToS3InChunks Failed", "Tried reading file {0} from {1}, Error: {2}", gPath, GfileReplacementPath, syncS3UploadDone.ErrorMsg);
                }
                if (!this.gConn.Send(syncS3UploadDone)) {
                    Log.Error("Client.API", "UploadFileToS3InChunks Failed", "Send Message Failed File {0} from {1}, Error: {2}", gPath, GfileReplacementPath, syncS3UploadDone.ErrorMsg);
                }
            } else {
                Log.Info("Client.API", "UploadFileToS3InChunks", "Aborting file upload. SyncId: {0}, File: {1}", gSyncId, gPath);
            }

            // Shuts down with an empty message whatever the upload outcome.
            this.shutdown(this.gOffset, "");
        }

        /// <summary>
        /// Node initiates new file upload in chunks, file to be uploaded must be on the Disk. Existing file found in the snapshot Use case - Latest base file where base file is a partial backup
        /// </summary>
        /// <param name="m"></param>
        private void UploadFilePackageToS3InChunks(SMsgTransport m) {
            // First step for an existing file. It hashes the file on disk chunk by chunk, compares
            // the result with the base file's list and sends a SyncS3ChunksModifiedList. On
            // success it returns without shutdown; on failure it sends
            // SyncS3UploadPackageInChunksDone and shuts down.
            var clientCmdId = this.eventQ.QueueId;
            var syncS3UploadDone = new SyncS3UploadPackageInChunksDone();
            syncS3UploadDone.TargetId = clientCmdId;
            //Bahamut - As per dps bucket structure there is no need to check how many chunks got modified, dps will make sure all file chunks will be counted,
            // we don't want to miss any chunks, chunk modified logic must be done in dps side

            string GfileReplacementPath = "";

            if (!this.failThisFileSync) {

                // The list message starts as a failure and becomes a success only when the
                // checksums are calculated.
                SyncS3ChunksModifiedList syncS3ChunksModifiedList = new SyncS3ChunksModifiedList();
                syncS3ChunksModifiedList.TargetId = clientCmdId;
                syncS3ChunksModifiedList.Success = false;

                Stopwatch swClientFileTransfer = null;
                try {
                    var syncS3UploadFilePackage = new SyncS3UploadFilePackageInChunks();
                    syncS3UploadFilePackage.Deserialize(m.Payload);
                    this.gPath = syncS3UploadFilePackage.FullPath;

                    if (SettingsConfig.ZalrovelDebugEnabled)
                    {
                        swClientFileTransfer = new Stopwatch();
                        swClientFileTransfer.Start();
                        Log.Debug("Client.API", "S3 Existing File Sync (In Chunks), Finding chunks modified - START", "File Path: {0}, File Size: {1}, ChunkSize: {2}", gPath, syncS3UploadFilePackage.Size, syncS3UploadFilePackage.ChunkSize);
                    }
                    

                    var useHttp = false;
                    var useHttpTmp = false;
                    if (true == bool.TryParse(syncS3UploadFilePackage.S3UseHttp, out useHttpTmp)) {
                        useHttp = useHttpTmp;
                    }
                    var forcePathStyle = false;
                    var forcePathStyleTmp = false;
                    if (true == bool.TryParse(syncS3UploadFilePackage.S3ForcePathStyle, out forcePathStyleTmp)) {
                        forcePathStyle = forcePathStyleTmp;
                    }

                    var S3 = new AmazonS3Api(syncS3UploadFilePackage.S3StorageURL, syncS3UploadFilePackage.S3StorageKey, syncS3UploadFilePackage.S3StorageSecret, syncS3UploadFilePackage.S3RegionEndPoint, useHttp, forcePathStyle);

                    //Bahamut Enhancement - Fetch all chunks checksums available in base file and find out what all chunks are modified
                    Dictionary<long, string> chunksChecksum = new Dictionary<long, string>();
                    syncS3ChunksModifiedList.ChunkModifiedList = new List<string>();
                    syncS3ChunksModifiedList.ChunksToBeDeletedFromBaseList = new List<long>();
                    syncS3ChunksModifiedList.MissingChunksToUpload = new List<string>();

                    // Stays 0 when the sync aborts first or the file can't be opened; the size
                    // check below then compares only chunk counts.
                    long currentFileSizeOnDisk = 0;
                    syncS3ChunksModifiedList.FileSizeChanged = 0;

                    //We are intentionally sending total file checksum in chunk modification as well, we can now remove this from file change list response part, need to do this once it's all stable
                    if (!this.gSyncState.Abort) {
                        // Fills chunksChecksum, the whole-file checksum and any error text in a
                        // single read of the file.
                        syncS3ChunksModifiedList.Success = calculateChecksums(syncS3UploadFilePackage.ChunkSize, chunksChecksum, ref syncS3ChunksModifiedList.LatestFileChecksum, ref syncS3ChunksModifiedList.ErrorMsg, out currentFileSizeOnDisk);
                    }

                    Log.Info("Client.API", "Chunks Backup - Chunks calculated from the file on disk", "Profile Name: {0}, Base file chunks count: {1}, Chunks counted on disk : {2}, File Path: {3}, File Size: {4}, Chunk Size: {5}", 
                                                                                                                    syncS3UploadFilePackage.ProfileName,
                                                                                                                    syncS3UploadFilePackage.chunksIDsChecksumsFrmBaseFile.Count,
                                                                                                                    chunksChecksum.Count,
                                                                                                                    gPath,
                                                                                                                    syncS3UploadFilePackage.Size,
                                                                                                                    syncS3UploadFilePackage.ChunkSize);

                    //total number of chunks needs to be divided by +1 when we want chunk splitting by non-zero datetime ticks
                    long expectedChunkCount = syncS3UploadFilePackage.Size / syncS3UploadFilePackage.ChunkSize;
                    expectedChunkCount = ((syncS3UploadFilePackage.Size % syncS3UploadFilePackage.ChunkSize) > 0) ? expectedChunkCount + 1 : expectedChunkCount;

                    // A differing disk size, or a chunk count that does not match the expected
                    // count, records the disk size in FileSizeChanged. The comparison below still
                    // runs.
                    if ((currentFileSizeOnDisk > 0 && syncS3UploadFilePackage.Size != currentFileSizeOnDisk) || expectedChunkCount != chunksChecksum.Count) // File size changed between archive cycle
                    {
                        syncS3ChunksModifiedList.FileSizeChanged = currentFileSizeOnDisk;

                        Log.Info("Client.API", "Chunks Backup - Existing file - Detected file size change", "Profile Name: {0}, File Path: {1}, File Size in msg: {2}, File Size in disk: {3}, Chunk Size: {4}",
                                                                                syncS3UploadFilePackage.ProfileName,
                                                                                gPath,
                                                                                syncS3UploadFilePackage.Size,
                                                                                currentFileSizeOnDisk,
                                                                                syncS3UploadFilePackage.ChunkSize);
                    }

                    if (syncS3ChunksModifiedList.Success && !this.gSyncState.Abort) {

                        // Chunk i + 1 on disk is compared with base entry i. Base entries are read
                        // as "id,checksum,path".
                        for (int i = 0; i < chunksChecksum.Count; i++) {
                            if (this.gSyncState.Abort) {
                                break;
                            }

                            if (i < syncS3UploadFilePackage.chunksIDsChecksumsFrmBaseFile.Count) {
                                string[] pairFrmBaseFileList = syncS3UploadFilePackage.chunksIDsChecksumsFrmBaseFile[i].Split(',');
                                // A differing checksum marks the base chunk as modified and
                                // records it as "baseId,newChecksum".
                                if (!string.Equals(pairFrmBaseFileList[1], chunksChecksum[(i + 1)], StringComparison.OrdinalIgnoreCase)) {
                                    syncS3ChunksModifiedList.ChunkModifiedList.Add(string.Format("{0},{1}", pairFrmBaseFileList[0], chunksChecksum[(i + 1)]));
                                }
                                else if (!S3.FileExist(syncS3UploadFilePackage.BucketName, pairFrmBaseFileList[2]))// Missing chunk recieved from node, due to some issue
                                {
                                    syncS3ChunksModifiedList.MissingChunksToUpload.Add(string.Format("{0},{1},{2}", pairFrmBaseFileList[0], pairFrmBaseFileList[2], chunksChecksum[(i + 1)]));
                                }
                            }
                            else // Chunks count increased
                            {
                                // Chunks beyond the base count are new; their 1-based number
                                // serves as the id.
                                syncS3ChunksModifiedList.ChunkModifiedList.Add(string.Format("{0},{1}", (i + 1), chunksChecksum[(i + 1)]));
                            }
                        }

                        if (!this.gSyncState.Abort) {   // Chunks count decreased -> missed file backup from node
                            // The file now has fewer chunks than the base. The base chunk numbers
                            // past the disk count are listed for deletion; with 5 base chunks and
                            // 3 on disk, these are 4 and 5.
                            if (chunksChecksum.Count < syncS3UploadFilePackage.chunksIDsChecksumsFrmBaseFile.Count) {
                                Log.Info("Client.API", "Chunks Backup - Found deleted chunks", "Profile Name: {0}, Base file chunks count: {1}, Chunks counted from disk : {2}, Initial deleted chunks count: {3}, File Path: {4}, File Size: {5}, Chunk Size: {6}",
                                                                                        syncS3UploadFilePackage.ProfileName,
                                                                                        syncS3UploadFilePackage.chunksIDsChecksumsFrmBaseFile.Count,
                                                                                        chunksChecksum.Count,
                                                                                        syncS3ChunksModifiedList.ChunksToBeDeletedFromBaseList.Count,
                                                                                        gPath,
                                                                                        syncS3UploadFilePackage.Size,
                                                                                        syncS3UploadFilePackage.ChunkSize);

                                for (long i = (chunksChecksum.Count + 1); i <= syncS3UploadFilePackage.chunksIDsChecksumsFrmBaseFile.Count; i++) //Last ID will be the root file which will stay intact all the time
                                {
                                    syncS3ChunksModifiedList.ChunksToBeDeletedFromBaseList.Add(i);
                                }
                            }
                            // The log differs only in wording between "something changed" and
                            // "same content"; the message sent is the same either way.
                            if (syncS3ChunksModifiedList.ChunkModifiedList.Count > 0 || syncS3ChunksModifiedList.ChunksToBeDeletedFromBaseList.Count > 0 || syncS3ChunksModifiedList.MissingChunksToUpload.Count > 0) {
                                Log.Info("Client.API", "Chunks Backup - existing file", "Profile Name: {0}, Chunks modified: {1}, Chunks deleted: {2}, Missing Chunks: {3}, File Path: {4}, File Size: {5}, Chunk Size: {6}",
                                                                                    syncS3UploadFilePackage.ProfileName,
                                                                                    syncS3ChunksModifiedList.ChunkModifiedList.Count,
                                                                                    syncS3ChunksModifiedList.ChunksToBeDeletedFromBaseList.Count,
                                                                                    syncS3ChunksModifiedList.MissingChunksToUpload.Count,
                                                                                    gPath,
                                                                                    syncS3UploadFilePackage.Size,
                                                                                    syncS3UploadFilePackage.ChunkSize);
                            }
                            else {
                                Log.Info("Client.API", "Chunks Backup - existing file (same content)", "Profile Name: {0}, Chunks modified: {1}, Chunks deleted: {2}, File Path: {3}, File Size: {4}, Chunk Size: {5}",
                                                                                syncS3UploadFilePackage.ProfileName,
                                                                                syncS3ChunksModifiedList.ChunkModifiedList.Count,
                                                                                syncS3ChunksModifiedList.ChunksToBeDeletedFromBaseList.Count,
                                                                                gPath,
                                                                                syncS3UploadFilePackage.Size,
                                                                                syncS3UploadFilePackage.ChunkSize);
                            }

                            // Reaffirms success, since only the calculation could have failed
                            // before this point.
                            syncS3ChunksModifiedList.Success = true;
                            syncS3ChunksModifiedList.ErrorMsg = "";
                        }
                    }
                }
                catch (Exception exc) {
                    // Exceptions anywhere above turn into a failed list with the exception text.
                    syncS3ChunksModifiedList.Success = false;
                    syncS3ChunksModifiedList.ErrorMsg = "Unable to access file to sync. Error: " + exc.Message;
                }

                if (SettingsConfig.ZalrovelDebugEnabled) {

                    if (null != swClientFileTransfer) {
                        swClientFileTransfer.Stop();
                    }

                    Log.Debug("Client.API", "S3 Existing File Sync (In Chunks), Finding chunks modified - END",
                        "{0}. File Path: {1}, File Transfer Time: {2} Seconds",
                        (syncS3ChunksModifiedList.Success ? "Success" : "Failed. Error: " + syncS3ChunksModifiedList.ErrorMsg), gPath, (null != swClientFileTransfer ? (swClientFileTransfer.ElapsedMilliseconds / 1000.0).ToString() : "")
                    );
                }

                // On success only the list is sent, and the method returns without calling
                // shutdown, so DataItemDone is not reported here.
                if (syncS3ChunksModifiedList.Success && !gSyncState.Abort) {
                    this.gConn.Send(syncS3ChunksModifiedList);
                    return;
                }
                else {
                    // A failure is passed on through the done message with the list's error text.
                    syncS3UploadDone.Success = syncS3ChunksModifiedList.Success;
                    syncS3UploadDone.ErrorMsg = syncS3ChunksModifiedList.ErrorMsg;
                }
            }
            else {
                syncS3UploadDone.Success = false;
                syncS3UploadDone.ErrorMsg = "Fake failure for testing icons. Existing file sync (In chunks).";
            }

            // After an abort nothing is sent; the abort is logged.
            if (!this.gSyncState.Abort) {
                if (!syncS3UploadDone.Success) {
                    Log.Error("Client.API", "UploadFilePackageToS3InChunks Failed", "Tried reading file {0} from {1}, Error: {2}", gPath, GfileReplacementPath, syncS3UploadDone.ErrorMsg);
                }
                if (!this.gConn.Send(syncS3UploadDone)) {
                    Log.Error("Client.API", "UploadFilePackageToS3InChunks Failed", "Send Message Failed File {0} from {1}, Error: {2}", gPath, GfileReplacementPath, syncS3UploadDone.ErrorMsg);
                }
            } else {
                Log.Info("Client.API", "UploadFilePackageToS3InChunks", "Aborting file upload. SyncId: {0}, File: {1}", gSyncId, gPath);
            }

            this.shutdown(this.gOffset, "");
        }



        /// <summary>
        /// Reads the whole file once, feeding each block to a whole-file MD5 and to an MD5 for the
        /// current chunk. Chunks are stored under 1-based numbers. Returns false when the file
        /// can't be opened, a read returns no bytes, or an exception occurs, with errMsg set in
        /// each case.
        /// </summary>
        private bool calculateChecksums(long chunkSize, Dictionary<long, string> chunksChecksum, ref string fileChecksum, ref string errMsg, out long currentFileSizeOnDisk) {
            bool toReturn = false;
            var fileReplacementPath = string.Empty;
            currentFileSizeOnDisk = 0;
            // Opens its own stream instead of using gFileStream, and closes it before returning.
            Stream fileStream = this.fileSystem.OpenFileForRead(gSyncId, gPath, out fileReplacementPath, out gTempPath);

            //Bahamut - Total file checksum value for newly created files or unmodified files, comparing each chunk checksums is a lengthy process when we are dealing with TB's of files/backup profiles
            if (fileStream != null) {
                try {
                    int diskReadBufferSize = SettingsConfig.DiskReadBufferSize;
                    // The read buffer never exceeds one chunk. With a 1 MiB disk buffer and 256
                    // KiB chunks, it holds 256 KiB.
                    int intBuffer = (diskReadBufferSize <= chunkSize) ? diskReadBufferSize : (Int32)chunkSize;
                    byte[] byteBuffer = new byte[intBuffer];

                    long chunkArrayPosition = 0;

                    using (var md5TotalFileHash = MD5.Create()) {
                        // Taken before reading, so the caller can compare it with the size in the
                        // message.
                        currentFileSizeOnDisk = fileStream.Length;
                        while (fileStream.Position < fileStream.Length) {
                            if (this.gSyncState.Abort) {
                                break;
                            }

                            long totalRecievedBytes = 0;
                            // Numbering starts at 1, which matches the i + 1 lookups in
                            // UploadFilePackageToS3InChunks.
                            chunkArrayPosition++;

                            using (var md5EachChunkHash = MD5.Create()) { //New chunk

                                // Fills one chunk until it holds chunkSize bytes or the file ends;
                                // only the last chunk can be shorter.
                                while (totalRecievedBytes < chunkSize && fileStream.Position < fileStream.Length) {
                                    if (this.gSyncState.Abort) {
                                        break;
                                    }
                                    var noOfBytesToRead = 0;

                                    //For last chunk
                                    if ((fileStream.Position + intBuffer) > fileStream.Length) {
                                        int lastFewBytes = (int)(fileStream.Length - fileStream.Position);
                                        if (((totalRecievedBytes + lastFewBytes) > chunkSize)) {
                                            noOfBytesToRead = (int)(chunkSize - totalRecievedBytes);
                                        }
                                        else {
                                            noOfBytesToRead = lastFewBytes;
                                        }
                                    }
                                    else if (totalRecievedBytes + intBuffer <= chunkSize) {
                                        noOfBytesToRead = intBuffer;
                                    }
                                    else {
                                        // A full buffer would cross the chunk boundary, so the
                                        // read stops exactly at it. With chunk 10 and buffer 4,
                                        // the reads are 4, 4 and 2.
                                        noOfBytesToRead = (int)(chunkSize - totalRecievedBytes);
                                    }

                                    var recievedBytes = fileStream.Read(byteBuffer, 0, noOfBytesToRead);

                                    // A zero-byte read before the expected end counts as a read
                                    // error; the stream is closed and the method returns false.
                                    if (recievedBytes <= 0) {
                                        if (fileStream != null) {
                                            fileStream.Close();
                                            fileStream = null;
                                        }
                                        Log.Error("Client API", "calculateChecksums", "File read error. Tried to read file {0} from {1}, SyncID: {2}", gPath, fileReplacementPath, this.gSyncId);
                                        errMsg = "Unable to access file to sync. Error: File read error.";
                                        return false;
                                    }

                                    totalRecievedBytes += recievedBytes;
                                    // Both hashes receive the same bytes, so the whole-file
                                    // checksum is the MD5 of the concatenated chunks.
                                    md5TotalFileHash.TransformBlock(byteBuffer, 0, recievedBytes, byteBuffer, 0);
                                    md5EachChunkHash.TransformBlock(byteBuffer, 0, recievedBytes, byteBuffer, 0);

                                    Array.Clear(byteBuffer, 0, byteBuffer.Length);
                                }

                                // Finalizing with zero bytes completes this chunk's hash.
                                md5EachChunkHash.TransformFinalBlock(byteBuffer, 0, 0);
                                var eachChunkHash = BitConverter.ToString(md5EachChunkHash.Hash).Replace("-", String.Empty);
                                chunksChecksum.Add(chunkArrayPosition, eachChunkHash);
                            }
                        }

                        md5TotalFileHash.TransformFinalBlock(new byte[0], 0, 0);
                        // Same uppercase, dash-free hex format as the per-chunk checksums.
                        fileChecksum = BitConverter.ToString(md5TotalFileHash.Hash).Replace("-", string.Empty);
                        toReturn = true;
                    }
                }
                catch (Exception ex) {
                    Log.Exception("calculateChecksums - Chunks checksum calulation Failed.", ex);
                    errMsg = "Unable to access file to sync. Error: " + ex.Message;
                }

                // Runs after both a successful pass and a caught exception, so the stream never
                // outlives the call.
                if (fileStream != null) {
                    fileStream.Close();
                    fileStream = null;
                }
            }
            else {
                errMsg = "Unable to access file to sync. Error: File open failed. ";
            }

            return toReturn;
        }

        /// <summary>
        /// Bahamut - Main use case is partial backup for end node! (Finding Common chunks which are unchanged (Base chunks) and Modified chunks to upload!)
        /// </summary>
        /// <param name="m"></param>
        private void UploadFileChunksModified(SMsgTransport m) {
            // Second step for an existing file. It moves the listed chunks to the archive, uploads
            // each listed chunk from its offset, checks each value returned against the expected
            // one, and reports id/value pairs in batches plus a done message with
            // LatestFileChecksum taken from the request.
            var clientCmdId = this.eventQ.QueueId;
            var syncS3UploadDone = new SyncS3UploadPackageInChunksDone();
            syncS3UploadDone.TargetId = clientCmdId;
            // Starts as a success, so an empty upload list with no errors reports success.
            syncS3UploadDone.Success = true;

            string GfileReplacementPath = "";

            if (!this.failThisFileSync) {
                Stopwatch swClientFileTransfer = null;
                try {
                    var syncS3UploadChuncksModified = new SyncS3UploadChunksModified();
                    syncS3UploadChuncksModified.Deserialize(m.Payload);
                    // Records which file the later log lines and shutdown refer to.
                    this.gPath = syncS3UploadChuncksModified.FullPath;
                    var syncS3ChunksProgressUpdate = new SyncS3ChunksProgressUpdate();
                    syncS3ChunksProgressUpdate.TargetId = clientCmdId;

                    
                    if (SettingsConfig.ZalrovelDebugEnabled)
                    {
                        swClientFileTransfer = new Stopwatch();
                        swClientFileTransfer.Start();
                        Log.Debug("Client.API", "S3 Existing File Sync (In Chunks), Transfer - START", "File Path: {0}, Total Chunks to Upload: {1}, Chunk Size {2}", gPath, syncS3UploadChuncksModified.CopyChunksToBaseList.Count, syncS3UploadChuncksModified.ChunkSize);
                    }
                    

                    var useHttp = false;
                    var useHttpTmp = false;
                    if (true == bool.TryParse(syncS3UploadChuncksModified.S3UseHttp, out useHttpTmp)) {
                        useHttp = useHttpTmp;
                    }
                    var forcePathStyle = false;
                    var forcePathStyleTmp = false;
                    if (true == bool.TryParse(syncS3UploadChuncksModified.S3ForcePathStyle, out forcePathStyleTmp)) {
                        forcePathStyle = forcePathStyleTmp;
                    }

                    List<string> newChunksIDsChecksums = new List<string>();
                    var S3 = new AmazonS3Api(syncS3UploadChuncksModified.S3StorageURL, syncS3UploadChuncksModified.S3StorageKey, syncS3UploadChuncksModified.S3StorageSecret, syncS3UploadChuncksModified.S3RegionEndPoint, useHttp, forcePathStyle);

                    if (!this.gSyncState.Abort) {
                        // The file is opened only when not aborted; otherwise the else branch
                        // reports an open failure.
                        this.gFileStream = this.fileSystem.OpenFileForRead(gSyncId, gPath, out GfileReplacementPath, out gTempPath);
                    }
                    if (this.gFileStream != null) {

                        //Bahamut - Move modified chunks to archive
                        var ChunkUploadErrorMessage = string.Empty;
                        // Each entry is "source,destination". Every chunk is moved to the archive
                        // before its replacement is uploaded, so the previous content is kept; a
                        // failed copy of a chunk still there fails the upload before the delete.
                        foreach (var pair in syncS3UploadChuncksModified.MoveChunksToArchiveList) {
                            // An abort stops the archive moves partway; chunks already moved stay
                            // moved.
                            if (this.gSyncState.Abort) {
                                break;
                            }
                            string[] pairNode = pair.Split(',');
                            if (!S3.CopyFile(syncS3UploadChuncksModified.BucketName, pairNode[0], syncS3UploadChuncksModified.BucketName, pairNode[1], out ChunkUploadErrorMessage) && S3.FileExist(syncS3UploadChuncksModified.BucketName, pairNode[0])) {
                                throw new Exception(ChunkUploadErrorMessage);
                            }
                            S3.DeleteFile(syncS3UploadChuncksModified.BucketName, pairNode[0], out ChunkUploadErrorMessage);
                        }

                        Log.Info("Client.API", "Chunks Backup - Uploading modified chunks - START", "File Path: {0}, Move chunks to Archive: {1}, Upload modified chunks to Base: {2}",
                                                        gPath, syncS3UploadChuncksModified.MoveChunksToArchiveList.Count, syncS3UploadChuncksModified.CopyChunksToBaseList.Count);

                        using (var md5Hash = MD5.Create()) {
                            int diskReadBufferSize = SettingsConfig.DiskReadBufferSize;
                            var metaDataKeyValues = new Dictionary<string, string>();
                            if (!syncS3UploadChuncksModified.EncryptionType.Equals("0", StringComparison.OrdinalIgnoreCase))
                            {
                                metaDataKeyValues.Add("Encryption_Method", syncS3UploadChuncksModified.EncryptionType);
                                metaDataKeyValues.Add("Encryption_Key", syncS3UploadChuncksModified.EncryptionKey);
                            }
                            int fileTransferPercentageComplete = 0;
                            int currentIteratorNumber = 1;
                            // More than 1000 chunks turns on Info logging once per whole percent.
                            bool isLargeFile = syncS3UploadChuncksModified.CopyChunksToBaseList.Count > 1000;
                            //Bahamut - Upload chunks to base, chunks which are front of missing!
                            foreach (var pair in syncS3UploadChuncksModified.CopyChunksToBaseList) {
                                if (gSyncState.Abort) {
                                    break;
                                }
                                // Fields as used: [0] is the 1-based chunk number, [1] the object
                                // path, [2] the expected value compared with fileReplacementPath,
                                // and [3] the id reported back.
                                string[] pairNode = pair.Split(',');
                                long chunkLocation = 0;
                                // An entry whose chunk number does not parse is skipped without an
                                // upload or an error.
                                if (true == long.TryParse(pairNode[0], out chunkLocation)) {
                                    var fileReplacementPath = string.Empty;

                                    // Offset from the 1-based chunk number. Chunk 3 with 4 MiB
                                    // chunks starts at 8 MiB, so chunks can be uploaded in any
                                    // order.
                                    long calculatedStreamPosition = (chunkLocation - 1) * syncS3UploadChuncksModified.ChunkSize;


                                    if (SettingsConfig.ZalrovelDebugEnabled)
                                    {
                                        Log.Debug("Client.API", "UploadFileChunksModified - Progress", "Uploading chunk No: {0}, Chunk File Path: {1}, File: {2}", chunkLocation, pairNode[1], gPath);
                                    }

                                    if (isLargeFile) {
                                        int fileTransferPercentage = (int)((((double)(currentIteratorNumber)) / ((double)syncS3UploadChuncksModified.CopyChunksToBaseList.Count)) * 100);
                                        if (isLargeFile && fileTransferPercentage != fileTransferPercentageComplete) {
                                            fileTransferPercentageComplete = fileTransferPercentage;
                                            Log.Info("Client.API", "UploadFileChunksModified - Progress", "Upload Progress: {0}%, Chunk File Path: {1}, File: {2}", fileTransferPercentageComplete, pairNode[1], gPath);
                                        }
                                    }

                                    // Unlike the new-file path, the start position is computed for
                                    // each chunk instead of taken from the stream.
                                    syncS3UploadDone.Success = S3.UploadFileChunk(this.gFileStream, syncS3UploadChuncksModified.BucketName, pairNode[1], calculatedStreamPosition, syncS3UploadChuncksModified.ChunkSize, diskReadBufferSize, md5Hash, metaDataKeyValues, out fileReplacementPath, out syncS3UploadDone.ErrorMsg);
                                    // A failed upload stops the loop and the done message carries
                                    // the error. The log records whether the file still exists in
                                    // the snapshot.
                                    if (!syncS3UploadDone.Success && !this.gSyncState.Abort) {
                                        //just reset the checksum value which if not match in host will mark the file corrupt using file checksum check
                                        bool isSnapshotStillExists = this.fileSystem.FileExists(gSyncId, gPath);
                                        Log.Error("Client.API", "UploadFileChunksModified", "Error occurred while uploading chunk No: {0}, File Path: {1}, Tried reading file {2} from {3}, File exists in snapshot: {4}", chunkLocation, pairNode[1], gPath, GfileReplacementPath, isSnapshotStillExists);
                                        break;
                                    }
                                    // The returned value must equal the expected value from the
                                    // request before the chunk is reported as "id,value".
                                    if (string.Equals(fileReplacementPath, pairNode[2], StringComparison.OrdinalIgnoreCase)) {
                                        newChunksIDsChecksums.Add(string.Format("{0},{1}", pairNode[3], pairNode[2]));

                                        // Report backup progress on every 25 files to avoid flooding from HOST. 
                                        if ((newChunksIDsChecksums.Count >= MaxChunksToSendProgressUpdate) && (syncS3UploadChuncksModified.CopyChunksToBaseList.IndexOf(pair) != (syncS3UploadChuncksModified.CopyChunksToBaseList.Count - 1)) && !gSyncState.Abort) {
                                            // The list is copied because it is cleared on the next
                                            // line.
                                            syncS3ChunksProgressUpdate.ChunkFileIDsAndChecksum = new List<string>(newChunksIDsChecksums);
                                            newChunksIDsChecksums.Clear();
                                            if (!this.gConn.Send(syncS3ChunksProgressUpdate)) {
                                                Log.Error("Client.API", "UploadFileChunksModified Failed", "Send Chunks Progress Update Message Failed. File {0} from {1}, Error: {2}", gPath, GfileReplacementPath, syncS3UploadDone.ErrorMsg);
                                            }
                                        }
                                    }
                                    else {
                                        // A mismatch fails the whole upload at this chunk, and the
                                        // later chunks are not uploaded.
                                        Log.Error("Client.API", "UploadFileChunksModified", "Checksums of modified chunk didn't match. File Path: {0}, Chunk Number: {1}, Chunk upload path: {2}, Expected: {3}, Actual: {4}, ReplacementPath: {5}", gPath, pairNode[0], pairNode[1], pairNode[2], fileReplacementPath, GfileReplacementPath);
                                        syncS3UploadDone.Success = false;
                                        syncS3UploadDone.ErrorMsg = "Upload file failed. Modified chunks checksum didn't match.";
                                        break;
                                    }
                                }

                                currentIteratorNumber++;
                            }
                        }
                    }
                    else {
                        syncS3UploadDone.Success = false;
                        syncS3UploadDone.ErrorMsg = "Unable to access file to sync. Error: File open failed. ";
                    }

                    //Bahamut Enhancement - Target folder and Source files are same, skipping upload just create empty packt+ latest total checksum
                    if (syncS3UploadDone.Success) {
                        // The whole-file checksum is echoed from the request, which is what the
                        // list step computed.
                        syncS3UploadDone.LatestFileChecksum = syncS3UploadChuncksModified.LatestFileChecksum;
                        // Holds only the pairs not already sent in progress batches.
                        syncS3UploadDone.S3FileIDsAndChecksums = newChunksIDsChecksums; //modified chunks uploaded to base goes here!
                    }
                }
                catch (Exception exc) {
                    // Exceptions, including a failed archive copy, fail the upload with their
                    // text.
                    syncS3UploadDone.Success = false;
                    syncS3UploadDone.ErrorMsg = "Unable to access file to sync. Error: " + exc.Message;
                }

                if (SettingsConfig.ZalrovelDebugEnabled) {

                    if (null != swClientFileTransfer) {
                        swClientFileTransfer.Stop();
                    }

                    Log.Debug("Client.API", "S3 Existing File Sync (In Chunks), Transfer - END",
                        "{0}. File Path: {1}, File Transfer Time: {2} Seconds",
                        (syncS3UploadDone.Success ? "Success" : "Failed. Error: " + syncS3UploadDone.ErrorMsg), gPath, (null != swClientFileTransfer ? (swClientFileTransfer.ElapsedMilliseconds / 1000.0).ToString() : "")
                    );
                }
            }
            else {
                syncS3UploadDone.Success = false;
                syncS3UploadDone.ErrorMsg = "Fake failure for testing icons. Existing file sync.";
            }

            // Nothing is sent after an abort.
            if (!this.gSyncState.Abort) {
                if (!syncS3UploadDone.Success) {
                    Log.Error("Client.API", "UploadFileChunksModifed Failed", "Tried reading file {0} from {1}, Error: {2}", gPath, GfileReplacementPath, syncS3UploadDone.ErrorMsg);
                }

                Log.Info("Client.API", "Chunks Backup - Uploading modified chunks - END", "File Path: {0}", gPath);
                // The send result is not checked here.
                this.gConn.Send(syncS3UploadDone);
            } else {
                Log.Info("Client.API", "UploadFileChunksModifed", "Aborting file upload. SyncId: {0}, File: {1}", gSyncId, gPath);
            }

            // Shuts down with an empty message whatever the upload outcome.
            this.shutdown(this.gOffset, "");
        }

        #region delete operations

        /// <summary>
        /// Acknowledges a delete request for a file of a backup profile.
        /// </summary>
        /// <param name="m"></param>
        private void DeleteFileS3ByClient(SMsgTransport m) {
            // Only acknowledges the request. No S3 call is made, and the reply's Success is true
            // whenever it is sent.
            var clientCmdId = this.eventQ.QueueId;
            var syncS3UploadDone = new SyncS3DeleteDone();
            syncS3UploadDone.TargetId = clientCmdId;
            syncS3UploadDone.Success = true;

            var syncS3DeleteFile = new SyncS3DeleteFileByClient();
            syncS3DeleteFile.Deserialize(m.Payload);
            string filepath = syncS3DeleteFile.FullPath;
            string profileName = syncS3DeleteFile.ProfileName;

            Log.Info(SettingsConfig.ZalrovelDebugEnabled, "BackupFileThread", "DeleteFileS3", "Delete file:{0} for Profile:{1}", filepath, profileName);    

            // Without an abort, the acknowledgement goes out; a failed send is only logged.
            if (!this.gSyncState.Abort) {
                if (!this.gConn.Send(syncS3UploadDone)) {
                    Log.Error("Client.API", "DeleteFileS3ByClient Failed", "Send Message Failed File:{0} for Profile:{1}", filepath, profileName);
                }
            } else {
                Log.Info("Client.API", "DeleteFileS3ByClient", "Aborting file Delete. SyncId: {0}, File: {1}", gSyncId, gPath);
            }

            // Ends the operation like every upload handler, with an empty message.
            this.shutdown(this.gOffset, "");
        }
        #endregion


        /// <summary>
        /// Matcher callback. It returns -1 until openFile has set the size.
        /// </summary>
        private long getFileLength() {
            return this.gFileSize;
        }

        /// <summary>
        /// Matcher and send-path reader. It seeks only when the requested offset differs from
        /// gOffset, so sequential reads need no seek.
        /// </summary>
        private byte[] readFile(long offset, int length) {
            if (this.gOffset != offset) {
                this.gOffset = this.gFileStream.Seek(offset, SeekOrigin.Begin);
            }
            // A seek that lands anywhere other than the requested offset reports a skip.
            if (this.gOffset != offset) {
                this.skipFile(this.gOffset, "Error seeking to offset");
            }

            byte[] b = null;
            try {
                // A read failure reports a skip that includes the offset and the exception text; b
                // stays null.
                b = fileSystem.ReadStream(gFileStream, length);
            }
            catch (Exception ex) {
                this.skipFile(this.gOffset, "Error reading file at " + Formatting.BytesToString(offset, true) + ": " + ex.Message);
            }
            // gOffset moves by the requested length. processSendFile relies on this when it
            // subtracts data.Length to find where a package starts.
            this.gOffset += length;
            return b;
        }

        /// <summary>
        /// Matcher callback for one delta package. Packages counted below the resume target were
        /// delivered in an earlier attempt and are not sent again. With a target of 3, the first
        /// three calls send nothing and the fourth sends.
        /// </summary>
        private void sendPatchPackage(int packageLen, long i, byte[] package) {
            if (this.gPackageResumeCount >= this.gPackageResumeCountTarget) {
                var sfp = new SyncPatchPackage();
                sfp.TargetId = eventQ.QueueId;
                sfp.PackageLength = packageLen;
                sfp.I = i;
                sfp.Data = package;
                this.gConn.Send(sfp);
            }
            // The counter grows on every call, sent or not, so that it stays aligned with the
            // matcher's package sequence.
            this.gPackageResumeCount++;
        }

        /// <summary>
        /// Final matcher callback. It sends the file checksum to the peer and then ends the
        /// operation as a success.
        /// </summary>
        private void sendFileMD5(byte[] crc) {
            var smms = new SyncFileMD5();
            smms.TargetId = eventQ.QueueId;
            smms.Checksum = crc;
            this.gConn.Send(smms);

            this.shutdown(this.gOffset, "");
        }

        /// <summary>
        /// Whole-percent progress. With gFileSize 1000, offset 257 gives 25, and the sync state is
        /// updated only when the percent rises, so at most about 100 updates are made per file.
        /// </summary>
        private void updateProgress(long offset) {
            int prog = (int)(((double)offset / (double)this.gFileSize) * 100.0);
            if (prog > this.gCurrentProgressPercent) { //Only update every percent
                this.gSyncState.UpdateDataItem(this.gPath, offset);
                this.gCurrentProgressPercent = prog;
            }
        }

        /// <summary>
        /// Registers the item and checks the modified time and, for unencrypted files, the size.
        /// For an encrypted file it decrypts a temp copy and uses that copy's size. It then sends
        /// extended info, opens the file and seeks to the offset. Every failure calls skipFile and
        /// returns false.
        /// </summary>
        private bool openFile(long offset, long sizeCheck, DateTime modifiedCheck) {
            // The item is registered before any check, so that a skip or shutdown can report
            // against gPath.
            this.gSyncState.AddDataItem(this.gPath, sizeCheck, modifiedCheck);
            if (offset != 0) {
                this.updateProgress(offset);
            }

            //Determine if the file is encrypted
            var path = this.gPath;
            var sid = this.gSyncId;
            FsFileInfo fileAtt = null;

            try {
                //Get the file attributes on the snapshot
                //We need to modify it if its encrypted
                fileAtt = this.fileSystem.GetFileAttibutes(this.gSyncId, this.gPath);

                if (fileAtt != null) {
                    // Only the Encrypted attribute bit is tested.
                    var encrypted = (fileAtt.Attribs & FileAttributes.Encrypted) != 0;
                    var storeSize = (long)-1;
                    this.gFileSize = sizeCheck;
                    // The modified time must always match, while the size is compared only for
                    // files without the Encrypted attribute. The skip message names which check
                    // failed.
                    if (fileAtt.Modified != modifiedCheck || (!encrypted && fileAtt.Size != sizeCheck)) // File has changed
                    {
                        this.skipFile(offset, "File changed during sync - " + (fileAtt.Modified != modifiedCheck ? "Modified time changed" : "Size different"));
                        return false;
                    }
                    // The file is decrypted into a temp path and read with sync id -1. The copy's
                    // size becomes gFileSize and is reported as the store size.
                    if (encrypted) {
                        path = this.fileSystem.CreateTempFilePath();
                        this.fileSystem.CopyEncrypted(this.gSyncId, this.gPath, path, true);
                        sid = -1;
                        storeSize = this.fileSystem.GetFileAttibutes(sid, path).Size;
                        this.gFileSize = storeSize;
                        // Recorded so that closeFile deletes the decrypted copy.
                        this.gTempFile = path;
                    }
                    // A storeSize of -1 leaves the store-size entry out of the extended info.
                    this.sendFileExtInfo(fileAtt.Attribs, storeSize, fileAtt.Created);
                }
                else {
                    this.skipFile(offset, "Could not get file attibutes");
                    return false;
                }

            }
            catch (Exception ex) {
                this.skipFile(offset, ex.Message);
                return false;
            }

            try {
                var fileMapping = "";

                // Opens the snapshot file, or the decrypted copy with sid -1.
                this.gFileStream = fileSystem.OpenFileForRead(sid, path, out fileMapping, out gTempPath);

                if (null != this.gFileStream) {
                    this.gOffset = offset;
                    // Seeks only when resuming; a seek that lands elsewhere skips the file.
                    if (this.gOffset > 0 && this.gFileStream.Seek(offset, SeekOrigin.Begin) != offset) {
                        this.skipFile(offset, "Could not seek to offset");
                        return false;
                    }
                    return true;
                }

                this.skipFile(offset, "Could not open file for read: " + path);
                return false;
            }
            catch (Exception ex) {
                this.skipFile(offset, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Send Extended Information about the file
        /// </summary>
        /// <param name="attribs"></param>
        /// <param name="storeSize"></param>
        public void sendFileExtInfo(FileAttributes attribs, long storeSize, DateTime created) {
            // Sends the attributes as an Int32 and the creation time as ticks, plus the store size
            // when one is known.
            var extInfo = new SyncExtendedInfo();
            extInfo.TargetId = eventQ.QueueId;
            extInfo.Info.Add(SyncExtendedInfo.EnumParameter.FileAttributes, new SyncExtendedInfo.PValue((Int32)attribs));
            extInfo.Info.Add(SyncExtendedInfo.EnumParameter.FileCreated, new SyncExtendedInfo.PValue(created.Ticks));
            if (storeSize != -1) {
                extInfo.Info.Add(SyncExtendedInfo.EnumParameter.XDSStoreSize, new SyncExtendedInfo.PValue(storeSize));
            }
            this.gConn.Send(extInfo);
        }

        /// <summary>
        /// Tells the peer the file was skipped and then shuts down with the same message, which
        /// makes DataItemDone's success argument false when the message is non-empty.
        /// </summary>
        public void skipFile(long pos, String message) {
            var ssf = new SyncSkipFile();
            ssf.TargetId = eventQ.QueueId;
            ssf.Message = message;
            this.gConn.Send(ssf);
            this.shutdown(pos, message);
        }

        /// <summary>
        /// The first call closes the file and reports the item with success meaning an empty
        /// message. Later calls only repeat eventQ.Shutdown(false).
        /// </summary>
        private void shutdown(long pos, string message) {
            if (!this.gShutdown) {
                this.closeFile();
                this.gSyncState.DataItemDone(this.gPath, pos, (message == ""), message);
            }
            this.eventQ.Shutdown(false);
            this.gShutdown = true;
        }

        /// <summary>
        /// Closes the stream and deletes any temp copy and temp path, passing sync id -97. Delete
        /// errors are logged and do not stop cleanup.
        /// </summary>
        private void closeFile() {
            if (this.gFileStream != null) {
                this.gFileStream.Close();
                this.gFileStream = null;
            }
            if (this.gTempFile != null) {
                try {
                    this.fileSystem.DeleteFile(-97, this.gTempFile);
                }
                catch (Exception ex) {
                    Log.Exception("Delete Temp File", ex);
                }
            }
            // An empty or one-character temp path is not deleted.
            if (this.gTempPath != null && this.gTempPath.Length > 1) {
                try {
                    this.fileSystem.DeleteFile(-97, this.gTempPath);
                }
                catch (Exception ex) {
                    Log.Exception("Delete Temp CopyFile", ex);
                }
            }
        }

        /// <summary>
        /// Matcher callback. It reports abort when the queue has stopped or the sync state is
        /// aborting.
        /// </summary>
        private bool checkAbort() {
            return !this.eventQ.Running || this.gSyncState.Abort;
        }
    }
}
