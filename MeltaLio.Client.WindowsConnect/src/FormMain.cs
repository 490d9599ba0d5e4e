/*
 * Registers this machine as a device with a remote server, working with both a web endpoint and a
 * local sync service. On start it asks the local service for its status over GuiServiceInterface,
 * and the reply supplies the server domain and API version that later web posts need. Leaving the
 * username field asks the server for the account's auth type, and each login click posts
 * credentials plus any chosen client and device through one shared WebClient. The
 * semicolon-separated replies are turned by processData into the next step: choose a client,
 * choose a device, forward a licence code, or show a failure. The local service's account reply
 * then switches the button to Done and restarts the sync service.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Threading;

using MeltaLio.Client.Common.ServiceInterface;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine.Licence;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.ClientService;
using MeltaLio.Common.Security;

namespace MeltaLio.Client.WindowsConnect {
    public partial class FormMain : Form {
        /// <summary>
        /// Severity of a status message; displayLabel maps each value to a text colour for
        /// label_info.
        /// </summary>
        private enum EnumInfoMsgType {
            Info,
            Good,
            Warning,
            Error
        }

        /// <summary>
        /// Id/name pair held in the client and device combo boxes; ToString supplies the text the
        /// combo box shows.
        /// </summary>
        private class OptionItem {
            public long Id;
            public string Name;
            public OptionItem(long id, string name) {
                Id = id;
                Name = name;
            }
            public override string ToString() {
                return Name;
            }
            /// <summary>
            /// The organisation of a "macs" reply is a new item given to comboBox_org.SelectedItem:
            /// matched by Id it selects the listed one. (Mono's ComboBox clears the selection for an
            /// item not in the list, which would reset gSelectedOrg to null.)
            /// </summary>
            public override bool Equals(object obj) {
                return obj is OptionItem && ((OptionItem)obj).Id == Id;
            }
            public override int GetHashCode() {
                return Id.GetHashCode();
            }
        }
        
        /// <summary>
        /// Executable file name that RestartSyncService looks for in the directory of this
        /// assembly.
        /// </summary>
        private const string syncServiceModuleName = "ZalsaRia.Client.Windows.SyncService.exe";
        
        /// <summary>
        /// Source of the machine name sent as "host" and matched against device names in a "macs"
        /// reply.
        /// </summary>
        private MachineInfo gInfo;
        /// <summary>
        /// Single WebClient shared by the auth-type lookup and the login posts, so only one upload
        /// can run at a time; canProceedWithWebRequest checks IsBusy before each call.
        /// </summary>
        private WebClient gWebRequest;
        /// <summary>
        /// Client chosen for this login; once non-null its Id is sent as "org" on the next login
        /// click.
        /// </summary>
        private OptionItem gSelectedOrg;
        /// <summary>
        /// Device chosen for this login; Id -1 stands for "New Device", and once non-null its Id is
        /// sent as "mac".
        /// </summary>
        private OptionItem gSelectedDev;
        /// <summary>
        /// Message channel to the local sync service; replies come back through MessageArrived.
        /// </summary>
        private GuiServiceInterface gService;
        /// <summary>
        /// Last status reply from the local service; null until one arrives, and loginUrl returns
        /// null while it is null.
        /// </summary>
        private ClientRetServiceStatus gServiceStatus;

        public FormMain() {
            InitializeComponent();

            // Tune ServicePointManager
            ServicePointManager.DefaultConnectionLimit = 200;
            // These ServicePointManager settings are static, so they apply to every HTTP
            // connection made in this process, not just this form's WebClient.
            ServicePointManager.MaxServicePointIdleTime = 100;
            ServicePointManager.MaxServicePoints = 1000;
            ServicePointManager.SetTcpKeepAlive(false, 0, 0);
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Accepts a server certificate only when the TLS handshake reports no policy errors.
            ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
            // Tune Done

            gWebRequest = new WebClient();
            gSelectedOrg = null;
            // One handler serves both kinds of upload; it tells the auth-type lookup apart by its
            // UserState.
            gWebRequest.UploadValuesCompleted += gWebRequest_UploadValuesCompleted;
            gInfo = new MachineInfo();

            // MessageArrived is subscribed before loadServiceStatus sends the first request, so
            // the status reply has a handler when it arrives.
            gService = new GuiServiceInterface(GuiServiceInterface.EnumIAm.DesktopClient);
            gService.MessageArrived += gService_MessageArrived;
            loadServiceStatus();
        }
        /// <summary>
        /// Signature used to re-enter gService_MessageArrived on the UI thread through Invoke.
        /// </summary>
        private delegate void Service_MessageArrivedDelegate(long guiId,IMsgTransport m, GuiServiceInterface.EnumMsgState state);

        /// <summary>
        /// Runs when either upload finishes. The login button is re-enabled for every outcome, and
        /// the text boxes are unlocked again on error or empty login reply.
        /// </summary>
        private void gWebRequest_UploadValuesCompleted(object sender, UploadValuesCompletedEventArgs e) {
            button_login.Enabled = true;
            if (e.Error != null) {
                displayLabel(EnumInfoMsgType.Error, e.Error.Message);
                textBox_username.Enabled = true;
                textBox_password.Enabled = true;

                Log.Error("Zalrovel Connect", "Error connnecting", "Following error recieved. {0}", e.Error);

                // Reading e.Result when Error is set raises an exception, so this extra log of the
                // response body is best effort and the empty catch absorbs that failure.
                try {
                    if (e.Result != null && e.Result.Length > 0) {
                        Log.Error("Zalrovel Connect", "Error connnecting", "Following error recieved. {0}", Encoding.Default.GetString(e.Result));
                    }
                } catch (Exception) {

                }
            } else {
                // A successful login call with an empty body is treated as rejected credentials;
                // an empty reply to the auth-type lookup (UserState "AuthType") changes nothing.
                if (e.Result != null && e.Result.Length > 0) { // Successfull
                    string downloadedData = Encoding.Default.GetString(e.Result);
                    processData(downloadedData);
                } else if (e.UserState == null) { // not the auth-type lookup
                    displayLabel(EnumInfoMsgType.Error, "Username / Password is incorrect");
                    textBox_username.Enabled = true;
                    textBox_password.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Splits a reply on ';' and treats the first piece as its tag. For example,
        /// "orgs;12,\"A\";15,\"B\"" gives pieces "orgs", "12,\"A\"" and "15,\"B\"". The first has
        /// no comma and is skipped, so the client list becomes A (12) and B (15).
        /// </summary>
        private void processData(string downloadedData) {
            string[] piece = downloadedData.Split(new char[] { ';' });

            // Server wants a client chosen: the list is rebuilt and the button stays disabled
            // until comboBox_org_SelectedIndexChanged enables it.
            if (piece[0] == "orgs") {

                button_login.Enabled = false;

                comboBox_org.Items.Clear();
                gSelectedOrg = null;

                // Entries must be exactly "id,name" with a numeric id; anything else, including
                // the tag itself, is dropped silently.
                foreach (string organisation in piece) {
                    string[] organisationPart = organisation.Split(new char[] { ',' });
                    if (organisationPart.Length == 2) {
                        long id = 0;
                        if (long.TryParse(organisationPart[0], out id)) {
                            comboBox_org.Items.Add(new OptionItem(id, organisationPart[1].Trim(new char[] { '\"' })));
                        }
                    }
                }

                label_org.Visible = true;
                comboBox_org.Visible = true;

                button_login.Text = "Select Client";
                displayLabel(EnumInfoMsgType.Info, "Please select a client");
            } else if (piece[0] == "macs") {

                button_login.Enabled = false;
                button_login.Focus();

                comboBox_device.Items.Clear();

                // Default to a new device (-1) until a listed device matches this machine or the
                // user picks one.
                gSelectedDev = new OptionItem(-1, "");

                // Unchecking the existing-device option fires its CheckedChanged handler, which
                // also resets gSelectedDev to -1.
                radioButton_newDevice.Checked = true;

                bool parsePart = false;

                foreach (string macORorg in piece) {
                    if (macORorg == "org") {
                        parsePart = true;
                    }

                    if (parsePart == false) {
                        string[] macPart = macORorg.Split(new char[] { ',' });
                        if (macPart.Length == 2) {
                            long id = 0;
                            if (long.TryParse(macPart[0], out id)) {
                                OptionItem item = new OptionItem(id, macPart[1].Trim(new char[] { '\"' }));
                                comboBox_device.Items.Add(item);

                                // Case-insensitive match on this machine's name preselects that
                                // device. The radio is checked first, so its handler sees no
                                // selection and disables the button. Setting SelectedItem then
                                // fires comboBox_device_SelectedIndexChanged, which stores the
                                // item and re-enables the button.
                                if (String.Equals(gInfo.MachineName, item.Name, StringComparison.CurrentCultureIgnoreCase)) {
                                    radioButton_existingDevice.Checked = true;
                                    comboBox_device.SelectedItem = item;
                                }
                            }
                        }
                    } else {
                        string[] orgPart = macORorg.Split(new char[] { ',' });
                        if (orgPart.Length == 2) {
                            long id = 0;
                            if (long.TryParse(orgPart[0], out id)) {
                                // Each parsed client piece replaces gSelectedOrg, so when several
                                // follow "org" the last one wins.
                                gSelectedOrg = new OptionItem(id, orgPart[1].Trim(new char[] { '\"' }));

                                // The client is added to the list only when none were offered
                                // earlier; otherwise the existing entry is selected through
                                // OptionItem.Equals.
                                if (comboBox_org.Items.Count < 1) {
                                    comboBox_org.Items.Add(gSelectedOrg);
                                }

                                comboBox_org.SelectedItem = gSelectedOrg;
                            }
                        }
                    }
                }
                button_login.Enabled = true;
                comboBox_device.Visible = true;
                label_device.Visible = true;
                radioButton_newDevice.Visible = true;
                radioButton_existingDevice.Visible = true;
                label_org.Visible = true;
                comboBox_org.Visible = true;
                comboBox_org.Enabled = false; // Only one client is assigned to one account. Hence it cannot be changed due to UI design limitations.

                button_login.Text = "Setup Device Account";
                displayLabel(EnumInfoMsgType.Info, "Select New Device to create a new account or select an existing device account if this is a returning device");
            } else if (piece[0] == "lic") {

                button_login.Enabled = false;
                string useCode = piece[1].Trim(new char[] { '\"' });
                useLicenceKey(useCode);
            } else if (piece[0] == "AuthType") {
                int value = 0;
                if (int.TryParse(piece[1].Trim(new char[] { '\"' }), out value))
                {
                   if (value == 1) 
                   {
                       SetVisibleGoogle2FAInputsControls(true);
                   }
                   else 
                   {
                       SetVisibleGoogle2FAInputsControls(false);
                   }
                }
                else 
                {
                    SetVisibleGoogle2FAInputsControls(false);
                }
            } else if (piece[0] == "fail") {

                displayLabel(EnumInfoMsgType.Error, piece[1].Trim(new char[] { '\"' }));
                reset();
            } else {
                displayLabel(EnumInfoMsgType.Error, "An error occured");
                reset();
            }
        }

        /// <summary>
        /// Shows or hides the PIN label and box together. The PIN text is always posted, so it is
        /// sent empty while hidden.
        /// </summary>
        private void SetVisibleGoogle2FAInputsControls(bool visible)
        {
            this.label_Google2FA_PIN.Visible = visible;
            this.textBox_Google2FA_PIN.Visible = visible;
        }

        /// <summary>
        /// Returns to the first login step: selection controls hidden and re-enabled, both
        /// selections cleared, and the button text back to "Login". The PIN inputs and the message
        /// label are left as they are.
        /// </summary>
        private void reset() {
            textBox_username.Enabled = true;
            textBox_password.Enabled = true;

            comboBox_org.Visible = false;
            comboBox_device.Visible = false;
            comboBox_device.Enabled = true;
            label_device.Visible = false;
            label_org.Visible = false;
            radioButton_newDevice.Visible = false;
            radioButton_existingDevice.Visible = false;
            radioButton_newDevice.Enabled = true;
            radioButton_existingDevice.Enabled = true;
            gSelectedDev = null;
            gSelectedOrg = null;

            comboBox_org.Enabled = true;

            button_login.Text = "Login";
        }

        /// <summary>
        /// Sends the licence's machine id and key to the local service; its ClientRetAccount reply
        /// is handled by processRetAccount.
        /// </summary>
        private void useLicenceKey(string codeStr) {
            LicenceCode.Validate(codeStr);
            LicenceCode code = new LicenceCode(codeStr);

            ClientRetAccount message = new ClientRetAccount();
            message.MachineId = code.MachineId;
            message.AesKey = code.AesKey;
            message.AutoRetry = true;
            gService.SendMessage(message);
        }

        private string loginUrl(string routePath) {
            string url;
            // No URL (null) until the local service has told its web host.
            if (gServiceStatus == null) {
                return null;
            }
            if (Boolean.Parse(ConfigurationManager.AppSettings["UseHttps"])) {
                url = string.Format("https://{0}/{1}", gServiceStatus.Domain, routePath);
            } else {
                url = string.Format("http://{0}/{1}", gServiceStatus.Domain, routePath);
            }
            Log.Info("Zalrovel Connect", "Web Request", "Authenticating with {0}", url);
            return url;
        }

        /// <summary>
        /// Unsubscribes before cancelling, so a cancelled upload's completion event does not reach
        /// the handler while the form closes.
        /// </summary>
        private void cleanupRequest() {
            if (gWebRequest != null) {
                gWebRequest.UploadValuesCompleted -= gWebRequest_UploadValuesCompleted;
                gWebRequest.CancelAsync();
                gWebRequest.Dispose();
                gWebRequest = null;
            }
        }

        /// <summary>
        /// Storing the choice is enough: the next login click sends it as "org".
        /// </summary>
        private void comboBox_org_SelectedIndexChanged(object sender, EventArgs e) {
            gSelectedOrg = (OptionItem)comboBox_org.SelectedItem;
            button_login.Enabled = true;
        }

        /// <summary>
        /// Fires on both check and uncheck. The new-device path leaves -1 and enables the button,
        /// while the existing-device path needs a device already selected in the combo box.
        /// </summary>
        private void radioButton_existingDevice_CheckedChanged(object sender, EventArgs e) {
            gSelectedDev = new OptionItem(-1, "");

            bool enable = true;

            if (radioButton_existingDevice.Checked) {
                enable = (comboBox_device.SelectedItem != null);
                if (enable) {
                    gSelectedDev = (OptionItem)comboBox_device.SelectedItem;
                }
            }

            button_login.Enabled = enable;
            if (enable) {
                button_login.Focus();
            }
        }

        private void comboBox_device_SelectedIndexChanged(object sender, EventArgs e) {
            gSelectedDev = (OptionItem)comboBox_device.SelectedItem;
            button_login.Enabled = true;
            button_login.Focus();
        }

        private void button_cancel_Click(object sender, EventArgs e) {
            Close();
        }

        /// <summary>
        /// The button text tracks the step: "Login", "Select Client", "Setup Device Account", then
        /// "Done", which processRetAccount sets and which just closes the form. Every other step
        /// reposts the credentials together with whatever has been selected so far.
        /// </summary>
        private void button_login_Click(object sender, EventArgs e) {
            if (button_login.Text == "Done") {
                Close();
                return;
            }

            textBox_username.Enabled = false;
            textBox_password.Enabled = false;
            button_login.Enabled = false;

            NameValueCollection data = new NameValueCollection();

            data.Add("user", textBox_username.Text);
            // The password is posted as the output of SHA256Helper.ComputeSha256Hash, never as
            // typed text.
            data.Add("pass", SHA256Helper.ComputeSha256Hash(textBox_password.Text));
            // loadServiceStatus keeps this button disabled until processGetServiceStatus has
            // stored gServiceStatus, which this line reads.
            data.Add("ver", gServiceStatus.ApiVersion.ToString());
            data.Add("host", gInfo.MachineName);
            data.Add("google2fapin", textBox_Google2FA_PIN.Text);
            data.Add("interface", "GUI");
            

            // A device is sent only together with a client. The first click sends neither, and the
            // server's reply decides the next step.
            if (gSelectedOrg != null) {
                comboBox_org.Enabled = false;
                data.Add("org", gSelectedOrg.Id.ToString());
                if (gSelectedDev != null) {
                    comboBox_device.Enabled = false;
                    radioButton_newDevice.Enabled = false;
                    radioButton_existingDevice.Enabled = false;
                    data.Add("mac", gSelectedDev.Id.ToString());
                }
            }

            displayLabel(EnumInfoMsgType.Info, "Contacting server...");

            string webRequestUrl = loginUrl("devicelogin");

            if (webRequestUrl != null) {
                // ORs TLS 1.2 into the flags already set, leaving any others in place.
                ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
                Uri webUrl = new Uri(webRequestUrl);
                // Check for retries and wails while web request is completed. Then proceed with the web request
                if (canProceedWithWebRequest(3)) {
                    gWebRequest.UploadValuesAsync(webUrl, data);
                    Log.Info("Zalrovel Connect", "Web Request", "Web request completed.");
                } else {
                    Log.Error("Zalrovel Connect", "Web Request", "Webrequest is in progress, So can't make another Web request to perform Login action");
                }
            }
        }

        /// <summary>
        /// Releases the web client and stops receiving local-service messages, so no handler runs
        /// against the closed form.
        /// </summary>
        private void FormMain_FormClosing(object sender, FormClosingEventArgs e) {
            cleanupRequest();
            gService.MessageArrived -= gService_MessageArrived;
        }

        private void Button_localRefreshClick(object sender, EventArgs e) {
            loadServiceStatus();
        }

        private void LinkLabelLinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            // The Tag holds the management URL set in processRetAccount.
            Process.Start((string)this.linkLabel.Tag);
        }

        private void RestartSyncService() {
            // CodeBase is a URI, so the combined path starts with a scheme prefix; Remove(0, 6)
            // strips its first six characters to leave a file path. The service is started with
            // "-r", hidden, and without redirected streams.
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(
				Path.GetDirectoryName(
					Assembly.GetExecutingAssembly().GetName().CodeBase
				), syncServiceModuleName
			).Remove(0, 6), "-r");

            startInfo.RedirectStandardError = false;
            startInfo.RedirectStandardInput = false;
            startInfo.RedirectStandardOutput = false;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            Process.Start(startInfo);
        }
        
        /// <summary>
        /// Clears the message, shows the spinner and disables login until a status reply or
        /// connection error arrives in gService_MessageArrived.
        /// </summary>
        private void loadServiceStatus() {
            displayLabel(EnumInfoMsgType.Info, "");

            label_checkservice.Visible = true;
            pictureBox_spinner.Visible = true;
            button_login.Enabled = false;
            button_localRefresh.Visible = false;
            gService.SendMessage(new IMessage(IMsgType.ClientGetServiceStatus));
        }

        /// <summary>
        /// May be raised off the UI thread; in that case it re-invokes itself through Invoke so
        /// that all control updates happen on the UI thread.
        /// </summary>
        private void gService_MessageArrived(long guiId, IMsgTransport m, GuiServiceInterface.EnumMsgState state) {
            if (!this.InvokeRequired) {
                switch (state) {
                    case GuiServiceInterface.EnumMsgState.MESSAGE:
                        processMsg(m);
                        break;

                    case GuiServiceInterface.EnumMsgState.ERROR_BADDATA:
                        displayLabel(EnumInfoMsgType.Error, "Error receiving data from local sync service");
                        break;

                    // Only a connection failure offers the Refresh button, which repeats
                    // loadServiceStatus.
                    case GuiServiceInterface.EnumMsgState.ERROR_CONNECT:
                        displayLabel(EnumInfoMsgType.Error, "Local Sync Service is not running or not responding");
                        button_localRefresh.Visible = true;
                        pictureBox_spinner.Visible = false;
                        label_checkservice.Visible = false;
                        break;
                }
            } else {
                this.Invoke(new Service_MessageArrivedDelegate(gService_MessageArrived), new object[] { guiId, m, state });
            }
        }

        private void processMsg(IMsgTransport m) {
            // Types other than 602 and 611 are ignored.
            switch (m.MsgType) {
                case IMsgType.ClientRetServiceStatus:
                    processGetServiceStatus(m);
                    break;
                case IMsgType.ClientRetAccount:
                    processRetAccount(m);
                    break;
            }
        }

        /// <summary>
        /// Stores the status whose Domain and ApiVersion later web posts need, and enables login.
        /// </summary>
        private void processGetServiceStatus(IMsgTransport m) {
            gServiceStatus = new ClientRetServiceStatus(m);

            label_checkservice.Visible = false;
            pictureBox_spinner.Visible = false;
            button_localRefresh.Visible = false;
            button_login.Enabled = true;

            if (gServiceStatus.Online) {
                gServiceStatus.LoginMessage = "Connected to Local Service";
            }

            // The leading newline moves the text down one line inside the two-line label_info.
            displayLabel(gServiceStatus.Online ? EnumInfoMsgType.Good : EnumInfoMsgType.Info, "\n" + gServiceStatus.LoginMessage);
        }

        /// <summary>
        /// Final step: the local service has accepted the account, so the form waits on it, links
        /// to the device's management page and restarts the sync service.
        /// </summary>
        private void processRetAccount(IMsgTransport m) {
            ClientRetAccount message = new ClientRetAccount(m);

            label_checkservice.Text = "Waiting for local service to connect to ZalsaRia server";
            label_checkservice.Visible = true;
            pictureBox_spinner.Visible = true;
            button_login.Enabled = true;
            button_login.Focus();
            button_login.Text = "Done";

            if (Boolean.Parse(ConfigurationManager.AppSettings["UseHttps"])) {
                linkLabel.Tag = string.Format("https://{0}/manager/mac/{1}", gServiceStatus.Domain, message.MachineId);
            } else {
                linkLabel.Tag = string.Format("http://{0}/manager/mac/{1}", gServiceStatus.Domain, message.MachineId);
            }
            linkLabel.Visible = true;

            RestartSyncService();
        }

        /// <summary>
        /// Unknown types keep black; every message, empty ones included, is also written to the
        /// log.
        /// </summary>
        private void displayLabel(EnumInfoMsgType type, string text) {
            Color forecolor = Color.Black;
            switch (type) {
                case EnumInfoMsgType.Info: forecolor = Color.DimGray; break;
                case EnumInfoMsgType.Good: forecolor = Color.DarkGreen; break;
                case EnumInfoMsgType.Warning: forecolor = Color.DarkOrange; break;
                case EnumInfoMsgType.Error: forecolor = Color.Maroon; break;
            }

            label_info.ForeColor = forecolor;
            label_info.Text = text;

            Log.Info("Zalrovel Connect", "Status", "Following notice recieved. {0}", text);
        }

        /// <summary>
        /// Leaving a non-empty username asks the server for its auth type. UserState "AuthType"
        /// lets the shared completion handler ignore an empty reply instead of treating it as a
        /// failed login.
        /// </summary>
        private void textBox_username_Leave(object sender, EventArgs e) {
            displayLabel(EnumInfoMsgType.Info, "");
            if (textBox_username.Text != "") {
                string webRequestUrl = loginUrl("devicegetauthtype");
                if (webRequestUrl != null) {
                    ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
                    Uri webUrl = new Uri(webRequestUrl);
                    NameValueCollection data = new NameValueCollection();
                    data.Add("user", textBox_username.Text);
                    // Check for retries and wails while web request is completed. Then proceed with the web request
                    if (canProceedWithWebRequest(3)) {
                        gWebRequest.UploadValuesAsync(webUrl, "POST", data, "AuthType");
                        Log.Info("Zalrovel Connect", "Web Request", "Web request to get Authentication Type is completed.");
                    } else {
                        Log.Error("Zalrovel Connect", "Web Request", "Webrequest is in progress, So can't make another Web request to check the user: {0}", textBox_username.Text);
                    }
                }
            }
        }

        /// <summary>
        /// Checks IsBusy up to retries times (values of 0 or less become 3), sleeping one second on
        /// the calling thread after each busy check. For example, with 3 retries and an upload that
        /// finishes after 1.5 s, it sleeps twice and returns true on the third check. If the upload
        /// stays busy, it sleeps three times and returns false.
        /// </summary>
        private bool canProceedWithWebRequest(int retries) {
            bool canDo = false;

            if (retries <= 0) {
                retries = 3;
            }

            for (int retriesCounter = 1; retriesCounter <= retries; retriesCounter++) {
                if (gWebRequest.IsBusy) {
                    Thread.Sleep(1000); // Wait for a second before you retry performing web request.
                } else { // WebRequest is not busy with another ongoing web requests.
                    canDo = true;
                    break;
                }
            }
            return canDo;
        }
    }
}
