/*
 * Tests file backups from start to end: each class fixture builds one SyncRig from a profile list,
 * and the tests write files under the rig's folder, start a profile sync through the controller,
 * then check the job's result and what reached storage. BaseObjectIsKeptWhenItsArchiveCopyFails
 * skips the controller and hands upload messages straight to a BackupFileThread.
 * UnreachableStorageTests points the server's storage at a port where nothing listens, then checks
 * the failure text and the retry queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Amazon.Runtime.Internal;
using MeltaLio.Client.Api.Channel;
using MeltaLio.Client.Api.Sync;
using MeltaLio.Client.Api.Sync.File;
using MeltaLio.Client.Windows.FileSystem;
using MeltaLio.Common.Constants;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Sync;
using Tests.ClientApiSync;
using Xunit;

namespace Tests.Backup
{
    /// <summary>
    /// File backups ordered through the service's controller, answered by the stand-in server
    /// with one SyncS3UploadFileByClient per file, into s3rver.
    /// </summary>
    public class FileBackupTests : IClassFixture<FileBackupTests.Rig>
    {
        public sealed class Rig : IDisposable
        {
            public readonly SyncRig R = new SyncRig(
                "<Profiles><Profile Id=\"1\" Name=\"All\"><Path>{0}/all</Path></Profile>" +
                "<Profile Id=\"2\" Name=\"Filtered\"><Path>{0}/filtered</Path><FileFilter>*.tmp</FileFilter><FolderFilter>*/cache</FolderFilter></Profile></Profiles>");
            public void Dispose() => R.Dispose();
        }

        private readonly SyncRig gRig;

        public FileBackupTests(Rig rig)
        {
            gRig = rig.R;
        }

        [S3rverFact]
        public void FolderWithSubfolderIsBackedUpCompletely()
        {
            string a = gRig.Write("all/a.txt", "alpha");
            string b = Path.Combine(gRig.Folder, "all/sub/deeper/b.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(b));
            byte[] data = new byte[300000];
            // The fixed seed gives the same bytes on every run, and the check below compares the
            // stored copy byte for byte.
            new Random(6).NextBytes(data);
            File.WriteAllBytes(b, data);

            var sync = gRig.Run(() => gRig.Control.StartProfileSync(1));

            // The server's output is the failure message, so a failed run shows the job's log.
            Assert.False(sync.Errors, gRig.Server.Output);
            Assert.Equal(File.ReadAllBytes(a), gRig.Stored(gRig.Folder + "/all", a));
            Assert.Equal(data, gRig.Stored(gRig.Folder + "/all", b));
        }

        [S3rverFact]
        public void FilteredFileAndFolderAreNotUploaded()
        {
            string kept = gRig.Write("filtered/kept.txt", "kept");
            gRig.Write("filtered/skip.tmp", "temp");
            gRig.Write("filtered/cache/c.txt", "cached");

            var sync = gRig.Run(() => gRig.Control.StartProfileSync(2));

            Assert.False(sync.Errors, gRig.Server.Output);
            // DateTime.MaxValue takes the latest of every version stored so far, so the single
            // expected path shows that neither skip.tmp nor anything under cache reached the
            // store.
            var stored = gRig.Server.Server.Store.LatestVersions(gRig.Server.MachineId, gRig.Folder + "/filtered", DateTime.MaxValue);
            Assert.Equal(new[] { kept }, stored.Select(f => f.FullPath));
        }

        /// <summary>
        /// The four ways the server has a base object moved to the archive before the new data
        /// goes up; s3rver cannot store the archive name (too long for its folder), so the copy
        /// fails and the base must stay as it was.
        /// </summary>
        [S3rverFact]
        public void BaseObjectIsKeptWhenItsArchiveCopyFails()
        {
            AmazonS3Api s3 = gRig.S3.Api();
            string bucket = gRig.Server.Server.Config.S3.Bucket, error;
            s3.CreateBucket(bucket, out error);
            // The suffix is a comma and 300 characters. The first, third and fourth messages
            // append it to a base key. The second takes it without the comma as its archive path.
            // The length of this name is what makes each archive copy fail.
            string file = gRig.Write("new.txt", "new"), archive = "," + new string('x', 300);
            string[] bases = { "base/pkg-chunk", "base/pkg", "base/chunk", "base/modified" };
            foreach (string b in bases)
                Assert.True(s3.UploadFile(new MemoryStream(Encoding.ASCII.GetBytes("old")), bucket, b, null, out error), error);
            // MD5 of the new content as uppercase hex without dashes, the form the modified-chunk
            // entry below carries.
            string md5 = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("new"))).Replace("-", "");

            // The SDK's standard retries give up on the failed copy within a second.
            Environment.SetEnvironmentVariable("AWS_RETRY_MODE", "standard");
            // Reset makes the SDK read the environment variable again. The finally block clears
            // the variable and resets again, so later tests get the default retries back.
            FallbackInternalConfigurationFactory.Reset();
            try
            {
                backUp(new SyncS3UploadFilePackageByClient { FullPath = file, S3FilePath = "new/pkg", S3PathsToMoveFromBaseToArchive = new List<string> { bases[0] + archive } });
                backUp(new SyncS3UploadFilePackageByClient { FullPath = file, S3FilePath = bases[1], S3FileArchivePath = archive.Substring(1) });
                backUp(new SyncS3UploadFileInChunks { FullPath = file, Size = 3, ChunkSize = 1024, S3FileIDsAndPaths = new List<string> { "1,new/chunk" }, S3ChunksPathsToMoveFromBaseToArchive = new List<string> { bases[2] + archive } });
                backUp(new SyncS3UploadChunksModified { FullPath = file, ChunkSize = 1024, MoveChunksToArchiveList = new List<string> { bases[3] + archive }, CopyChunksToBaseList = new List<string> { "1," + bases[3] + "," + md5 + ",1" } });
            }
            finally
            {
                Environment.SetEnvironmentVariable("AWS_RETRY_MODE", null);
                FallbackInternalConfigurationFactory.Reset();
            }

            // A download that fails returns its error text in place of the content, so the
            // assertion message shows why a base could not be read.
            Assert.Equal(new[] { "old", "old", "old", "old" }, bases.Select(b =>
            {
                var data = new MemoryStream();
                return s3.DownloadFile(data, bucket, b, null, out error) ? Encoding.ASCII.GetString(data.ToArray()) : error;
            }));
        }

        /// <summary>One BackupFileThread, off line, handles the message; storage is the rig's s3rver.</summary>
        private void backUp(SMessage m)
        {
            // Each name=value pair is set by reflection on the public field of that name, so one
            // list serves all four message types. A type without one of these fields would fail
            // here.
            foreach (string f in new[] { "S3StorageURL=127.0.0.1:" + gRig.S3.Port, "S3PuxrguiYhv=H2HUBS", "S3StorageSecret=S3RVER", "S3RegionEndPoint=us-east-1", "S3UseHttp=true", "S3ForcePathStyle=true", "EncryptionType=0", "BucketName=" + gRig.Server.Server.Config.S3.Bucket })
                m.GetType().GetField(f.Split('=')[0]).SetValue(m, f.Split('=')[1]);
            var t = new BackupFileThread(new Connection("Test", false), new WindowsFileSystemApi(), 1, 1, new SyncState.Sync(1, EnumSyncType.File, false, gRig.Folder, ""));
            // The message is queued before Start, so the thread finds it as soon as it runs.
            t.EventQueue.Add(new SMsgTransport(m.Serialize()));
            t.Start();
        }
    }

    public class UnreachableStorageTests : IClassFixture<UnreachableStorageTests.Rig>
    {
        public sealed class Rig : IDisposable
        {
            public readonly SyncRig R = new SyncRig("<Profiles><Profile Id=\"1\" Name=\"Docs\"><Path>{0}</Path></Profile></Profiles>");
            public void Dispose() => R.Dispose();
        }

        private readonly SyncRig gRig;

        public UnreachableStorageTests(Rig rig)
        {
            gRig = rig.R;
        }

        [Fact]
        public void StorageThatCannotBeReachedFailsTheUploadWithStorageConnectionFailed()
        {
            // Port 0 lets the system pick a free port. The listener is stopped before the sync, so
            // nothing listens on the storage address.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            gRig.Server.Server.Config.S3.Url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            string a = gRig.Write("a.txt", "alpha");
            // The SDK's own setting: its "standard" retries give up within a second, the
            // default ones after about half a minute.
            Environment.SetEnvironmentVariable("AWS_RETRY_MODE", "standard");
            FallbackInternalConfigurationFactory.Reset();
            try
            {
                var sync = gRig.Run(() => gRig.Control.StartProfileSync(1));

                Assert.True(sync.Errors);
                // The server logs "FAILED <path>: <error>" for a failed upload, so this checks
                // that the client reported the storage-connection error constant for this very
                // file.
                Assert.Contains("FAILED " + a + ": " + StringConstants.STORAGE_CONNECTION_FAILED, gRig.Server.Output);
                // The failed backup is queued for one retry; the abort drops it.
                Assert.Equal(1, gRig.Control.SyncQueueCount());
                gRig.Control.AbortProfileSync(1);
            }
            finally
            {
                Environment.SetEnvironmentVariable("AWS_RETRY_MODE", null);
                FallbackInternalConfigurationFactory.Reset();
            }
        }
    }
}
