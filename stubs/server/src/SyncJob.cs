// Stand-in for the backup server's control of one backup or restore job: it answers the client's
// SyncStart, takes the job's own connection, collects the folder structure (backup) or picks the
// stored versions (restore), asks for each file in turn through S3 storage, remembers which
// storage key holds which file, and ends the job with SyncDone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Sync;

namespace BackupServerStandIn
{
    public class SyncJob
    {
        private static int gNextId = 1000 + (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 100000) * 10;

        private readonly BackupServer gServer;
        private readonly SyncStart gInfo;
        private readonly char gSep;
        private readonly List<BackedUpFile> gFiles = new List<BackedUpFile>();
        private readonly string gProfileName;
        private Session gConn;
        private int gNext;
        private int gOpId;
        private int gOk;
        private int gFailed;
        private int gNotFound;
        private bool gDone;

        public int ControllerId { get; }
        public long SyncId { get; }
        public long MachineId { get; }
        public bool IsRestore => gInfo.SyncAction == EnumSyncAction.Restore;
        public string BasePath => gInfo.BasePath;

        public static int NewId() => Interlocked.Increment(ref gNextId);

        public SyncJob(BackupServer server, long machineId, SyncStart info, string profileName)
        {
            gServer = server;
            gInfo = info;
            MachineId = machineId;
            gProfileName = profileName ?? "";
            ControllerId = NewId();
            SyncId = NewId();
            char sep = PathUtils.GetPathSeperatorFromRootPath(info.BasePath ?? "");
            gSep = sep == '\0' ? '/' : sep;
        }

        /// <summary>
        /// The answer on the main connection: the client's request with the server's controller
        /// and sync ids. A backup scans from the base path down ("") with no extra excludes.
        /// </summary>
        public SyncStart Reply()
        {
            return new SyncStart
            {
                MsgVersion = 9,
                TargetId = 0,
                SyncControllerId = ControllerId,
                SyncId = SyncId,
                ProfileId = gInfo.ProfileId,
                BasePath = gInfo.BasePath,
                BasePathIsFolder = gInfo.BasePathIsFolder,
                ReadType = gInfo.ReadType,
                AltRootPath = gInfo.AltRootPath ?? "",
                SyncAction = gInfo.SyncAction,
                PathFilters = gInfo.PathFilters ?? "",
                FileFilters = gInfo.FileFilters ?? "",
                ExcludeFoldersPathList = new List<string>(),
                ScanItems = IsRestore ? gInfo.ScanItems : new[] { "" },
                RestoreDate = gInfo.RestoreDate,
                OrgName = "",
                SyncType = gInfo.SyncType,
                RestoreFromDeviceID = gInfo.RestoreFromDeviceID,
            };
        }

        public void Attach(Session conn)
        {
            gConn = conn;
        }

        public void Handle(SMsgTransport m)
        {
            lock (this)
            {
                if (gDone)
                    return;
                switch (m.MsgType)
                {
                    case EnumMsgType.SyncFolderStructure: folderStructure(m); break;
                    case EnumMsgType.SyncFolderStructureDone: nextBackupFile(); break;
                    case EnumMsgType.SyncS3UploadDone: uploadDone(m); break;
                    case EnumMsgType.SyncSkipFile: skipFile(m); break;
                    case EnumMsgType.RestoreScan: restoreScan(); break;
                    case EnumMsgType.RestoreFromS3Done: restoreDone(m); break;
                    case EnumMsgType.SyncLog:
                        var log = new SyncLog();
                        log.Deserialize(m.Payload);
                        gServer.Print("sync {0}: log {1}: {2}", SyncId, log.LogType, log.Message);
                        break;
                    case EnumMsgType.SyncAbort:
                        var abort = new SyncAbort();
                        abort.Deserialize(m.Payload);
                        gServer.Print("sync {0}: aborted by the client: {1}", SyncId, abort.Message);
                        finish(true, "Aborted: " + abort.Message);
                        break;
                    default:
                        gServer.Print("sync {0}: message {1} for {2} not handled", SyncId, m.MsgType, m.TargetId);
                        break;
                }
            }
        }

