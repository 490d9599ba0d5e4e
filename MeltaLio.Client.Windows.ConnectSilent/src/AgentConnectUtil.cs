/*
 * Registers this machine from the command line by talking to a local sync service and to an HTTP
 * endpoint. The constructor asks the service for its status, then sleeps so the reply, handled in
 * gService_MessageArrived, can fill gServiceStatus before Connect runs. Connect posts the
 * organisation id and value to the devicesetup route and blocks on processDataEvent until the
 * upload completion handler signals it. A "lic" reply becomes a ClientRetAccount sent back to the
 * service. The service's own ClientRetAccount reply then triggers a restart of the sync service
 * executable.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using MeltaLio.Client.Common.ServiceInterface;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine.Licence;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.ClientService;

namespace MeltaLio.Client.Windows.ConnectSilent
{
    public class AgentConnectUtil
    {
        private GuiServiceInterface gService;
        private ClientRetServiceStatus gServiceStatus;
        private MachineInfo gInfo;
        private WebClient gWebRequest;

        /// <summary>
        /// Static, so it is shared across instances. Connect waits on it, and the upload completion
        /// handler sets it on every outcome, so Connect cannot return before the response has been
        /// handled.
        /// </summary>
        static ManualResetEvent processDataEvent = new ManualResetEvent(false);

        /// <summary>
        /// Resolved against the directory of the running assembly in RestartSyncService.
        /// </summary>
        const string syncServiceModuleName = "ZalsaRia.Client.Windows.SyncService.exe";


        public AgentConnectUtil()
        {
            ServicePointManager.DefaultConnectionLimit = 200; //you want connections alot
            ServicePointManager.MaxServicePointIdleTime = 100;
            ServicePointManager.MaxServicePoints = 1000;
            ServicePointManager.SetTcpKeepAlive(false, 0, 0); //disable tcp keepalive packets
            ServicePointManager.Expect100Continue = false; //dont wait for 100 before next connection!!
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // MachineInfo supplies the host name posted to the server.
            gInfo = new MachineInfo();
            gWebRequest = new WebClient();
            gWebRequest.UploadValuesCompleted +=
                new UploadValuesCompletedEventHandler(gWebRequest_UploadValuesCompleted);

            // Create GUI Interface
            gService = new GuiServiceInterface(GuiServiceInterface.EnumIAm.DesktopClient);
            gService.MessageArrived += new GuiServiceInterface.MessageArrivedDelegate(gService_MessageArrived);
            
            //Telling sync service that we started connect util, so that
            // sync service can start watching changes.
            gService.SendMessage(new IMessage(IMsgType.ClientGetServiceStatus));

            // Gives the status reply time to arrive. Connect treats a gServiceStatus that is still
            // null as the service not responding.
            Thread.Sleep(5000);
        }

        /// <summary>
        /// Returns true only when the service reports that the account already exists. The upload
        /// path leaves register false and reports its outcome on the console instead.
        /// </summary>
        public bool Connect(string orgId, string val)
        {
            bool register = false;

            // We got the service status. Now check that new account is already added or not.
            if (gServiceStatus != null)
            {
                if (!gServiceStatus.AccountExists)
                {
                    // Get Login URL
                    var url = loginUrl("devicesetup");

                    // Send http request if we get proper server
                    if (url != null)
                    {
                        var postData = new NameValueCollection();
                        postData.Add("ver", gServiceStatus.ApiVersion.ToString());
                        postData.Add("host", gInfo.MachineName);
                        postData.Add("org", orgId);
                        postData.Add("mac", "-1");
                        postData.Add("val", val);
                        postData.Add("interface", "cmdline");
                        System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                        Uri uri = new Uri(url);
                        gWebRequest.UploadValuesAsync(uri, postData);
                        // Blocks the calling thread until gWebRequest_UploadValuesCompleted calls
                        // Set, including the time spent in useLicenceKey.
                        processDataEvent.WaitOne();
                    }
                }
                else
                {
                    Console.WriteLine("Client account already created.");
                    register = true;
                }
            }
            else
            {
                Console.WriteLine("Error - Sync service not responded. Check service is running or not.");
            }
            return register;
        }

        private void gService_MessageArrived(long guiId, IMsgTransport m, GuiServiceInterface.EnumMsgState state)
        {
            // Only complete messages are processed; other states are ignored.
            if (state != GuiServiceInterface.EnumMsgState.MESSAGE)
                return;
            processMsg(m);
        }

        private void processMsg(IMsgTransport m)
        {
            switch (m.MsgType)
            {
                // CMD - In service heartbeat check from client
                case IMsgType.ClientRetServiceStatus:
                    processGetServiceStatus(m);
                    break;

                // CMD - Get authorized for the client
                case IMsgType.ClientRetAccount:
                    processRetAccount(m);
                    break;
            }
        }

        private void processGetServiceStatus(IMsgTransport m)
        {
            // Replaces the status each time a reply arrives, so Connect reads whichever reply came
            // last.
            gServiceStatus = new ClientRetServiceStatus(m);
            if (gServiceStatus.Online)
            {
                gServiceStatus.LoginMessage = "ConnectSilent app connected to local sync service";
            }
        }

        private void processRetAccount(IMsgTransport m)
        {
            ClientRetAccount acc = new ClientRetAccount(m);
            // The restart is started before the console message, and its process is not waited on.
            RestartSyncService();
            Console.WriteLine("Sync service connected to the new device successfully. New Machine ID: " + acc.MachineId);
        }

        private void RestartSyncService()
        {
            Process pr = new Process();
            var workingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            // CodeBase is a file URI, so the directory comes back with a "file:\" prefix ahead of
            // the drive path. Removing the first six characters leaves a plain path: for example,
            // file:\C:\app becomes C:\app\ZalsaRia.Client.Windows.SyncService.exe.
            var fileName = Path.Combine(workingDir, syncServiceModuleName).Remove(0, 6);
            // Launched with -r and no window; the started process is not awaited.
            pr.StartInfo = new ProcessStartInfo(fileName, "-r")
            {
                RedirectStandardError = false,
                RedirectStandardInput = false,
                RedirectStandardOutput = false,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            pr.Start();
        }


        private string loginUrl(string routePath)
        {
            string url;

            // bool.Parse throws if the UseHttps setting is absent or is not true/false, so the app
            // config must contain it.
            var useHttps = bool.Parse(ConfigurationManager.AppSettings["UseHttps"]);

            if (useHttps)
            {
                // The URL is the scheme, then the status Domain, then the route, joined by
                // slashes.
                url = string.Format("https://{0}/{1}", gServiceStatus.Domain, routePath);
            }
            else
            {
                url = string.Format("http://{0}/{1}", gServiceStatus.Domain, routePath);
            }

            return url;
        }

        private void gWebRequest_UploadValuesCompleted(object sender, UploadValuesCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Console.WriteLine("Connection error: " + e.Error);
            }
            else
            {
                // An empty response body is taken to mean rejected credentials.
                if (e.Result != null && e.Result.Length > 0)
                {
                    // Encoding.Default decodes the body with the system's default code page.
                    var downloadStr = System.Text.Encoding.Default.GetString(e.Result);
                    processData(downloadStr);
                }
                else
                {
                    Console.WriteLine("Error - Username / Password is incorrect");
                }
            }
            processDataEvent.Set();
        }

        private void processData(string downloadedData)
        {
            // The expected reply is a keyword and a quoted value separated by ';'. For example,
            // lic;"ABC" gives the keyword lic and the code ABC once the quotes are trimmed.
            var data = downloadedData.Split(new char[] { ';' });
            if (data[0] == "lic")
            {
                var code = data[1].Trim(new char[] { '"' });
                useLicenceKey(code);
            }
            else if (data[0] == "fail")
            {
                Console.WriteLine("Failed with error: " + data[1].Trim(new char[] { '"' }));
            }
            else
            {
                Console.WriteLine("Failed - Not received account details. Installer code could be wrong.");
            }
        }

        /// <summary>
        /// Runs inside the upload completion handler, before processDataEvent is set. The 4 second
        /// sleep therefore keeps Connect waiting while the service replies with ClientRetAccount
        /// and processRetAccount restarts the sync service.
        /// </summary>
        private void useLicenceKey(string codeStr)
        {
            LicenceCode code = new LicenceCode(codeStr);

            // Send info to the local service
            ClientRetAccount account = new ClientRetAccount();
            account.MachineId = code.MachineId;
            account.AesKey = code.AesKey;
            account.AutoRetry = true;
            gService.SendMessage(account);

            Thread.Sleep(4000);
        }
    }
}
