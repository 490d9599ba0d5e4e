/*
 * Tests the silent connect through its non-public Program.Main and AgentConnectUtil, reading what
 * they print on the console. Main gets the installer code as its only argument; a Base32 code that
 * decodes in the expected form is then checked with the sync service over the local channel, whose
 * service end some tests create in a fresh message folder. Reply handling is tested apart from
 * Main by calling processData on an AgentConnectUtil built without its constructor.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using MeltaLio.Client.Common.ServiceInterface;
using MeltaLio.Client.Windows.ConnectSilent;
using MeltaLio.Common.Machine.Licence;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.ClientService;
using MeltaLio.Common.Security;
using Xunit;

namespace Tests.Connect
{
    // The silent connect through Program.Main and AgentConnectUtil, with a service end of the local channel in the test.
    public class ConnectSilentTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "gui " + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        readonly string oldFolder = GuiServiceInterface.MessageFilePath;

        public ConnectSilentTests()
        {
            GuiServiceInterface.MessageFilePath = folder;
            // The folder exists before any channel end opens on it, and Dispose deletes it with
            // its message files.
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            GuiServiceInterface.MessageFilePath = oldFolder;
            Directory.Delete(folder, true);
        }

        static string Run(Action action)
        {
            // Console.Out is process-wide, so it is put back in finally even when the action
            // throws.
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(console); }
            // Trim removes surrounding whitespace and line breaks so the asserts compare the
            // printed text alone.
            return output.ToString().Trim();
        }

        static string Main(string code)
        {
            // Program is not public, so it is found by name in AgentConnectUtil's assembly, and
            // Main gets a one-element args array.
            var main = typeof(AgentConnectUtil).Assembly.GetType("MeltaLio.Client.Windows.ConnectSilent.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return Run(() => main.Invoke(null, new object[] { new[] { code } }));
        }

        [Fact]
        public void Base32DecodesRfcTextAndRefusesBadInput()
        {
            var encoder = new Base32Encoder();
            // MZXW6YTBOI====== is the RFC 4648 Base32 test vector for foobar.
            Assert.Equal("foobar", Encoding.ASCII.GetString(encoder.Decode("MZXW6YTBOI======")));
            Assert.Equal("O:12 U:abc", Encoding.ASCII.GetString(encoder.Decode("J45DCMRAKU5GCYTD")));
            // FormatException is expected for the character 1, outside the Base32 alphabet, for
            // six characters, and for '=' before the end.
            Assert.Throws<FormatException>(() => encoder.Decode("MZXW6YQ1"));
            Assert.Throws<FormatException>(() => encoder.Decode("MZXW6Y"));
            Assert.Throws<FormatException>(() => encoder.Decode("MZ=W6YQ="));
        }

        [Fact]
        public void CodeOfWrongFormatIsRefused()
        {
            // The refusal message is followed directly by the code itself.
            Assert.Equal("Silent installer code format is wrong.not-base32", Main("not-base32"));
            // "U:abc O:12"
            Assert.Equal("Silent installer code format is wrong.KU5GCYTDEBHTUMJS", Main("KU5GCYTDEBHTUMJS"));
        }

        [Fact]
        public void WithoutServiceNothingIsPosted()
        {
            // The code is well formed, so Main goes on to ask the service, and no end answers
            // here.
            Assert.Equal("Error - Sync service not responded. Check service is running or not.", Main("J45DCMRAKU5GCYTD"));
        }

        [Fact]
        public void ExistingAccountIsReportedFromTheServiceStatus()
        {
            var service = new GuiServiceInterface(GuiServiceInterface.EnumIAm.acsClientService);
            // Every message, the status request included, is answered with AccountExists set,
            // which Main reports instead of setting up an account.
            service.MessageArrived += (id, m, state) =>
                service.SendMessage(id, new ClientRetServiceStatus { MsgId = m.MsgId, AccountExists = true, ApiVersion = new Version(1, 0), Domain = "127.0.0.1:1" });
            Assert.Equal("Client account already created.", Main("J45DCMRAKU5GCYTD"));
        }

        [Fact]
        public void ReplyFormsOfDeviceSetup()
        {
            // GetUninitializedObject skips the constructor, so only gService is set and
            // processData can be called with no other setup.
            var util = (AgentConnectUtil)FormatterServices.GetUninitializedObject(typeof(AgentConnectUtil));
            var client = new GuiServiceInterface(GuiServiceInterface.EnumIAm.DesktopClient);
            typeof(AgentConnectUtil).GetField("gService", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(util, client);
            var service = new GuiServiceInterface(GuiServiceInterface.EnumIAm.acsClientService);
            var arrived = new BlockingCollection<IMsgTransport>();
            service.MessageArrived += (id, m, state) => arrived.Add(m);
            MethodInfo processData = typeof(AgentConnectUtil).GetMethod("processData", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<string, string> reply = data => Run(() => processData.Invoke(util, new object[] { data }));

            var licence = new LicenceCode(4321);
            // The licence reply prints nothing and sends a ClientRetAccount, type 611, with the
            // code's machine id and AES key and AutoRetry set.
            Assert.Equal("", reply("lic;\"" + licence + "\""));
            IMsgTransport sent;
            Assert.True(arrived.TryTake(out sent, 1000));
            var account = new ClientRetAccount(sent);
            Assert.Equal(611, sent.MsgType);
            Assert.Equal(4321, account.MachineId);
            Assert.Equal(licence.AesKey, account.AesKey);
            Assert.True(account.AutoRetry);

            Assert.Equal("Failed with error: Code not valid", reply("fail;\"Code not valid\""));
            // An organisation list arriving in place of a licence is reported as missing account
            // details.
            Assert.Equal("Failed - Not received account details. Installer code could be wrong.", reply("orgs;1,\"A\""));
        }

        [Fact]
        public void PasswordHashIsLowerCaseHexOfSha256()
        {
            // The expected text is SHA-256 of abc, the standard test vector, written as lower-case
            // hex.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", SHA256Helper.ComputeSha256Hash("abc"));
        }
    }
}
