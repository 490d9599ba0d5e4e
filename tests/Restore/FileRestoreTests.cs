/*
 * Backs up a folder once, through SyncRig in a class fixture: a.txt, c.txt and a random
 * 200000-byte sub/b.bin, all stamped with one modified time. The S3rverFact tests then ask the
 * controller for restores through a query string. They check the restored bytes and times, the
 * disk read type sent in SyncStart, and a failed file whose storage key was deleted. The two Fact
 * tests skip the server and feed serialized messages straight to a RestoreFileThread, to check
 * checksum rejection and a rebuild from patches.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MeltaLio.Client.Api.Channel;
using MeltaLio.Client.Api.Sync;
using MeltaLio.Client.Api.Sync.File;
using MeltaLio.Client.Windows.FileSystem;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Sync;
using Tests.Backup;
using Tests.ClientApiSync;
using Xunit;

namespace Tests.Restore
{
    /// <summary>
    /// Restores ordered as the server's RestoreStart query, through the service's controller, of
    /// a folder backed up once by the same rig; the stand-in sends one RestoreFromS3ByClient per
    /// file and the client downloads it from s3rver.
    /// </summary>
    public class FileRestoreTests : IClassFixture<FileRestoreTests.Rig>
    {
        public static readonly DateTime Modified = new DateTime(2022, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        public sealed class Rig : IDisposable
        {
            public readonly SyncRig R = new SyncRig("<Profiles><Profile Id=\"1\" Name=\"Docs\"><Path>{0}</Path></Profile></Profiles>");
            public readonly byte[] Bin = new byte[200000];

            public Rig()
            {
                // When S3rver.Script is null, no files are written and no backup is made.
                if (S3rver.Script == null)
                    return;
                // Seed 7 gives Bin the same bytes on every run, and the restored b.bin is compared
                // with it.
                new Random(7).NextBytes(Bin);
                // R.Write returns the full path it wrote; b.bin starts empty and is then
                // overwritten with Bin.
                foreach (string f in new[] { R.Write("a.txt", "alpha"), R.Write("c.txt", "gamma"), R.Write("sub/b.bin", "") })
                {
                    if (f.EndsWith(".bin"))
                        File.WriteAllBytes(f, Bin);
                    // Every file gets the same Modified time, so each restore can be checked for
                    // it.
                    File.SetLastWriteTimeUtc(f, Modified);
                }
                // This single backup serves all the restore tests; on errors, the server output is
                // the failure message.
                Assert.False(R.Run(() => R.Control.StartProfileSync(1)).Errors, R.Server.Output);
            }

            public void Dispose() => R.Dispose();
        }

        private readonly Rig gRig;
        private readonly SyncRig R;

        public FileRestoreTests(Rig rig)
        {
            gRig = rig;
            R = rig.R;
        }

        private SyncState.Sync restore(string query)
        {
            // Every restore uses the folder as its base and restore point 0; the caller adds the
            // files and any target path.
            return R.Run(() => R.Control.StartRestore(EnumSyncType.File, "basePath=" + R.Folder + "&restorePoint=0&" + query));
        }

        [S3rverFact]
        public void RestoreToAnotherPathBringsBackTheBytesAndTimes()
        {
            string alt = Path.Combine(R.Folder, "alt");

            Assert.False(restore("restoreFiles=a.txt,sub&restorePath=" + alt).Errors, R.Server.Output);

            // A restore to another path recreates the full original path beneath it, without the
            // leading '/'.
            string under = Path.Combine(alt, R.Folder.TrimStart('/'));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(under, "a.txt")));
            Assert.Equal(gRig.Bin, File.ReadAllBytes(Path.Combine(under, "sub", "b.bin")));
            Assert.Equal(Modified, File.GetLastWriteTimeUtc(Path.Combine(under, "sub", "b.bin")));
        }

        [S3rverFact]
        public void ChangedFileIsReplacedByTheBackedUpOne()
        {
            string bin = Path.Combine(R.Folder, "sub", "b.bin");
            File.WriteAllText(bin, "changed");
            // With no restorePath the server is asked to restore to the original location.
            var read = (EnumDiskReadType)(-1);
            // Records the read type of the SyncStart arriving on the API's connection; the handler
            // is removed after the restore.
            MeltaLio.Client.Api.Channel.Connection.SMessageArrivedHandler h = m =>
            {
                if (m.MsgType != EnumMsgType.SyncStart)
                    return;
                var s = new SyncStart();
                s.Deserialize(m.Payload);
                read = s.ReadType;
            };
            R.Api.GetConnection.SMessageArrived += h;
            Assert.False(restore("restoreFiles=sub/b.bin").Errors, R.Server.Output);
            R.Api.GetConnection.SMessageArrived -= h;
            // A restore to the original location must read the disk with EnumDiskReadType.Normal.
            Assert.Equal(EnumDiskReadType.Normal, read);

            Assert.Equal(gRig.Bin, File.ReadAllBytes(bin));
            Assert.Equal(Modified, File.GetLastWriteTimeUtc(bin));
        }

        [S3rverFact]
        public void KeyMissingInStorageFailsTheFileAndLeavesItAsItWas()
        {
            string c = Path.Combine(R.Folder, "c.txt");
            // The newest stored version of c.txt, found by its full path, gives the storage key to
            // delete.
            var version = R.Server.Server.Store.LatestVersions(R.Server.MachineId, R.Folder, DateTime.MaxValue).Find(v => v.FullPath == c);
            Assert.True(R.S3.Api().DeleteFile(R.Server.Server.Config.S3.Bucket, version.Key, out string error), error);
            File.WriteAllText(c, "changed");

            // The restore must report errors, and the local changed content must stay.
            Assert.True(restore("restoreFiles=c.txt").Errors);

            Assert.Contains("FAILED restore of " + c, R.Server.Output);
            Assert.Equal("changed", File.ReadAllText(c));
        }

        [Fact]
        public void FileSentWithAWrongChecksumDoesNotReplaceTheExistingOne()
        {
            // Runs without s3rver: only the local folder and a RestoreFileThread that is never
            // connected are used.
            string f = R.Write("encrypted.txt", "original");

            // The MD5 is of "new" while the data is "bad", so the checksum fails and the original
            // file must remain. The init message marks the file Encrypted and uses MsgVersion 3.
            restoreFile(new RestoreFileInit { MsgVersion = 3, FullPath = f, FileSize = 3, ModifiedDate = Modified, Attributes = FileAttributes.Encrypted },
                new SyncFilePackage { Data = Encoding.ASCII.GetBytes("bad"), MD5 = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("new")) });

            Assert.Equal("original", File.ReadAllText(f));
        }

        [Fact]
        public void FileRebuiltFromPatchesGetsTheBackedUpTime()
        {
            string f = R.Write("patched.txt", "old");
            byte[] data = Encoding.ASCII.GetBytes("new");

            // One 3-byte patch plus the MD5 of those bytes passes the check, so the file becomes
            // "new" and takes the Modified time from the init message.
            restoreFile(new RestoreFileInit { FullPath = f, FileSize = 3, ModifiedDate = Modified },
                new SyncPatchPackage { PackageLength = 3, Data = data }, new SyncFileMD5 { Checksum = MD5.Create().ComputeHash(data) });

            Assert.Equal("new", File.ReadAllText(f));
            Assert.Equal(Modified, File.GetLastWriteTimeUtc(f));
        }

        /// <summary>One RestoreFileThread, off line, handles the messages of a transfer from the server.</summary>
        private void restoreFile(params SMessage[] ms)
        {
            // The Connection is never logged on, and the sync object belongs to this folder.
            var t = new RestoreFileThread(new Connection("Test", false), new WindowsFileSystemApi(), 1, 1, new SyncState.Sync(1, EnumSyncType.File, true, R.Folder, ""));
            foreach (SMessage m in ms)
                t.EventQueue.Add(new SMsgTransport(m.Serialize()));
            t.Start();
        }
    }
}
