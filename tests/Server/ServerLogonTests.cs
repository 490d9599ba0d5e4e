/*
 * Runs the client's Connection, XDSApi and Config.Manager against one StandInServer, shared by the
 * class through StandInServerFixture. The server's only profile is Docs, at /data/docs with the
 * filter *.tmp. The tests log on with the registered key and with a random key, and repeat a logon
 * quickly enough to reach the server while it handles the first. They check that the service
 * config arrives as DeviceConfig, and send an operator folders command to the client. They also
 * replace a device's key on the server and watch the client log on again with it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MeltaLio.Client.Api;
using MeltaLio.Client.Api.Channel;
using MeltaLio.Common.Messaging.Info.ClientService;
using MeltaLio.Common.Security;
using Xunit;

namespace Tests.Server
{
    /// <summary>
    /// The client's own connection code (Connection, XDSApi, Config.Manager) against the backup
    /// server stand-in.
    /// </summary>
    public class ServerLogonTests : IClassFixture<StandInServerFixture>
    {
        private readonly StandInServer gServer;

        public ServerLogonTests(StandInServerFixture f)
        {
            gServer = f.Server;
        }

        /// <summary>
        /// Waits up to 20 seconds for the first final logon state, records its message and returns
        /// it; null means no answer came in time.
        /// </summary>
        private static bool? logon(Connection c, long machineId, byte[] key, List<string> messages)
        {
            var done = new ManualResetEventSlim();
            bool? result = null;
            // Null states are skipped; only a final true or false ends the wait.
            c.ConnectionLogonStateChanged += (ok, msg) => { if (ok != null) { result = ok; messages.Add(msg); done.Set(); } };
            c.Domain = "127.0.0.1";
            // Connects to the local server on the port taken from ClientSettings.
            c.Port = ClientSettings.Port;
            c.Logon(machineId, key, false, false);
            done.Wait(20000);
            return result;
        }

        [Fact]
        public void RegisteredKeyIsAccepted()
        {
            var c = new Connection("Test", false);
            try
            {
                Assert.True(logon(c, gServer.MachineId, gServer.Key, new List<string>()), gServer.Output);
                Assert.True(c.Authenticated);
            }
            finally { c.Close(); }
        }

        [Fact]
        public void WrongKeyIsRefused()
        {
            var c = new Connection("Test", false);
            var messages = new List<string>();
            try
            {
                // A freshly generated 32-byte key is not the registered one, so the logon fails
                // with a licence message and the server logs the refusal.
                Assert.False(logon(c, gServer.MachineId, AES.GenerateKey(32), messages));
                Assert.False(c.Authenticated);
                Assert.Contains("Incorrect license code", messages);
                Assert.True(gServer.WaitFor("AuthenticateAck Success False (wrong key)"));
            }
            finally { c.Close(); }
        }

        [Fact]
        public void TwoLogonsInARowEndAuthenticatedWithNoRefusedAuthenticate()
        {
            // As the service does at start: the licence import logs on, then SetupAccount at once again.
            // The second logon comes while the first socket's session code is being handled; a few
            // rounds, as that moment is not always hit.
            int from = gServer.Output.Length;
            for (int round = 0; round < 3; round++)
            {
                var c = new Connection("Test", false);
                var results = new List<bool?>();
                // The handler may run on another thread, so results is locked while it adds.
                c.ConnectionLogonStateChanged += (ok, msg) => { if (ok != null) lock (results) results.Add(ok); };
                c.Domain = "127.0.0.1";
                c.Port = ClientSettings.Port;
                try
                {
                    c.Logon(gServer.MachineId, gServer.Key, false, true);
                    // Waits up to about 2 seconds for the first bytes from the server, then logs
                    // on again while the first exchange is in progress.
                    for (int i = 0; i < 2000 && c.GetTCPClient.BytesRx == 0; i++) Thread.Sleep(1);
                    c.Logon(gServer.MachineId, gServer.Key, false, false);
                    // Polls up to 20 seconds for authentication, then waits half a second more so
                    // a late refusal would still be recorded.
                    for (int i = 0; i < 200 && !c.Authenticated; i++) Thread.Sleep(100);
                    Thread.Sleep(500);
                    Assert.True(c.Authenticated, gServer.Output.Substring(from));
                    // No false result may have been reported, and the server output since the
                    // first round must show no wrong-key refusal.
                    Assert.DoesNotContain(false, results);
                    Assert.DoesNotContain("(wrong key)", gServer.Output.Substring(from));
                }
                finally { c.Close(); }
            }
        }

        [Fact]
        public void ServiceConfigIsStoredAsDeviceConfig()
        {
            var api = new XDSApi("Test", null, null, null);
            var arrived = new ManualResetEventSlim();
            api.MachineServiceConfigArrived += cfg => arrived.Set();
            try
            {
                api.SetAccount(gServer.MachineId, gServer.Key, false, false, false);
                Assert.True(arrived.Wait(20000));
                // The fixture's profile XML becomes exactly one profile, whose settings are read
                // by their FS_ names.
                var p = Assert.Single(api.DeviceConfig.Profiles);
                Assert.Equal("Docs", p.Name);
                Assert.Equal("/data/docs", p.FindFirstSettingValue("FS_Path"));
                Assert.Equal("*.tmp", p.FindFirstSettingValue("FS_FileFilter"));
                // ST_QueueSyncs arrives as the string "false".
                Assert.Equal("false", api.DeviceConfig.Config.FindFirst("ST_QueueSyncs").Value);
            }
            finally { api.Close(); }
        }

        [Fact]
        public void OperatorFoldersCommandPrintsTheClientsSortedReply()
        {
            string dir = System.IO.Path.Combine(gServer.Folder, "tree");
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, "b"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, "a"));
            var api = new XDSApi("Test", null, null, null);
            var arrived = new ManualResetEventSlim();
            api.MachineServiceConfigArrived += cfg => arrived.Set();
            try
            {
                api.SetAccount(gServer.MachineId, gServer.Key, false, false, false);
                Assert.True(arrived.Wait(20000));
                // Selects the device, then asks it for the folders of dir. The reply lists a
                // before b, although b was created first.
                gServer.Server.Command("device " + gServer.MachineId);
                gServer.Server.Command("folders " + dir);
                Assert.True(gServer.WaitFor("685 ClientRetFolders {Folders=['a'; 'b'], Error=''}"), gServer.Output);
            }
            finally { api.Close(); }
        }

        [Fact]
        public void NewLicenceReplacesTheKeyAndTheClientLogsOnAgain()
        {
            // A device of its own, so the other tests keep their key.
            var device = gServer.Server.Store.Register(-1, "second", 1);
            var api = new XDSApi("Test", null, null, null);
            var manager = new MeltaLio.Client.Api.Config.Manager(api);
            int logons = 0;
            // Counts only successful logons, with Interlocked because the event may fire on
            // another thread.
            api.ApiLogonStateChanged += (ok, msg) => { if (ok == true) Interlocked.Increment(ref logons); };
            try
            {
                // Hands the new device's account to the manager as a ClientRetAccount, then waits
                // for the first logon.
                manager.UpdateAccount(new ClientRetAccount { MachineId = device.MachineId, AesKey = device.AesKey, AutoRetry = true }, false);
                for (int i = 0; i < 200 && logons < 1; i++) Thread.Sleep(100);
                Assert.Equal(1, logons);

                gServer.Server.Command("device " + device.MachineId);
                // newkey replaces the selected device's key on the server, after which the client
                // must log on a second time.
                gServer.Server.Command("newkey");
                for (int i = 0; i < 200 && logons < 2; i++) Thread.Sleep(100);

                Assert.Equal(2, logons);
                // The key in the server store must differ from the first one and equal the key the
                // manager now holds.
                byte[] stored = Convert.FromBase64String(gServer.Server.Store.FindDevice(device.MachineId).Key);
                Assert.NotEqual(device.AesKey, stored);
                Assert.Equal(stored, manager.Account.Key);
            }
            finally { manager.Dispose(); api.Close(); }
        }
    }

    public sealed class StandInServerFixture : IDisposable
    {
        /// <summary>
        /// This profile XML is given to the server that every test in the class shares.
        /// </summary>
        public StandInServer Server { get; } = new StandInServer(
            "<Profiles><Profile Id=\"1\" Name=\"Docs\"><Path>/data/docs</Path><FileFilter>*.tmp</FileFilter></Profile></Profiles>");

        public void Dispose() => Server.Dispose();
    }
}