        private void folderStructure(SMsgTransport m)
        {
            var fs = new SyncFolderStructure();
            fs.Deserialize(m.Payload);
            if (!string.IsNullOrEmpty(fs.ErrorMessage))
                gServer.Print("sync {0}: folder '{1}': {2}", SyncId, fs.RelFolderPath, fs.ErrorMessage);
            foreach (BasicFile f in fs.Files)
            {
                gFiles.Add(new BackedUpFile
                {
                    MachineId = MachineId,
                    BasePath = gInfo.BasePath,
                    FullPath = join(join(gInfo.BasePath, fs.RelFolderPath), f.Name),
                    ModifiedDate = f.ModifiedDate,
                    Size = f.Size,
                });
            }
        }

        private void nextBackupFile()
        {
            if (gNext >= gFiles.Count)
            {
                finish(gFailed > 0, string.Format("{0} files backed up, {1} failed", gOk, gFailed));
                return;
            }
            BackedUpFile f = gFiles[gNext++];
            f.Key = string.Format("{0}/{1}/{2}", MachineId, SyncId, relative(f.FullPath).Replace('\\', '/'));
            gOpId = NewId();
            var req = new SyncS3UploadFileByClient
            {
                MsgVersion = 9,
                TargetId = ControllerId,
                SyncOpId = gOpId,
                FullPath = f.FullPath,
                ModifiedDate = f.ModifiedDate,
                Size = f.Size,
                BucketName = gServer.Config.S3.Bucket,
                S3FilePath = f.Key,
                ProfileName = gProfileName,
            };
            fillStorage(out req.S3StorageURL, out req.S3StorageKey, out req.S3StorageSecret, out req.S3RegionEndPoint, out req.S3UseHttp, out req.S3ForcePathStyle, out req.EncryptionType, out req.EncryptionKey);
            gConn.Send(req);
        }

        private void uploadDone(SMsgTransport m)
        {
            if (m.TargetId != gOpId)
                return;
            var done = new SyncS3UploadDone();
            done.Deserialize(m.Payload);
            BackedUpFile f = gFiles[gNext - 1];
            if (done.Success)
            {
                f.BackedUp = DateTime.UtcNow;
                gServer.Store.AddBackedUpFile(f);
                gOk++;
                gServer.Print("sync {0}: backed up {1} ({2} bytes) as {3}", SyncId, f.FullPath, f.Size, f.Key);
            }
            else
            {
                gFailed++;
                gServer.Print("sync {0}: FAILED {1}: {2}", SyncId, f.FullPath, done.ErrorMsg);
            }
            nextBackupFile();
        }

        private void skipFile(SMsgTransport m)
        {
            if (m.TargetId != gOpId)
                return;
            var skip = new SyncSkipFile();
            skip.Deserialize(m.Payload);
            gFailed++;
            gServer.Print("sync {0}: skipped {1}: {2}", SyncId, gFiles[gNext - 1].FullPath, skip.Message);
            if (IsRestore)
                nextRestoreFile();
            else
                nextBackupFile();
        }

        /// <summary>
        /// Each restore item is a file or folder, given relative to the base path or in full; ""
        /// stands for everything under the base path.
        /// </summary>
        private void restoreScan()
        {
            long source = gInfo.RestoreFromDeviceID > 0 ? gInfo.RestoreFromDeviceID : MachineId;
            List<BackedUpFile> versions = gServer.Store.LatestVersions(source, gInfo.BasePath, gInfo.RestoreDate);
            foreach (string item in gInfo.ScanItems ?? new string[0])
            {
                string full = item.StartsWith(gInfo.BasePath, StringComparison.Ordinal) ? item.TrimEnd('/', '\\') : join(gInfo.BasePath, item);
                var found = versions.Where(v => v.FullPath == full || v.FullPath.StartsWith(full + gSep, StringComparison.Ordinal)).ToList();
                if (found.Count == 0)
                {
                    gNotFound++;
                    gServer.Print("sync {0}: no backed-up copy of '{1}' (not found)", SyncId, item);
                }
                gFiles.AddRange(found.Where(f => !gFiles.Contains(f)));
            }
            gConn.Send(new RestoreScan { TargetId = ControllerId, NumberOfFiles = gFiles.Count, TotalBytes = gFiles.Sum(f => f.Size) });
            gServer.Print("sync {0}: restoring {1} files from machine {2}", SyncId, gFiles.Count, source);
            nextRestoreFile();
        }

