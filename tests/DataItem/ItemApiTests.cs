using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using BackupServerStandIn;
using MeltaLio.Client.Api;
using MeltaLio.Client.Api.Sync;
using MeltaLio.Common.Machine;
using Tests.Server;
using Xunit;

namespace Tests.DataItem
{
    /// <summary>
    /// The archive item API (DataItem.Api on the XDSApi connection) against the backup server
    /// stand-in, which holds two versions of a.txt and one of sub/b.txt for the device.
    /// </summary>
    public class ItemApiTests : IDisposable
    {
        static readonly DateTime T0 = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        readonly StandInServer gServer = new StandInServer();
        readonly XDSApi gApi = new XDSApi("Test", null, null, null);

        public ItemApiTests()
        {
            add("/data/docs/a.txt", 3, T0);
            add("/data/docs/a.txt", 5, T0.AddDays(1));
            add("/data/docs/sub/b.txt", 7, T0);
            var on = new ManualResetEventSlim();
            // Only a logon state of true ends the wait; other changes are ignored.
            gApi.ApiLogonStateChanged += (ok, msg) => { if (ok == true) on.Set(); };
            gApi.SetAccount(gServer.MachineId, gServer.Key, false, false, false);
            Assert.True(on.Wait(20000), gServer.Output);
        }

        void add(string path, long size, DateTime at)
        {
            // Key is built from the size, so each stored version has its own key.
            gServer.Server.Store.AddBackedUpFile(new BackedUpFile { MachineId = gServer.MachineId, BasePath = "/data/docs", FullPath = path, Key = "k" + size, Size = size, ModifiedDate = at, BackedUp = at });
        }

        public void Dispose()
        {
            gApi.Close();
            gServer.Dispose();
        }

        [Fact]
        public void FolderItemsArriveWithTheCurrentStateAsFirstArchive()
        {
            var arrived = new BlockingCollection<SyncState.DataItem>();
            gApi.ApiItems.ItemsDataArrived += arrived.Add;
            gApi.ApiItems.GetDataItems("/data/docs");
            Assert.True(arrived.TryTake(out SyncState.DataItem folder, 10000), gServer.Output);
            SyncState.DataItem a = folder.SubItems.Single(i => i.Name == "a.txt");
            // The item shows its newest version, five bytes.
            Assert.Equal(5, a.Size);
            // Archive 0 is the item itself, then comes the server's older version.
            Assert.Equal(new long[] { 5, 3 }, a.Archives.Select(x => x.ItemSize));
            Assert.Equal(0, a.Archives[0].Id);
            Assert.Equal(EnumDataItemType.Folder, folder.SubItems.Single(i => i.Name == "sub").ObjType);
        }

        [Fact]
        public void RenameIsAckedWithTheItemId()
        {
            var acks = new BlockingCollection<Tuple<long, bool, string>>();
            gApi.ApiItems.ItemRenamed += (id, ok, msg, done, progress) => acks.Add(Tuple.Create(id, ok, msg));
            // Rename returning true means the request went out; the outcome arrives later through
            // ItemRenamed with the caller's id 42.
            Assert.True(gApi.ApiItems.Rename(42, 0, "/data/docs/sub/b.txt", "c.txt"));
            Assert.True(acks.TryTake(out Tuple<long, bool, string> ack, 10000), gServer.Output);
            Assert.Equal(Tuple.Create(42L, true, ""), ack);
            // sub already exists in /data/docs, so renaming a.txt to it is refused.
            Assert.True(gApi.ApiItems.Rename(43, 0, "/data/docs/a.txt", "sub"));
            Assert.True(acks.TryTake(out ack, 10000));
            Assert.False(ack.Item2, "a taken name is refused");
        }
    }
}
