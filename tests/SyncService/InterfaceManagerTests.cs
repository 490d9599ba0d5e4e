/*
 * Tests the service's interface manager by talking to it through a GuiServiceInterface client on
 * the local message channel. The constructor saves the bytes of the account file and its .bak
 * before anything can change them. It then redirects the static message folder to a temporary one
 * and builds the manager on an XDSApi and an account manager. The client queues every delivered
 * message into a blocking collection, and replyTo picks the answer out of that collection by
 * MsgId. The licence tests instead write licence.change and poll until the manager has consumed
 * it. Dispose undoes all of this in reverse.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using MeltaLio.Client.Api;
using MeltaLio.Client.Api.Config;
using MeltaLio.Client.Common.ServiceInterface;
using MeltaLio.Common.Machine.Licence;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.ClientService;
using MeltaLio.Common.Security;
using Tests.Server;
using Xunit;

namespace Tests.SyncService
{
    /// <summary>
    /// The service's interface manager (Interface.Manager with a real XDSApi and account manager)
    /// answering a client end of the local channel. The message folder is a throwaway one; the
    /// system-wide Account.xml this class writes is put back as it was afterwards.
    /// </summary>
    public class InterfaceManagerTests : IDisposable
    {
        /// <summary>
        /// A new GUID-named folder for each test instance, so repeated or parallel runs never share
        /// message files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "svc " + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        readonly string oldFolder = GuiServiceInterface.MessageFilePath;
        /// <summary>
        /// The .bak path is the account path with every ".xml" replaced, e.g. Account.xml becomes
        /// Account.bak.
        /// </summary>
        readonly string[] accountFiles = { Account.GetPath(), Account.GetPath().Replace(".xml", ".bak") };
        /// <summary>
        /// oldAccount[i] holds the prior contents of accountFiles[i], or null if that file did not
        /// exist.
        /// </summary>
        readonly byte[][] oldAccount = new byte[2][];
        readonly XDSApi api;
        readonly MeltaLio.Client.Api.Config.Manager accounts;
        readonly MeltaLio.Client.Windows.SyncService.Interface.Manager manager;
        readonly BlockingCollection<IMsgTransport> replies = new BlockingCollection<IMsgTransport>();
        readonly GuiServiceInterface client;

        public InterfaceManagerTests()
        {
            ClientSettings.Ensure();
            for (int i = 0; i < 2; i++)
                oldAccount[i] = File.Exists(accountFiles[i]) ? File.ReadAllBytes(accountFiles[i]) : null;
            // Set before the manager and client are created so both use the throwaway folder;
            // Dispose restores the previous value.
            GuiServiceInterface.MessageFilePath = folder;
            api = new XDSApi("Test", null, null, null);
            accounts = new MeltaLio.Client.Api.Config.Manager(api);
            manager = new MeltaLio.Client.Windows.SyncService.Interface.Manager(api, accounts);
            client = new GuiServiceInterface(GuiServiceInterface.EnumIAm.DesktopClient);
            // Only arrivals in the MESSAGE state are queued; other states are dropped.
            client.MessageArrived += (id, m, s) => { if (s == GuiServiceInterface.EnumMsgState.MESSAGE) replies.Add(m); };
        }

        public void Dispose()
        {
            // The manager was built on the account manager, so it is disposed first.
            manager.Dispose();
            accounts.Dispose();
            // Each file is written back if it existed before, or deleted if it did not, so the
            // test leaves no account behind.
            for (int i = 0; i < 2; i++)
                if (oldAccount[i] != null)
                    File.WriteAllBytes(accountFiles[i], oldAccount[i]);
                else
                    File.Delete(accountFiles[i]);
            GuiServiceInterface.MessageFilePath = oldFolder;
            Directory.Delete(folder, true);
        }

        // The reply to one request; broadcasts of the logon state in between are skipped.
        IMsgTransport replyTo(IMessage request)
        {
            IMsgTransport m;
            // Each wait lasts up to 8 s; replies with another MsgId, such as state broadcasts, are
            // discarded until the matching one arrives.
            do
                Assert.True(replies.TryTake(out m, 8000), "no reply to " + request.MsgType);
            while (m.MsgId != request.MsgId);
            return m;
        }

        [Fact]
        public void StatusRequestGetsStatusAndSentAccountIsSavedAndEchoed()
        {
            var request = new IMessage(IMsgType.ClientGetServiceStatus);
            client.SendMessage(request);
            var status = new ClientRetServiceStatus(replyTo(request));
            Assert.Equal(XDSApi.ApiVersion, status.ApiVersion);
            Assert.Equal(ConfigurationManager.AppSettings["WebServerHost"], status.Domain);
            // No account must exist yet, because the account is only sent below.
            Assert.False(status.AccountExists);

            var account = new ClientRetAccount { MachineId = 4242, AesKey = AES.GenerateKey(32), AutoRetry = false };
            client.SendMessage(account);
            var echo = replyTo(account);
            // The account sent back is echoed as a message of type 611 with the same MsgId.
            Assert.Equal(611, echo.MsgType);
            Assert.Equal(4242, new ClientRetAccount(echo).MachineId);
            // Checks that the echoed account was also persisted, reading it back from the account
            // file.
            Account saved = Account.Load();
            Assert.Equal(4242, saved.MachineID);
            Assert.Equal(account.AesKey, saved.Key);
            Assert.True(accounts.AccountExists);
        }

        [Fact]
        public void UnhandledTypeGetsNoReply()
        {
            // This unhandled request goes first; the 601 request after it is answered with a 602.
            client.SendMessage(new IMessage(IMsgType.ClientGetServiceInfo));
            var request = new IMessage(601);
            client.SendMessage(request);
            // Requests are handled in the order sent, so a reply to the first would come first.
            IMsgTransport first;
            Assert.True(replies.TryTake(out first, 8000));
            Assert.Equal(request.MsgId, first.MsgId);
            Assert.Equal(602, first.MsgType);
        }
    
        [Fact]
        public void LicenceChangeFileIsImportedIntoTheAccount()
        {
            // The code's machine id is 5151, and its AesKey is what the saved account must hold.
            var code = new LicenceCode(5151);
            LicenceFile.Write(code.ToString());
            string file = Path.Combine(Path.GetDirectoryName(Account.GetPath()), "licence.change");
            // Polls up to 50 × 100 ms = 5 s for the manager to remove the file.
            for (int i = 0; i < 50 && File.Exists(file); i++)
                System.Threading.Thread.Sleep(100);
            Assert.False(File.Exists(file));
            Account saved = Account.Load();
            Assert.Equal(5151, saved.MachineID);
            Assert.Equal(code.AesKey, saved.Key);
        }

        // A file left behind that is no licence stays; a licence written over it is imported.
        [Fact]
        public void LicenceWrittenOverAFileLeftBehindIsImported()
        {
            string file = Path.Combine(Path.GetDirectoryName(Account.GetPath()), "licence.change");
            try
            {
                // A file that holds no licence must survive 6 s untouched; the licence written
                // over it is then picked up within 150 × 100 ms = 15 s.
                LicenceFile.Write("no licence");
                System.Threading.Thread.Sleep(6000);
                Assert.True(File.Exists(file));
                LicenceFile.Write(new LicenceCode(5252).ToString());
                for (int i = 0; i < 150 && File.Exists(file); i++)
                    System.Threading.Thread.Sleep(100);
                Assert.False(File.Exists(file));
                Assert.Equal(5252, Account.Load().MachineID);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void AccountWhoseKeyCannotBeDecryptedIsNotLoaded()
        {
            // Writes the Account directly with XmlSerializer and a plain random key, bypassing the
            // account's own saving, so Load is expected to reject it; Dispose restores the real
            // file.
            using (var f = new FileStream(Account.GetPath(), FileMode.Create))
                new System.Xml.Serialization.XmlSerializer(typeof(Account)).Serialize(f, new Account { MachineID = 5353, Key = AES.GenerateKey(32), MachineName = "pc" });
            Assert.Null(Account.Load());
        }
}
}
