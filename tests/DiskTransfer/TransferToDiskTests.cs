/*
 * Runs the sync service's TransferToDisk on profiles of a test XDSApi and checks both the copied
 * files and the progress messages sent over the local channel. The constructor builds source files
 * and a profile whose filter excludes *.tmp, opens a service end and a client end in a private
 * message folder, and has the client ask for the service status so the service learns the client's
 * id. transfer starts a copy to dir/disk/ and collects the client's messages until the end report.
 * Dispose restores the message folder setting and deletes the test's folders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MeltaLio.Client.Api;
using MeltaLio.Client.Api.Config;
using MeltaLio.Client.Api.Sync;
using MeltaLio.Client.Common.ServiceInterface;
using MeltaLio.Client.Windows.SyncService.LocalDiskTransfer;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Machine.Licence;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.ClientService;
using MeltaLio.Common.Messaging.Info.Machine;
using Xunit;

namespace Tests.DiskTransfer
{
    /// <summary>
    /// The service's disk transfer (TransferToDisk) of one profile folder, reporting its progress
    /// over the local channel to a client end; each test on its own folders.
    /// </summary>
    public class TransferToDiskTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "disk-" + Guid.NewGuid().ToString("N"));
        readonly string oldFolder = GuiServiceInterface.MessageFilePath;
        readonly XDSApi api;
        readonly GuiServiceInterface service;
        /// <summary>
        /// Only messages of state MESSAGE are collected, so other channel events stay out of the
        /// lists the tests check.
        /// </summary>
        readonly BlockingCollection<IMsgTransport> arrived = new BlockingCollection<IMsgTransport>();
        /// <summary>
        /// The client's id as the service saw it; TransferToDisk addresses its progress to this id.
        /// </summary>
        readonly long clientId;

        public TransferToDiskTests()
        {
            Tests.Server.ClientSettings.Ensure();
            api = new XDSApi("Test", null, null, null);
            Directory.CreateDirectory(Path.Combine(dir, "src", "sub"));
            // a.txt holds 3 bytes and sub/c.txt 2, giving the 5 bytes expected in the file count;
            // b.tmp matches the filter and is left out.
            File.WriteAllText(Path.Combine(dir, "src", "a.txt"), "abc");
            File.WriteAllText(Path.Combine(dir, "src", "b.tmp"), "x");
            File.WriteAllText(Path.Combine(dir, "src", "sub", "c.txt"), "de");
            var p = new Profile { Id = 1, Name = "Docs", Enabled = true };
            p.AddSetting(1, 0, "FS_Path", Path.Combine(dir, "src"));
            p.AddSetting(2, 0, "FS_FileFilter", "*.tmp");
            api.DeviceConfig.Profiles.Add(p);

            // Set before both ends are created, so they meet in this test's folder.
            GuiServiceInterface.MessageFilePath = Path.Combine(dir, "msg") + Path.DirectorySeparatorChar;
            service = new GuiServiceInterface(GuiServiceInterface.EnumIAm.acsClientService);
            var client = new GuiServiceInterface(GuiServiceInterface.EnumIAm.DesktopClient);
            var known = new ManualResetEventSlim();
            long id = 0;
            // The service end only records the id of whoever sent the status request.
            service.MessageArrived += (guiId, m, s) => { id = guiId; known.Set(); };
            client.MessageArrived += (guiId, m, s) => { if (s == GuiServiceInterface.EnumMsgState.MESSAGE) arrived.Add(m); };
            // The service reports to the clients it has heard from.
            client.SendMessage(new IMessage(IMsgType.ClientGetServiceStatus));
            Assert.True(known.Wait(5000));
            clientId = id;
        }

        public void Dispose()
        {
            GuiServiceInterface.MessageFilePath = oldFolder;
            Directory.Delete(dir, true);
        }

        /// <summary>Runs a transfer to dir/disk/ and returns its messages up to the end (671 with -2).</summary>
        List<IMsgTransport> transfer(long[] profileIds = null)
        {
            var account = new Account { MachineID = 1234, Key = new byte[] { 1, 2, 3 }, MachineName = "pc" };
            // With profileIds null the constructor's profile is copied; a list limits the copy to
            // those ids.
            new TransferToDisk(api, service, clientId, account, Path.Combine(dir, "disk") + Path.DirectorySeparatorChar, profileIds).Start();
            var got = new List<IMsgTransport>();
            while (true)
            {
                // Each message must come within ten seconds, so a stalled transfer fails the test
                // instead of hanging it.
                Assert.True(arrived.TryTake(out IMsgTransport m, 10000), "no end of the transfer");
                got.Add(m);
                // Type 671 carries folder progress, and ProgressState -2 marks the end, with
                // Message empty on success or the reason on refusal.
                if (m.MsgType == 671 && folderProgress(m).ProgressState == -2)
                    return got;
            }
        }

        static ClientDiskTransferFolderProgress folderProgress(IMsgTransport m)
        {
            var p = new ClientDiskTransferFolderProgress();
            p.Deserialize(m.Payload);
            return p;
        }

        [Fact]
        public void ProfileFolderIsCopiedWithoutFilteredFilesBesideTheAccountFile()
        {
            List<IMsgTransport> got = transfer();
            Assert.Equal("", folderProgress(got.Last()).Message);
            // The copy sits under xpro_data and the machine id with the full source path appended,
            // so the source tree is mirrored beneath it.
            string copy = Path.Combine(dir, "disk", "xpro_data", "1234") + Path.Combine(dir, "src");
            Assert.Equal("abc", File.ReadAllText(Path.Combine(copy, "a.txt")));
            Assert.Equal("de", File.ReadAllText(Path.Combine(copy, "sub", "c.txt")));
            Assert.False(File.Exists(Path.Combine(copy, "b.tmp")));
            // The account file written beside the data loads by machine id and gives back the
            // account's key.
            Assert.Equal(new byte[] { 1, 2, 3 }, BulkUploadAccount.Load(Path.Combine(dir, "disk") + Path.DirectorySeparatorChar, 1234).Key);
            var done = new ClientDiskTransferFilesProgress();
            done.Deserialize(got.Last(m => m.MsgType == 673).Payload);
            // Two files and five bytes: a.txt and c.txt, without the filtered b.tmp.
            Assert.Equal(2, done.NumFiles);
            Assert.Equal(5, done.TotalBytes);
        }

        [Fact]
        public void OnlyTheChosenProfilesAreCopiedAndCounted()
        {
            Directory.CreateDirectory(Path.Combine(dir, "other"));
            File.WriteAllText(Path.Combine(dir, "other", "o.txt"), "o");
            var p = new Profile { Id = 2, Name = "Other", Enabled = true };
            p.AddSetting(1, 0, "FS_Path", Path.Combine(dir, "other"));
            api.DeviceConfig.Profiles.Add(p);

            // Only profile 2 is chosen, so src stays uncopied and the total counts one folder.
            List<IMsgTransport> got = transfer(new long[] { 2 });
            string copy = Path.Combine(dir, "disk", "xpro_data", "1234") + dir;
            Assert.Equal("o", File.ReadAllText(Path.Combine(copy, "other", "o.txt")));
            Assert.False(Directory.Exists(Path.Combine(copy, "src")));
            var total = new ClientDiskTransferTotalProgress();
            total.Deserialize(got.Last(m => m.MsgType == 674).Payload);
            Assert.Equal(1, total.TotalFolders);
        }

        [Fact]
        public void RefusedWhileASyncRuns()
        {
            // A sync registered in the shared SyncState makes the transfer refuse before copying,
            // sending only its end message.
            SyncState.Sync sync = SyncState.Instance.AddSync(9, EnumSyncType.File, false, Path.Combine(dir, "other"), "");
            // The sync is ended in finally, since SyncState.Instance is shared and a running sync
            // would make later transfers refuse too.
            try
            {
                IMsgTransport only = Assert.Single(transfer());
                Assert.Equal("A sync is running.", folderProgress(only).Message);
                Assert.False(Directory.Exists(Path.Combine(dir, "disk")));
            }
            finally { sync.SyncDone("", false); }
        }
    }
}