        private void nextRestoreFile()
        {
            if (gNext >= gFiles.Count)
            {
                finish(gFailed > 0 || gNotFound > 0, string.Format("{0} files restored, {1} failed, {2} not found", gOk, gFailed, gNotFound));
                return;
            }
            BackedUpFile f = gFiles[gNext++];
            gOpId = NewId();
            var req = new RestoreFromS3ByClient
            {
                MsgVersion = 9,
                TargetId = ControllerId,
                SyncOpId = gOpId,
                FullPath = f.FullPath,
                ModifiedDate = f.ModifiedDate,
                Size = f.Size,
                BucketName = gServer.Config.S3.Bucket,
                S3FileSrcPath = f.Key,
                DestPathToRestore = destination(f.FullPath),
            };
            fillStorage(out req.S3StorageURL, out req.S3StorageKey, out req.S3StorageSecret, out req.S3RegionEndPoint, out req.S3UseHttp, out req.S3ForcePathStyle, out req.EncryptionType, out req.EncryptionKey);
            gConn.Send(req);
        }

        private void restoreDone(SMsgTransport m)
        {
            if (m.TargetId != gOpId)
                return;
            var done = new RestoreFromS3Done();
            done.Deserialize(m.Payload);
            BackedUpFile f = gFiles[gNext - 1];
            if (done.Success)
            {
                gOk++;
                gServer.Print("sync {0}: restored {1} from {2} to {3}", SyncId, f.FullPath, f.Key, destination(f.FullPath));
            }
            else
            {
                gFailed++;
                gServer.Print("sync {0}: FAILED restore of {1}: {2}", SyncId, f.FullPath, done.ErrorMsg);
            }
            nextRestoreFile();
        }

        /// <summary>
        /// As the client's restore controller does: under another restore path the original path
        /// is kept below it without its root (C:\data\a to D:\alt gives D:\alt\data\a).
        /// </summary>
        private string destination(string fullPath)
        {
            string alt = gInfo.AltRootPath;
            if (string.IsNullOrEmpty(alt))
                return fullPath;
            string rel = fullPath;
            if (rel.Length > 1 && rel[1] == ':')
                rel = rel.Substring(2);
            return join(alt, rel.TrimStart('/', '\\'));
        }

        private void finish(bool errors, string message)
        {
            gDone = true;
            if (!IsRestore && gInfo.ProfileId > 0)
                gServer.Store.SetLastSync(MachineId, gInfo.ProfileId, gInfo.BasePath, DateTime.UtcNow.Ticks);
            gConn?.Send(new SyncDone { TargetId = ControllerId, SyncId = (int)SyncId, BasePath = gInfo.BasePath, Errors = errors, Message = message });
            gServer.Print("sync {0}: SyncDone {1} {2}: {3}", SyncId, IsRestore ? "restore" : "backup", gInfo.BasePath, message);
            gServer.JobEnded(this);
        }

        private void fillStorage(out string url, out string key, out string secret, out string region, out string useHttp, out string pathStyle, out string encType, out string encKey)
        {
            S3Settings s3 = gServer.Config.S3;
            url = s3.Url;
            key = s3.AccessKey;
            secret = s3.SecretKey;
            region = s3.Region;
            useHttp = s3.UseHttp ? "true" : "false";
            pathStyle = s3.ForcePathStyle ? "true" : "false";
            encType = "0";
            encKey = "";
        }

        private string relative(string fullPath)
        {
            return fullPath.Substring(gInfo.BasePath.Length).TrimStart('/', '\\');
        }

        private string join(string a, string b)
        {
            b = (b ?? "").Trim('/', '\\');
            if (b.Length == 0)
                return a;
            return a.TrimEnd('/', '\\') + gSep + b.Replace(gSep == '/' ? '\\' : '/', gSep);
        }
    }
}
