/*
 * Drives the Connect window's FormMain as a user and the sync service would, with the test playing
 * the service end of the local message channel. Each test points GuiServiceInterface at a fresh
 * message folder, opens the form, and pumps the WinForms loop until a private field shows the
 * expected state. Server replies go straight to the private processData, and private controls and
 * handlers are reached through reflection, so renaming those members breaks these tests. Dispose
 * closes the form and restores the static settings saved when the instance was built.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeltaLio.Client.Common.ServiceInterface;
using MeltaLio.Client.WindowsConnect;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine.Licence;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.ClientService;
using Xunit;

namespace Tests.Connect
{
    // The Connect window's FormMain on an X display: the one of the environment, else an Xvfb started here, which
    // a shell ends once this process has gone.
    public class ConnectFormTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder and no message
        /// files from another test's channel.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "gui " + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        /// <summary>
        /// GuiServiceInterface settings are static, so their earlier values are saved here and put
        /// back in Dispose.
        /// </summary>
        readonly string oldFolder = GuiServiceInterface.MessageFilePath;
        readonly int oldTimeout = GuiServiceInterface.ConnectTimeout;
        /// <summary>
        /// Collects the form's messages other than the status request, for tests that check what
        /// reaches the service.
        /// </summary>
        readonly BlockingCollection<IMsgTransport> toService = new BlockingCollection<IMsgTransport>();
        /// <summary>
        /// Set by Open; Dispose calls Close on it, so every test must call Open.
        /// </summary>
        FormMain form;

        static ConnectFormTests()
        {
            // An existing display is used as it is, so only a headless run starts its own server.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                return;
            // Xvfb writes the display number it chose to descriptor 3, which 3>&1 sends to the
            // shell's stdout while Xvfb's own output goes to /dev/null; the loop checks this
            // process id each second with kill -0 and kills Xvfb once the test process is gone.
            string script = string.Format("Xvfb -displayfd 3 -nolisten tcp 3>&1 >/dev/null 2>&1 & x=$!; while kill -0 {0} 2>/dev/null; do sleep 1; done; kill $x",
                Process.GetCurrentProcess().Id);
            var xvfb = Process.Start(new ProcessStartInfo("sh", "-c '" + script + "'") { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine waits for that number, so DISPLAY is set before any form is created; as a
            // static constructor this runs once for all tests of the class.
            Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
        }

        public ConnectFormTests()
        {
            GuiServiceInterface.MessageFilePath = folder;
            GuiServiceInterface.ConnectTimeout = 1500;
        }

        public void Dispose()
        {
            form.Close();
            form.Dispose();
            GuiServiceInterface.MessageFilePath = oldFolder;
            GuiServiceInterface.ConnectTimeout = oldTimeout;
            Directory.Delete(folder, true);
        }

        // A service end that answers the status request as the sync service does.
        void StartService(string domain = "127.0.0.1:1")
        {
            // The service end shares the form's message folder; its handler is attached before
            // Open, so the form's status request finds it listening.
            var service = new GuiServiceInterface(GuiServiceInterface.EnumIAm.acsClientService);
            service.MessageArrived += (id, m, state) =>
            {
                // 601 is the status request; the reply carries the request's MsgId so the form can
                // match it, and Domain names the web host the form contacts, as the empty-reply
                // test shows.
                if (m.MsgType == 601)
                    service.SendMessage(id, new ClientRetServiceStatus { MsgId = m.MsgId, ApiVersion = new Version(1, 0), LoginMessage = "Not logged on", Domain = domain });
                else
                    toService.Add(m);
            };
        }

        void Open(Func<bool> until)
        {
            // Showing the form starts its request to the service; the condition then waits for the
            // answer or Pump's limit.
            form = new FormMain();
            form.Show();
            Pump(until);
        }

        static void Pump(Func<bool> until)
        {
            // Pump returns after five seconds even if until stays false, leaving the assertion
            // after it to fail; DoEvents lets the form handle queued messages between checks.
            var watch = Stopwatch.StartNew();
            while (!until() && watch.ElapsedMilliseconds < 5000)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Reads a private instance field of the form by name; a wrong name makes GetField return
        /// null and the call throw NullReferenceException.
        /// </summary>
        T Field<T>(string name) => (T)typeof(FormMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// Invokes a private event handler as its control would, with the form as sender and empty
        /// event args.
        /// </summary>
        void Call(string handler) => typeof(FormMain).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });

        /// <summary>
        /// Feeds one server reply line to the form's processData on the test thread.
        /// </summary>
        void Reply(string data) => typeof(FormMain).GetMethod("processData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { data });

        /// <summary>
        /// Option items are of a type not reachable here, so their public Id field is read by
        /// reflection.
        /// </summary>
        long Id(object optionItem) => (long)optionItem.GetType().GetField("Id").GetValue(optionItem);

        [Fact]
        public void OrgsThenDevicesThenLicenceReachTheService()
        {
            StartService();
            Open(() => Field<object>("gServiceStatus") != null);
            Assert.True(Field<Button>("button_login").Enabled);
            // The form shows the service's LoginMessage after a line break.
            Assert.Equal("\nNot logged on", Field<Label>("label_info").Text);

            // A reply is a keyword followed by semicolon-separated id,"name" pairs; here
            // organisations 12 and 15.
            Reply("orgs;12,\"North\";15,\"South\"");
            var orgs = Field<ComboBox>("comboBox_org");
            Assert.Equal(new[] { "North", "South" }, new[] { orgs.Items[0].ToString(), orgs.Items[1].ToString() });
            Assert.Equal("Select Client", Field<Button>("button_login").Text);
            // With organisations listed, login stays off until one is chosen.
            Assert.False(Field<Button>("button_login").Enabled);
            orgs.SelectedIndex = 1;
            Assert.True(Field<Button>("button_login").Enabled);

            // this machine's own name among the devices selects that device
            Reply("macs;7,\"PC1\";9,\"" + new MachineInfo().MachineName + "\";org;15,\"South\"");
            Assert.Equal(2, Field<ComboBox>("comboBox_device").Items.Count);
            Assert.True(Field<RadioButton>("radioButton_existingDevice").Checked);
            Assert.Equal(9, Id(Field<object>("gSelectedDev")));
            // The device reply also names org 15, which the form selects in the org box.
            Assert.Equal(15, Id(Field<object>("gSelectedOrg")));
            Assert.Equal("South", orgs.SelectedItem.ToString());
            Assert.Equal("Setup Device Account", Field<Button>("button_login").Text);

            var licence = new LicenceCode(5001);
            // The form takes the quoted licence code and sends a ClientRetAccount with its machine
            // id and AES key.
            Reply("lic;\"" + licence + "\"");
            IMsgTransport sent;
            // TryTake waits up to two seconds for the message to pass through the channel.
            Assert.True(toService.TryTake(out sent, 2000));
            var account = new ClientRetAccount(sent);
            Assert.Equal(611, sent.MsgType);
            Assert.Equal(5001, account.MachineId);
            Assert.Equal(licence.AesKey, account.AesKey);
            // Login stays off while the account is being set up.
            Assert.False(Field<Button>("button_login").Enabled);
        }

        [Fact]
        public void AuthTypeOneShowsThePinBox()
        {
            StartService();
            Open(() => Field<object>("gServiceStatus") != null);
            // AuthType 1 shows the PIN box; another value hides it again.
            Reply("AuthType;\"1\"");
            Assert.True(Field<TextBox>("textBox_Google2FA_PIN").Visible);
            Reply("AuthType;\"x\"");
            Assert.False(Field<TextBox>("textBox_Google2FA_PIN").Visible);
        }

        [Fact]
        public void FailShowsTheServersTextAndOtherRepliesAnError()
        {
            StartService();
            Open(() => Field<object>("gServiceStatus") != null);
            // The orgs reply first puts the form into organisation choice, so the fail reply is
            // checked for leaving that state: text shown, button back to Login, org box hidden.
            Reply("orgs;12,\"North\"");
            Reply("fail;\"Username or password is incorrect\"");
            Assert.Equal("Username or password is incorrect", Field<Label>("label_info").Text);
            Assert.Equal("Login", Field<Button>("button_login").Text);
            Assert.False(Field<ComboBox>("comboBox_org").Visible);
            // A reply the form does not know ends in the generic error text.
            Reply("nonsense");
            Assert.Equal("An error occured", Field<Label>("label_info").Text);
        }

        [Fact]
        public void EmptyReplyToALoginLetsTheCredentialsBeCorrected()
        {
            Tests.Server.ClientSettings.Ensure();
            // Port 0 makes the OS pick a free port; the listener is stopped at once so
            // HttpListener can bind that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string host = "127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://" + host + "/");
            http.Start();
            // every request (auth-type lookup, login) gets an empty body
            Task.Run(() => { try { while (true) http.GetContext().Response.Close(new byte[0], false); } catch (Exception) { } });
            // http.Close in finally makes GetContext throw, and the catch then ends the answering
            // loop.
            try
            {
                // The service status names the HTTP listener as domain, so the form's web requests
                // go there.
                StartService(host);
                Open(() => Field<object>("gServiceStatus") != null);
                var login = Field<Button>("button_login");
                Field<TextBox>("textBox_username").Text = "demo";
                // Login is turned off first, so its coming back on shows the auth-type lookup for
                // the username has finished.
                login.Enabled = false;
                Call("textBox_username_Leave");
                Pump(() => login.Enabled);
                // An empty auth-type reply leaves no message.
                Assert.Equal("", Field<Label>("label_info").Text);

                Call("button_login_Click");
                // An empty login reply is reported as wrong credentials, and both fields stay
                // editable for another try.
                Pump(() => Field<Label>("label_info").Text == "Username / Password is incorrect");
                Assert.Equal("Username / Password is incorrect", Field<Label>("label_info").Text);
                Assert.True(Field<TextBox>("textBox_username").Enabled);
                Assert.True(Field<TextBox>("textBox_password").Enabled);
            }
            finally { http.Close(); }
        }

        [Fact]
        public void WithoutServiceTheFormOffersRefresh()
        {
            Tests.Server.ClientSettings.Ensure();
            // With no service end, the form gives up waiting and shows the refresh button.
            Open(() => Field<Button>("button_localRefresh").Visible);
            Assert.Equal("Local Sync Service is not running or not responding", Field<Label>("label_info").Text);
            Assert.False(Field<Button>("button_login").Enabled);
            // a username left without the service's web host asks nothing
            Field<TextBox>("textBox_username").Text = "demo";
            // Returning without an exception is the check, since Invoke passes on any exception
            // from the handler as TargetInvocationException.
            Call("textBox_username_Leave");
        }
    }
}
