/*
 * Restores one file to local disk on a worker that drains a message queue until the sync's abort
 * event fires or the queue is stopped. There are three routes. In the full-transfer route,
 * packages are written straight to the target, or to a temp file for encrypted files, under a
 * running MD5. In the delta route, an existing file is checksummed through GenerateFile, and patch
 * tokens rebuild it into a temp file that replaces the original after a whole-file MD5 check. In
 * the storage routes, one message downloads the whole object or its chunks and a done reply is
 * sent. Fields hold the path, offset, size, streams and temp path across messages, and shutdown
 * closes streams, reports the item and deletes any leftover temp file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using MeltaLio.Common;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Machine.Sync;
using MeltaLio.Client.Api.Config;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Sync;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine.DataInterfaces;
using System.Security.AccessControl;
using System.Diagnostics;

namespace MeltaLio.Client.Api.Sync.File
{
    /// <summary>
    /// One instance serves one restore operation. The queue id is the operation id, and it is
    /// stamped as TargetId and SyncOpId on every message this class sends.
    /// </summary>
    public class RestoreFileThread : SyncOperationThread
    {
        /// <summary>
        /// Passed to every fileSystem call alongside the paths.
        /// </summary>
        private long gSyncId;
        /// <summary>
        /// Has two uses: it is the destination when writing in place, and it is the existing file
        /// opened for reading in the delta route.
        /// </summary>
        private Stream gFileStream;
        /// <summary>
        /// When non-null, incoming packages go here instead of gFileStream. Its presence also
        /// selects the replace-via-temp branch at the end of processSyncFilePackage.
        /// </summary>
        private FileStream gTempFileStream;
        /// <summary>
        /// Set by openTempFile and also filled through OpenFileForRead's out parameter. Whatever
        /// file it names when shutdown runs is deleted.
        /// </summary>
        private string gTempFilePath;
        private string gPath;
        /// <summary>
        /// Divisor for progress percentages. It is -1 until an init or storage message supplies the
        /// real size.
        /// </summary>
        private long gFileSize;
        /// <summary>
        /// Running count of bytes written. It starts from the init offset, or is reset by
        /// openFileWrite, and is passed to shutdown as the final position.
        /// </summary>
        private long gOffset;
        private DateTime gRestoreDate;
        private SyncState.Sync gSyncState;
        /// <summary>
        /// Lets shutdown report the data item only once, since a skip followed by Start's final
        /// shutdown reaches it twice.
        /// </summary>
        private bool gShutdown;
        /// <summary>
        /// Last whole percent reported. Updates are pushed only when this value rises, so the sync
        /// state receives at most about one call per percent.
        /// </summary>
        private int gCurrentProgressPercent;

        /// <summary>
        /// Created by writeChecksumHeader. sendChecksums relies on the header having been written
        /// first.
        /// </summary>
        private List<SyncChecksums> gCheckSumSendBuffer;
        /// <summary>
        /// Only the Encrypted flag is consulted. It picks the temp-file full transfer and the
        /// CopyEncrypted finish.
        /// </summary>
        private FileAttributes gAttributes;
        private FileSystemApi fileSystem;
        private GenerateFile gGenerator;
        /// <summary>
        /// Created only on the full-transfer route. processSyncFilePackage feeds every package into
        /// it.
        /// </summary>
        private MD5 gMD5;

        public RestoreFileThread(Channel.Connection c, FileSystemApi fs, long sId, int opId, SyncState.Sync dsSync)
            : base(c)
        {
            eventQ.QueueId = opId;
            gSyncId = sId;
            gSyncState = dsSync;
            fileSystem = fs;
            // Negative size marks "not yet known" until a message sets it.
            gFileSize = -1;
        }

        public override void Start()
        {
            // Index 0 is the abort event. When both handles are signalled WaitAny returns the
            // lowest index, so an abort wins over pending messages.
            WaitHandle[] events = new WaitHandle[2];
            events[0] = gSyncState.AbortEvent;
            events[1] = eventQ.WaitEvent;

            // Handlers that finish call shutdown, which stops the queue with
            // eventQ.Shutdown(false).
            while (eventQ.Running)
            {
                if (WaitHandle.WaitAny(events) == 0)
                    break;

                object o = null;
                // One signal may cover several queued items, so the inner loop keeps taking items
                // until the queue returns null.
                do
                {
                    o = eventQ.GetNextItem();
                    if (o != null)
                    {
                        SMsgTransport msg = o as SMsgTransport;

                        // Message types not listed are dropped silently.
                        switch (msg.MsgType)
                        {
                            case EnumMsgType.RestoreFileInit:
                                processRestoreFileInit(msg);
                                break;
                            case EnumMsgType.SyncFilePackage:
                                processSyncFilePackage(msg);
                                break;
                            case EnumMsgType.SyncPatchPackage:
                                processPatchPackage(msg);
                                break;
                            case EnumMsgType.SyncFileMD5:
                                processFileMD5(msg);
                                break;
                            case EnumMsgType.SyncSkipFile:
                                processSkipFile(msg);
                                break;
                            case EnumMsgType.RestoreFromS3ByClient:
                                processRestoreFromS3ByClient(msg);
                                break;
                            case EnumMsgType.RestoreFromS3InChunks:
                                processRestoreFromS3InChunks(msg);
                                break;
                            default:
                                break;
                        }
                    }
                }
                while (o != null);
            }
            // A file not yet reported when an abort ends the loop is reported as failed.
            shutdown(gOffset, gSyncState.Abort ? "Sync aborted" : "");
            // Passing true here, unlike the false used inside shutdown, is the final teardown of
            // the queue after the loop has exited.
            eventQ.Shutdown(true);
        }

        /// <summary>
        /// Starts a restore by recording path, offset, date, size and attributes from the init
        /// message and registering the data item. It then chooses between the delta route, for an
        /// existing non-encrypted file, and the full-transfer route.
        /// </summary>
        private void processRestoreFileInit(SMsgTransport m)
        {
            int syncOpId = eventQ.QueueId;
            RestoreFileInit msg = new RestoreFileInit();
            msg.Deserialize(m.Payload);

            gPath = msg.FullPath;
            gOffset = msg.Offset;
            gRestoreDate = msg.ModifiedDate;
            gFileSize = msg.FileSize;
            gAttributes = msg.Attributes;
            gSyncState.AddDataItem(gPath, gFileSize, gRestoreDate);
            updateProgress(gOffset);

            // The encrypted flag forces the full-transfer route even when the file exists. The
            // data lands in a temp file and is later copied with CopyEncrypted.
            bool doEncryptedFileRestore = (gAttributes & FileAttributes.Encrypted) != 0;

            // Delta route: the existing file is read as the basis, the rebuilt file goes to a temp
            // file, and the peer answers the checksums with patch packages and a final MD5.
            if (fileSystem.FileExists(gSyncId, gPath) && !doEncryptedFileRestore)
            {
                // openFileRead also sets gTempFilePath through its out parameter. The openTempFile
                // call below then replaces that value.
                if (openFileRead(0))
                {
                    // The basis length tells the generator how many blocks to checksum.
                    long sFileSize = gFileStream.Length;

                    openTempFile();
                    // Wiring for the generator: rebuilt bytes go to writeToTempFile, basis bytes
                    // come from readFileBytes, and errors go to skipFile. Checksums leave through
                    // writeChecksumHeader and sendChecksums, and checkAbort is polled to stop
                    // early.
                    gGenerator = new GenerateFile(
                        sFileSize,
                        writeToTempFile,
                        readFileBytes,
                        skipFile,
                        null,
                        writeChecksumHeader,
                        sendChecksums,
                        checkAbort);
                    gGenerator.GenerateChecksums();
                }
                else
                {
                    skipFile(0, "Could not open file: " + gPath);
                }
            }
            else
            {
                // Encrypted files are received into a temp file; other files are created in place
                // from offset 0. openFileWrite(0) resets gOffset to 0, so a non-encrypted init
                // with offset 5000 still requests data from 0, while the encrypted path keeps
                // 5000.
                if (doEncryptedFileRestore ? openTempFile() : openFileWrite(0))
                {

                    // Asks the peer to start sending SyncFilePackage messages from gOffset. The
                    // empty FullPath is sent as is.
                    SyncSendFile sendMsg = new SyncSendFile();
                    sendMsg.FullPath = "";
                    sendMsg.ModifiedDate = gRestoreDate;
                    sendMsg.Offset = gOffset;
                    sendMsg.TargetId = syncOpId;
                    sendMsg.SyncOpId = syncOpId;
                    gConn.Send(sendMsg);

                    // A fresh hash per file. Each package is fed in, and the final package's MD5
                    // is compared against it.
                    gMD5 = System.Security.Cryptography.MD5.Create();
                }
                else
                {
                    skipFile(0, "Could not create file: " + gPath);
                }
            }
        }

        /// <summary>
        /// Handles a single-message restore that downloads the object from S3 storage. It either
        /// replaces an existing file through a temp file or writes a new one, or it decrypts into
        /// place when the data is encrypted on disk. A RestoreFromS3Done reply is always sent,
        /// since exceptions are folded into the response, and shutdown follows.
        /// </summary>
        private void processRestoreFromS3ByClient(SMsgTransport m)
        {
            int syncOpId = eventQ.QueueId;
            RestoreFromS3Done response = new RestoreFromS3Done();
            response.TargetId = syncOpId;
            // Defaults to failure, so any branch that does not set it reports failure.
            response.Success = false;
            Stopwatch stopwatch = null;
            try
            {
                RestoreFromS3ByClient msg = new RestoreFromS3ByClient();
                msg.Deserialize(m.Payload);
                gPath = msg.DestPathToRestore;
                gRestoreDate = msg.ModifiedDate;
                gFileSize = msg.Size;
                // The storage routes never advance gOffset, so shutdown at the end receives 0 as
                // the position.
                gOffset = 0;
                if(SettingsConfig.ZalrovelDebugEnabled)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                    Log.Debug("Client.API", "S3 Restore File - START", "File Path: {0}, Size: {1}", gPath, gFileSize);
                }

                gSyncState.AddDataItem(gPath, gFileSize, gRestoreDate);
                updateProgress(gOffset);

                bool useHttp = false;
                // When parsing fails, httpCheck is false, so a value such as "yes" leaves plain
                // HTTP off.
                bool.TryParse(msg.S3UseHttp, out bool httpCheck);
                if(httpCheck)
                {
                    useHttp = httpCheck;
                }

                bool forcePathStyle = false;
                if(bool.TryParse(msg.S3ForcePathStyle, out bool forcePathCheck))
                {
                    forcePathStyle = forcePathCheck;
                }

                Dictionary<string, string> encryptionKeyValue = new Dictionary<string, string>();
                // An encryption type of "0" means no encryption parameters are sent. A null type
                // throws here and is caught below as a failed restore.
                if (!msg.EncryptionType.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    encryptionKeyValue.Add("Encryption_Method", msg.EncryptionType);
                    encryptionKeyValue.Add("Encryption_Key", msg.EncryptionKey);
                }

                AmazonS3Api amazonS3Api = new AmazonS3Api(msg.S3StorageURL, msg.S3StorageKey, msg.S3StorageSecret, msg.S3RegionEndPoint, useHttp, forcePathStyle);
                string errorMsg = string.Empty;

                // Not encrypted on disk: the download goes into a .NET stream. An existing file is
                // only replaced after the download succeeds.
                if (!msg.EncryptedOnDisk)
                {
                    if (fileSystem.FileExists(gSyncId, gPath))
                    {
                        // sendSkipMsg is false because the storage routes report failure through
                        // the response, not through a SyncSkipFile.
                        if (openTempFile(false))
                        {
                            if (amazonS3Api.DownloadFile(gTempFileStream, msg.BucketName, msg.S3FileSrcPath, encryptionKeyValue, out errorMsg))
                            {
                                // The temp stream is closed first so its data is flushed and the
                                // handle released before the date is set and the file moved.
                                closeTempFile();
                                fileSystem.ChangeFileModified(gTempFilePath, gRestoreDate);
                                // The ACL is copied while the original still exists. After
                                // DeleteFile below there would be no source to copy from.
                                setAccessControl(gPath, gTempFilePath);
                                fileSystem.DeleteFile(gSyncId, gPath);
                                fileSystem.MoveFile(gSyncId, gTempFilePath, gPath);
                                updateProgress(msg.Size);
                                // Success is judged by the target existing after the move, because
                                // DeleteFile and MoveFile return nothing here.
                                response.Success = fileSystem.FileExists(gSyncId, gPath);
                                if (!response.Success)
                                {
                                    response.ErrorMsg = "Restore failed. Failed to move downloaded file from temp location to destination folder.";
                                }
                            }
                            else
                            {
                                response.ErrorMsg = "Restore failed. " + errorMsg;
                            }
                            
                        }
                        else
                        {
                            response.ErrorMsg = "Restore failed. Temp file creation failed.";
                        }
                    }
                    else
                    {
                        // There is no original to protect, so the download writes directly into
                        // the newly created target.
                        if (openFileWrite(0, false))
                        {
                            if (amazonS3Api.DownloadFile(gFileStream, msg.BucketName, msg.S3FileSrcPath, encryptionKeyValue, out errorMsg))
                            {
                                closeFile();
                                fileSystem.ChangeFileModified(gPath, gRestoreDate);
                                updateProgress(msg.Size);
                                response.Success = true;
                            }
                            else
                            {
                                response.ErrorMsg = "Restore failed. " + errorMsg;
                            }
                        }
                        else
                        {
                            response.ErrorMsg = "Restore failed. Open file in write mode failed.";
                        }
                    }
                }
                else
                {                    
                    // Encrypted on disk: the object is read as a stream and written through
                    // CopyDecrypted. The using block disposes the stream on every branch.
                    using (var strm = amazonS3Api.GetDownloadFileStream(msg.BucketName, msg.S3FileSrcPath, encryptionKeyValue, out errorMsg))
                    {
                        // Both a non-null stream and an empty error string are required before
                        // anything on disk is touched.
                        if (strm != null && string.IsNullOrEmpty(errorMsg))
                        {
                            if (fileSystem.FileExists(gSyncId, gPath))
                            {
                                bool isExceptionOccurred = false;
                                // The temp path only names a backup location. BackupEncryptedFile
                                // is what fills it with the original.
                                string tempOriginalFile = getTempFile();
                                fileSystem.BackupEncryptedFile(gPath, tempOriginalFile);
                                try
                                {
                                    // The original must be removed before CopyDecrypted writes the
                                    // new content at the same path.
                                    fileSystem.DeleteFile(gSyncId, gPath);
                                    response.Success = fileSystem.CopyDecrypted(gSyncId, gPath, strm, out errorMsg);

                                    if (response.Success && fileSystem.FileExists(gSyncId, gPath))
                                    {
                                        fileSystem.ChangeFileModified(gPath, gRestoreDate);
                                        // The ACL comes from the backup because the original path
                                        // was deleted above.
                                        setAccessControl(tempOriginalFile, gPath);
                                        updateProgress(msg.Size);
                                    }
                                    else
                                    {
                                        response.Success = false;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    response.Success = false;
                                    isExceptionOccurred = true;
                                    Log.Exception(string.Format("Encrypted file restore failed. Path: {0}, Size: {1}", gPath, gFileSize), ex);
                                }

                                // Covers both a thrown exception and a false or missing result, so
                                // the partial target is always replaced by the backup.
                                if (isExceptionOccurred || !response.Success)
                                {
                                    response.ErrorMsg = "Restore failed. Failed to downloaded encrypted file.";

                                    // Recover original file.
                                    fileSystem.DeleteFile(gSyncId, gPath);
                                    fileSystem.RestoreEncryptedFile(tempOriginalFile, gPath);
                                    Log.Info("Client.API", "processRestoreFromS3ByClient", "Recovered original file from temp location due to restore failure. Path: {0}, Size: {1}",  gPath, gFileSize);
                                }

                                // The backup is deleted whether the restore succeeded or was
                                // rolled back.
                                fileSystem.DeleteFile(gSyncId, tempOriginalFile);
                            }
                            else
                            {
                                // The new-file branch has no backup. A failed CopyDecrypted leaves
                                // Success false with whatever ErrorMsg was set before.
                                response.Success = fileSystem.CopyDecrypted(gSyncId, gPath, strm, out errorMsg);

                                if (response.Success)
                                {
                                    fileSystem.ChangeFileModified(gPath, gRestoreDate);
                                    updateProgress(msg.Size);
                                    response.Success = fileSystem.FileExists(gSyncId, gPath);
                                    if (!response.Success)
                                    {
                                        response.ErrorMsg = "Restore failed. Failed to download file to destination folder";
                                    }
                                }                                
                            }
                        }
                        else
                        {
                            response.ErrorMsg = "Restore failed. " + errorMsg;
                        }
                    }                    
                }                           
            }
            catch (Exception ex)
            {
                // Any exception, including bad message fields, becomes a failure response, so the
                // peer still gets a reply.
                response.Success = false;
                response.ErrorMsg = "Restore failed. Error: " + ex.Message;
            }

            if (SettingsConfig.ZalrovelDebugEnabled)
            {
                if (stopwatch != null)
                    stopwatch.Stop();
                // Elapsed milliseconds are divided by 1000.0 to give seconds, so 2500 ms logs as
                // "2.5". The null check covers a stopwatch that was never started.
                Log.Debug("Client.API", "S3 Restore File - END", "{0}. File Path: {1}, File Transfer time: {2} Seconds", response.Success ? "Success" : "Failed. Error: " + response.ErrorMsg, gPath, stopwatch != null ? (stopwatch.ElapsedMilliseconds / 1000.0).ToString() : "");
            }
            
            if (!response.Success)
            {
                Log.Error("Client.API", "processRestoreFromS3ByClient Failed", "File Path: {0}, Error: {1}", gPath, response.ErrorMsg);
            }

            // The reply is sent before shutdown so the peer hears the result before the queue
            // stops.
            gConn.Send(response);
            shutdown(gOffset, "");
        }

        /// <summary>
        /// Copies the security descriptor of srcFile onto destFile. Failures are only logged, so a
        /// restore never fails because of ACLs.
        /// </summary>
        private void setAccessControl(string srcFile, string destFile)
        {
            try
            {
                FileSecurity fileSecurity = System.IO.File.GetAccessControl(srcFile);
                // Disables inheritance
                fileSecurity.SetAccessRuleProtection(true, true);
                System.IO.File.SetAccessControl(destFile, fileSecurity);         
            }
            catch (Exception ex)
            {
                Log.Exception(string.Format("Failed to set AccessControl. srcFile:{0}, destFile:{1}",  srcFile,  destFile), ex);
            }
        }

        /// <summary>
        /// Same flow as the single-object storage restore, but the object is stored as chunks
        /// listed with per-chunk checksums. There is no encrypted-on-disk branch here, and a
        /// RestoreFromS3InChunksDone reply is always sent before shutdown.
        /// </summary>
        private void processRestoreFromS3InChunks(SMsgTransport m)
        {
            int syncOpId = eventQ.QueueId;
            RestoreFromS3InChunksDone response = new RestoreFromS3InChunksDone();
            response.TargetId = syncOpId;
            response.Success = false;
            Stopwatch stopwatch = null;
            try
            {
                RestoreFromS3InChunks msg = new RestoreFromS3InChunks();
                msg.Deserialize(m.Payload);
                gPath = msg.DestPathToRestore;
                gRestoreDate = msg.ModifiedDate;
                gFileSize = msg.Size;
                gOffset = 0;
                if (SettingsConfig.ZalrovelDebugEnabled)
                {
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                    Log.Debug("Client.API", "S3 Restore File From Chunks - START", "File Path: {0}, Size: {1}", gPath, gFileSize);
                }

                gSyncState.AddDataItem(gPath, gFileSize, gRestoreDate);
                updateProgress(gOffset);

                bool useHttp = false;
                bool.TryParse(msg.S3UseHttp, out bool httpCheck);
                if (httpCheck)
                {
                    useHttp = httpCheck;
                }

                bool forcePathStyle = false;
                if (bool.TryParse(msg.S3ForcePathStyle, out bool forcePathCheck))
                {
                    forcePathStyle = forcePathCheck;
                }

                AmazonS3Api amazonS3Api = new AmazonS3Api(msg.S3StorageURL, msg.S3StorageKey, msg.S3StorageSecret, msg.S3RegionEndPoint, useHttp, forcePathStyle);

                string errorMsg = string.Empty;

                Dictionary<string, string> chunkPathChecksumMap = new Dictionary<string, string>();
                if(msg.S3ChunkPathsAndChecksums != null)
                {
                    // Each entry is "path,checksum". For example, "x/part1,abc" maps key "x/part1"
                    // to "abc". An entry without a comma, or a repeated path, throws inside the
                    // try and is reported as a failed restore.
                    foreach(string chunkPathAndChecksum in msg.S3ChunkPathsAndChecksums)
                    {
                        string[] splitPathAndChecksum = chunkPathAndChecksum.Split(',');
                        chunkPathChecksumMap.Add(splitPathAndChecksum[0], splitPathAndChecksum[1]);
                    }
                }

                // Read from configuration for each message and handed to the chunked download as
                // its buffer size.
                int diskReadBufferSize = SettingsConfig.DiskReadBufferSize;

                Dictionary<string, string> encryptionKeyValue = new Dictionary<string, string>();
                if (!msg.EncryptionType.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    encryptionKeyValue.Add("Encryption_Method", msg.EncryptionType);
                    encryptionKeyValue.Add("Encryption_Key", msg.EncryptionKey);
                }

                Log.Info("Chunks Restore", "Client.API", "Restore File Path: {0}, Total Chunks: {1}, File size: {2}", gPath, msg.TotalChunks, gFileSize);

                if (fileSystem.FileExists(gSyncId, gPath))
                {
                    if (openTempFile(false))
                    {
                        // The whole-file checksum is passed along with the per-chunk ones for the
                        // download to check.
                        if (amazonS3Api.DownloadFileFromChunks(gTempFileStream, msg.BucketName, chunkPathChecksumMap, diskReadBufferSize, msg.FileChecksum, encryptionKeyValue, out errorMsg))
                        {
                            closeTempFile();
                            fileSystem.ChangeFileModified(gTempFilePath, gRestoreDate);
                            // As in the single-object route, the ACL is copied before the original
                            // is deleted.
                            setAccessControl(gPath, gTempFilePath);
                            fileSystem.DeleteFile(gSyncId, gPath);
                            fileSystem.MoveFile(gSyncId, gTempFilePath, gPath);
                            updateProgress(msg.Size);
                            response.Success = fileSystem.FileExists(gSyncId, gPath);
                            if (!response.Success)
                            {
                                response.ErrorMsg = "Restore failed.";
                            }
                        }
                        else
                        {
                            response.ErrorMsg = "Restore failed. " + errorMsg;
                        }
                    }
                    else
                    {
                        response.ErrorMsg = "Restore failed. Failed to open restore file. Path = " + gPath;
                    }
                }
                else
                {
                    if (openFileWrite(0, false))
                    {
                        if (amazonS3Api.DownloadFileFromChunks(gFileStream, msg.BucketName, chunkPathChecksumMap, diskReadBufferSize, msg.FileChecksum, encryptionKeyValue, out errorMsg))
                        {
                            closeFile();
                            fileSystem.ChangeFileModified(gPath, gRestoreDate);
                            updateProgress(msg.Size);
                            response.Success = true;
                        }
                        else
                        {
                            response.ErrorMsg = "Restore failed. " + errorMsg;
                        }
                    }
                    else
                    {
                        response.ErrorMsg = "Restore failed. Chunks - Open file in write mode failed.";
                    }
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMsg = "Restore failed. Error: " + ex.Message;
            }

            if (SettingsConfig.ZalrovelDebugEnabled)
            {
                if (stopwatch != null)
                    stopwatch.Stop();
                Log.Debug("Client.API", "S3 Restore File From Chunks - END", "{0}. File Path: {1}, File Transfer time: {2} Seconds", response.Success ? "Success" : "Failed. Error: " + response.ErrorMsg, gPath, stopwatch != null ? (stopwatch.ElapsedMilliseconds / 1000.0).ToString() : "");
            }
            
            if (!response.Success)
            {
                Log.Error("Client.API", "processRestoreFromS3InChunks Failed", "File Path: {0}, Error: {1}", gPath, response.ErrorMsg);
            }

            gConn.Send(response);
            shutdown(gOffset, "");
        }

        /// <summary>
        /// Appends one package of the full-transfer route, to the temp file if one is open and
        /// otherwise to the target. A package carrying a non-empty MD5 is the last one; it
        /// finalises the hash, moves or copies the temp file into place, and shuts down.
        /// </summary>
        private void processSyncFilePackage(SMsgTransport m)
        {
            SyncFilePackage msg = new SyncFilePackage();
            msg.Deserialize(m.Payload);
            int dlen = msg.Data.Length;

            // The hash covers every byte received, including bytes whose write then fails.
            gMD5.TransformBlock(msg.Data, 0, msg.Data.Length, null, 0);
            try
            {
                if (gTempFileStream != null)
                {
                    gTempFileStream.Write(msg.Data, 0, dlen);
                }
                else
                {
                    gFileStream.Write(msg.Data, 0, dlen);
                }
            }
            catch (Exception ex)
            {
                skipFile(msg.Offset, "Error writing file: {0}  {1}", gPath, ex.Message);
            }
            gOffset += dlen;
            updateProgress(gOffset);

            //last package in the file containing checksum
            if (msg.MD5 != null)
            {
                // A null or empty MD5 means more packages follow, so nothing is finalised yet.
                if (msg.MD5.Length > 0)
                {
                    string errorMessage = "";
                    // An empty final block completes the hash so that Hash can be read.
                    gMD5.TransformFinalBlock(new byte[0], 0, 0);
                    byte[] hash = gMD5.Hash;
                    if (!SyncCommon.ByteEquals(msg.MD5, hash, msg.MD5.Length))
                    {
                        errorMessage = "File Checksum failed - file has errors";
                    }
                    try
                    {
                        // A temp file that failed the checksum replaces nothing; shutdown deletes it.
                        if (gTempFileStream != null && errorMessage == "")
                        {
                            // false keeps the temp file on disk so it can be moved or copied to
                            // the target.
                            closeFiles(false);
                            fileSystem.ChangeFileModified(gTempFilePath, gRestoreDate);

                            //check for existing file that will be replaced
                            if(fileSystem.FileExists(gSyncId, gPath))
                            {
                                fileSystem.DeleteFile(gSyncId, gPath);
                            }
                            else
                            {
                                // No existing target, so the parent folder is created before the
                                // temp file is placed there.
                                string destFolder = PathUtils.GetPath(gPath, Path.DirectorySeparatorChar);
                                if (!fileSystem.FolderExists(gSyncId, destFolder))
                                {
                                    fileSystem.CreateFolder(gSyncId, destFolder);
                                }
                            }
                            if ((gAttributes & FileAttributes.Encrypted) != 0)
                            {
                                // Encrypted files are copied rather than moved. The temp file
                                // stays behind and is deleted by shutdown.
                                fileSystem.CopyEncrypted(gSyncId, gTempFilePath, gPath, false);
                            }
                            else
                            {
                                fileSystem.MoveFile(gSyncId, gTempFilePath, gPath);
                            }
                        }
                        else if (gTempFileStream == null)
                        {
                            closeFiles(true);
                            fileSystem.ChangeFileModified(gPath, gRestoreDate);
                        }
                    }
                    catch (Exception ex)
                    {
                        errorMessage = ex.Message;
                    }
                    // An empty message makes shutdown report success.
                    shutdown(gOffset, errorMessage);
                }
            }
        }

        /// <summary>
        /// Hands patch tokens to the generator, which rebuilds output through readFileBytes and
        /// writeToTempFile. gGenerator exists only after a delta-route init.
        /// </summary>
        private void processPatchPackage(SMsgTransport m)
        {
            SyncPatchPackage msg = new SyncPatchPackage();
            msg.Deserialize(m.Payload);
            gGenerator.ProcessTokenPackage(msg.PackageLength, msg.I, msg.Data);
        }

        /// <summary>
        /// Ends the delta route. The generator checks the peer's whole-file MD5 against the rebuilt
        /// data, and on success the temp file replaces the original.
        /// </summary>
        private void processFileMD5(SMsgTransport m)
        {
            SyncFileMD5 msg = new SyncFileMD5();
            msg.Deserialize(m.Payload);

            //validate md5
            if (!gGenerator.ProcessFileMD5(msg.Checksum))
            {
                // skipFile already shuts down. The shutdown below then only re-checks the temp
                // file and stops the queue again, because gShutdown is set.
                skipFile(-1, "Error in data transfer - File checksum incorrect");
            }
            else
            {
                // The temp file is closed but kept so it can be moved over the original.
                closeFiles(false);
                fileSystem.ChangeFileModified(gTempFilePath, gRestoreDate);
                fileSystem.DeleteFile(gSyncId, gPath);
                fileSystem.MoveFile(gSyncId, gTempFilePath, gPath);
            }
            shutdown(gOffset, "");
        }

        private void processSkipFile(SMsgTransport m)
        {
            SyncSkipFile msg = new SyncSkipFile();
            msg.Deserialize(m.Payload);
            // The peer's reason becomes the failure message, and a non-empty message is reported
            // as unsuccessful.
            shutdown(gOffset, msg.Message);
        }

        /// <summary>
        /// Generator callback that reads basis bytes at an absolute offset. It seeks only when the
        /// stream is elsewhere, and returns null after a skip on error.
        /// </summary>
        private byte[] readFileBytes(long offset, int length)
        {
            byte[] bytes = null;

            if (gFileStream == null)
            {
                skipFile(offset, "file not open for read");
                return null;
            }

            if (gFileStream.Position != offset)
                gFileStream.Seek(offset, SeekOrigin.Begin);

            try
            {
                bytes = fileSystem.ReadStream(gFileStream, length);
            }
            catch (Exception ex)
            {
                skipFile(offset, "Error reading file {0}", ex.Message);
            }
            return bytes;
        }

        /// <summary>
        /// Generator callback sent once before any checksums. It announces the block count and
        /// lengths and the target size and date, and starts an empty send buffer.
        /// </summary>
        private void writeChecksumHeader(FileSyncStructures.SumStruct sum)
        {
            SyncChecksumHeader header = new SyncChecksumHeader();
            header.SyncOpId = eventQ.QueueId;
            header.TargetId = eventQ.QueueId;
            header.FullPath = gPath;
            header.Count = sum.count;
            header.NewFileSize = gFileSize;
            header.NewModifiedDate = gRestoreDate;
            header.BLength = sum.blength;
            header.S2Length = sum.s2length;
            header.Remainder = sum.remainder;
            gConn.Send(header);
            gCheckSumSendBuffer = new List<SyncChecksums>();
        }

        /// <summary>
        /// Batches block checksums. A set is sent when the buffer reaches MaxChecksumBufferCount or
        /// when last is true, so the final partial batch is always flushed.
        /// </summary>
        private void sendChecksums(uint sum1, byte[] sum2, bool last)
        {
            SyncChecksums checksum = new SyncChecksums();
            checksum.Sum1 = sum1;
            checksum.Sum2 = sum2;

            lock (gCheckSumSendBuffer)
            {
                gCheckSumSendBuffer.Add(checksum);

                if (gCheckSumSendBuffer.Count >= FileSyncConstants.MaxChecksumBufferCount || last)
                {
                    SyncChecksumsSet set = new SyncChecksumsSet();
                    set.TargetId = eventQ.QueueId;
                    set.SyncOpId = eventQ.QueueId;
                    // The array is copied out before Clear so the message keeps its own entries.
                    set.Set = gCheckSumSendBuffer.ToArray();
                    gCheckSumSendBuffer.Clear();

                    gConn.Send(set);
                }
            }
        }

        /// <summary>
        /// Generator callback for rebuilt bytes. It returns false on a write error so the generator
        /// can stop, and otherwise advances gOffset and progress.
        /// </summary>
        private bool writeToTempFile(byte[] data, int offset, int length)
        {
            if (gTempFileStream == null)
            {
                skipFile(gOffset, "Temp file not open");
            }

            try
            {
                gTempFileStream.Write(data, offset, length);
            }
            catch (Exception ex)
            {
                skipFile(gOffset, "Could not write to temp file - {0}", ex.Message);
                return false;
            }
            gOffset += length;
            updateProgress(gOffset);
            return true;
        }

        /// <summary>
        /// Converts bytes done to a whole percent by truncation. For example, 1999 of 2000 bytes
        /// gives 99. The state is updated only when the percent rises, so repeated calls within the
        /// same percent cost nothing.
        /// </summary>
        private void updateProgress(long offset)
        {
            int percent = (int)(((double)offset / (double)gFileSize) * 100d);
            if (percent > gCurrentProgressPercent)
            {
                gSyncState.UpdateDataItem(gPath, offset);
                gCurrentProgressPercent = percent;
            }
        }

        /// <summary>
        /// Creates the parent folder and the target, then seeks to offset for a resume. With
        /// sendSkipMsg false, failures only return false, for callers that report in their own
        /// reply.
        /// </summary>
        private bool openFileWrite(long offset, bool sendSkipMsg = true)
        {
            try
            {
                string p = PathUtils.GetPath(gPath, Path.DirectorySeparatorChar);
                if (!fileSystem.FolderExists(gSyncId, p))
                {
                    fileSystem.CreateFolder(gSyncId, p);
                }
                gFileStream = fileSystem.CreateFileForWrite(gSyncId, gPath);
            }
            catch (Exception ex)
            {
                if (sendSkipMsg)
                {
                    skipFile(offset, "Error opening file: " + gPath + " " + ex.Message);
                }
                return false;
            }

            if (gFileStream != null)
            {
                gOffset = offset;
                // Seek must land exactly on offset. A shorter result means the resume position
                // cannot be reached.
                if (gOffset > 0 && gFileStream.Seek(offset, SeekOrigin.Begin) != offset)
                {
                    if(sendSkipMsg)
                    {
                        skipFile(offset, "Could not seek to offset");
                    }
                    return false;
                }
                return true;
            }
            else
            {
                if(sendSkipMsg)
                {
                    skipFile(offset, "Could not open file");
                }
                return false;
            }
        }

        /// <summary>
        /// Opens the existing file as the delta basis and seeks when the offset is above zero.
        /// Every failure sends a skip, because the delta route has no other reply.
        /// </summary>
        private bool openFileRead(long offset)
        {
            try
            {
                string replacementPath;
                // replacementPath is discarded. The temp path out-value goes straight into
                // gTempFilePath.
                gFileStream = fileSystem.OpenFileForRead(gSyncId, gPath, out replacementPath, out gTempFilePath);
            }
            catch (Exception ex)
            {
                skipFile(offset, "Could not open file for read: " + gPath + " " + ex.Message);
                return false;
            }

            if (gFileStream != null)
            {
                gOffset = offset;
                if (gOffset > 0)
                {
                    if (gFileStream.Seek(offset, SeekOrigin.Begin) != offset)
                    {
                        skipFile(offset, "Could not seek to offset: " + gPath);
                        return false;
                    }
                }
                return true;
            }
            else
            {
                skipFile(offset, "Could not open file for read: " + gPath);
                return false;
            }
        }

        private bool openTempFile(bool sendSkipMsg = true)
        {
            string tmpFile;
            // Draws paths until one does not exist, so an existing file is never overwritten.
            do
            {
                tmpFile = fileSystem.CreateTempFilePath();
            } while (fileSystem.FileExists(gSyncId, tmpFile));

            try
            {
                gTempFileStream = fileSystem.CreateFileForWrite(gSyncId, tmpFile);
                // The path is recorded only after creation succeeds, so shutdown never deletes a
                // file this method did not create.
                gTempFilePath = tmpFile;
            }
            catch (Exception ex)
            {
                if (sendSkipMsg)
                {
                    skipFile(-1, "could not open temp file: " + tmpFile + " " + ex.Message);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same unused-path search as openTempFile, but no file is created. The caller fills the
        /// path, here with a backup.
        /// </summary>
        private string getTempFile()
        {
            string tmpFile = string.Empty;
            do
            {
                tmpFile = fileSystem.CreateTempFilePath();
            } while (fileSystem.FileExists(gSyncId, tmpFile));

            return tmpFile;
        }

        /// <summary>
        /// Formats the message with objs, then delegates to the plain overload.
        /// </summary>
        private void skipFile(long offset, string formattedMsg, params object[] objs)
        {
            skipFile(offset, String.Format(formattedMsg, objs));
        }

        /// <summary>
        /// Tells the peer to stop sending this file, then shuts down locally with pos as the
        /// recorded position.
        /// </summary>
        private void skipFile(long pos, string message)
        {
            SyncSkipFile fileError = new SyncSkipFile();
            fileError.TargetId = eventQ.QueueId;
            fileError.Message = message;
            gConn.Send(fileError);
            shutdown(pos, message);
        }

        /// <summary>
        /// Safe to call more than once. Only the first call closes streams and reports the item, as
        /// successful exactly when message is empty. Every call deletes any remaining temp file and
        /// stops the queue.
        /// </summary>
        private void shutdown(long pos, string message)
        {
            if (!gShutdown)
            {
                closeFiles(true);
                gSyncState.DataItemDone(gPath, pos, message == "", message);
            }

            // Serialises this check-and-delete with any other code that locks the same
            // FileSystemApi instance.
            lock (fileSystem)
            {
                //always remove the temp fiels in case restore operation is aborted before complete
                if (gTempFilePath != null && fileSystem.FileExists(gSyncId, gTempFilePath))
                {
                    fileSystem.DeleteFile(gSyncId, gTempFilePath);
                    gTempFilePath = null;
                }
            }
            
            eventQ.Shutdown(false);
            gShutdown = true;
        }

        /// <summary>
        /// Closes both streams. With deleteTemp true the temp file is removed as well, so
        /// deleteTemp false must be used when the temp file is about to be moved.
        /// </summary>
        private void closeFiles(bool deleteTemp)
        {       
            closeFile();

            if (gTempFileStream != null)
            {
                // The name is read before Close because it is needed after the stream is released.
                string name = gTempFileStream.Name;
                gTempFileStream.Close();
                gTempFileStream = null;
                if (deleteTemp)
                {
                    fileSystem.DeleteFile(gSyncId, name);
                }
            }

        }

        private void closeFile()
        {
            if (gFileStream != null)
            {
                gFileStream.Close();
                gFileStream = null;
            }
        }

        /// <summary>
        /// Closes the temp stream without deleting its file, unlike closeFiles(true), so the
        /// storage routes can still date and move it.
        /// </summary>
        private void closeTempFile()
        {
            if (gTempFileStream != null)
            {
                gTempFileStream.Close();
                gTempFileStream = null;
            }
        }

        /// <summary>
        /// Polled by the generator. Work stops when the queue is no longer running or the sync has
        /// been aborted.
        /// </summary>
        private bool checkAbort()
        {
            return (!eventQ.Running || gSyncState.Abort);
        }
    }
}
