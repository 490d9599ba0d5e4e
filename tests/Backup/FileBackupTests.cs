using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Amazon.Runtime.Internal;
using MeltaLio.Common.Constants;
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
            new Random(6).NextBytes(data);
            File.WriteAllBytes(b, data);

            var sync = gRig.Run(() => gRig.Control.StartProfileSync(1));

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
            var stored = gRig.Server.Server.Store.LatestVersions(gRig.Server.MachineId, gRig.Folder + "/filtered", DateTime.MaxValue);
            Assert.Equal(new[] { kept }, stored.Select(f => f.FullPath));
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
                Assert.Contains("FAILED " + a + ": " + StringContants.STORAGE_CONNECTION_FAILED, gRig.Server.Output);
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
