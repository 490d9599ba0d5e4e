/*
 * Wraps one client Connection and turns its traffic into events and replies. The constructor loads
 * the domain, port and id from PhysicalClient settings, subscribes to logon and message events,
 * and builds the data-item and sync sub-APIs on the same connection. A successful logon triggers a
 * service-config request. Incoming messages are dispatched by type: config, summary and licence
 * replies update state and raise events, some types go to the host through ServiceInteract, and
 * queries (event logs, log zip compress, progress and download, folder listing, SMB test) build
 * replies that are sent back stamped with the request's MsgId. Close reverses the setup.
 */
using System;
using System.Collections.Generic;
using MeltaLio.Client.Api.Channel;
using MeltaLio.Client.Api.Config;
using MeltaLio.Common.Machine.DataInterfaces;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Machine.Messaging;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.ClientService;
using MeltaLio.Common.Messaging.Info.Machine;
using MeltaLio.Client.Api.Software;
using MeltaLio.Client.Api.Sync;
using MeltaLio.Client.Api.DataItem;
using MeltaLio.Client.Api.ZalrovelLog;
using System.Reflection;
using System.IO;

namespace MeltaLio.Client.Api
{
    public partial class XDSApi
    {
        #region Delegates

        /// <summary>
        /// Host callback for messages this class does not answer itself; it returns the reply to
        /// send, or null to send nothing.
        /// </summary>
        public delegate MeltaLio.Common.Messaging.IMessage ServiceInteractDelegate(MeltaLio.Common.Messaging.IMsgTransport msg);
        public delegate void IMessageCallback(MeltaLio.Common.Messaging.IMsgTransport msg);
        public delegate void MachineServiceConfigDelegate(KeyValueList config);
        public delegate void MachineLicenceDelegate(string code);
        public delegate void ApiLoginStateHandler(bool? authenticated,string msg);
        public delegate void StatusUpdatedDelegate();
        public delegate void ChanelStateHandler(bool connected, string msg);

        #endregion

        #region Constants

        public const byte ClientMessagingVersion = 9;
        public const string ServiceName = "ZalsaRia";
        public const string EventLogName = "Application";

        #endregion

        #region Events

        public event ChanelStateHandler ConnectionStatusChange;
        public event ApiLoginStateHandler ApiLogonStateChanged;
        public event MachineLicenceDelegate MachineLicenceArrived;
        public event MachineServiceConfigDelegate MachineServiceConfigArrived;
        public event StatusUpdatedDelegate MachineSummaryUpdated;
        /// <summary>
        /// A plain delegate field rather than an event; while it is null, messages routed to
        /// processWinServiceQuery are dropped without a reply.
        /// </summary>
        public ServiceInteractDelegate ServiceInteract;

        #endregion

        #region Private fields

        private Connection gConn = null;
        private MeltaLio.Common.Machine.DataInterfaces.MachineEventLogs gEventLogs;
        private ZalrovelLogDownload gLogDownload;
        /// <summary>
        /// Replaced with a new object on each MachineRetServiceConfig message; it starts empty so
        /// readers never see null before the first config arrives.
        /// </summary>
        public MachineRetServiceConfig DeviceConfig;
        /// <summary>
        /// Unlike DeviceConfig, this same instance is deserialized in place on each
        /// MachineRetSummary.
        /// </summary>
        public MachineRetSummary DeviceSummary;
        public DataItem.Api ApiItems = null;
        public SyncApi ApiSync = null;
        public FileSystemApi gFs;

        #endregion

        #region construction

        public XDSApi(string appName, FileSystemApi fs, SystemStateApi ss, MachineEventLogs el)
        {
            DoUpdateCheck = false;
            // Connection settings come from the stored client record before any logon is
            // attempted.
            PhysicalClient c = PhysicalClient.Load();
            gConn = new Connection(appName, true);
            gConn.Domain = c.Domain;
            gConn.Port = c.Port;
            gConn.PhysicalId = c.Id;
            // Both handlers are removed again in Close, before the connection itself is closed.
            gConn.ConnectionLogonStateChanged += conn_LogonStateChanged;
            gConn.IMessageArrived += conn_IMessageArrived;

            ApiItems = new DataItem.Api(gConn);
            ApiSync = new SyncApi(gConn, fs, ss);
            gEventLogs = el;
            gFs = fs;
            DeviceConfig = new MachineRetServiceConfig();
            DeviceSummary = new MachineRetSummary();
            gLogDownload = new ZalrovelLogDownload();
            gUpdateCheck = new UpdateCheck();

        }
        #endregion

        #region properties
        public UpdateCheck gUpdateCheck { get; set; }

        public Connection GetConnection
        {
            get { return gConn; }
        }

        public bool Authenticated
        {
            get { return gConn.Authenticated; }
        }

        public string Domain
        {
            get { return gConn.Domain; }
        }

        public static Version ApiVersion
        {
            // Version of the assembly containing this code; it is reported to UpdateCheck and
            // written to the log.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public long MachineId
        {
            get { return gConn.MachineId; }
        }

        public bool DoUpdateCheck { get; set; }
        public bool UpdateCheckActive { get; set; }
        public bool IsUpdateAvailable { get; set; }
        /// <summary>
        /// The WatchDog polls this counter to detect a channel that has stopped moving data.
        /// </summary>
        public long ComsChanelBytesTransfered
        {
            get { return gConn.TotalBytesTransfered; }
        }
        #endregion

        #region public methods

        public void SetAccount(long machineID, byte[] aesKey, bool isService, bool autoRetry, bool newKey)
        {            
            Console.WriteLine(" >> setting account...");
           
            // Set before Logon so the retry setting applies to this logon attempt.
            gConn.AutoRetryConnect = autoRetry;
           
            Console.WriteLine(" >> logging on...");
            
            gConn.Logon(machineID, aesKey, isService, newKey);

            Console.WriteLine(" >> done...");
        }

        public void Logoff(string reason, bool bReconnect)
        {
            gConn.Stop(reason, bReconnect);
        }

        public void CheckForUpdate()
        {
            // While UpdateCheckActive is true the request is only logged. UpdateCheck receives
            // this instance, the connection and the installed version.
            if (!UpdateCheckActive)
            {
                Console.WriteLine(" >> Checking for software updates. Installed version is " + ApiVersion);
                Log.Info("XDSAPI", "CheckForUpdate", "Checking for software updates. Installed version is {0}", ApiVersion);
                gUpdateCheck.Check(this, gConn, ApiVersion);
            }
            else
            {
                Log.Info("XDSAPI", "CheckForUpdate", "Update is currently in progress");
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Stops with reconnect false so the connection does not reconnect, then unsubscribes so no
        /// handler runs during Close, and only then closes the connection and disposes the sub-APIs
        /// built on it.
        /// </summary>
        public void Close()
        {
            gConn.Stop("Client shutting down", false);
            gConn.ConnectionLogonStateChanged -= conn_LogonStateChanged;
            gConn.IMessageArrived -= conn_IMessageArrived;
            gConn.Close();
            ApiItems.Dispose();
            ApiSync.Dispose();
        } 

        /// <summary>
        /// The reply is handled by the MachineRetServiceConfig case of conn_IMessageArrived, which
        /// replaces DeviceConfig and raises MachineServiceConfigArrived.
        /// </summary>
        void requestConfig()
        {
            MachineGetServiceConfig msg = new MachineGetServiceConfig();
            gConn.Send(DataHeader.DataType.IMsgAes, msg);

        }

        /// <summary>
        /// The reply arrives as MachineRetSummary, which refills DeviceSummary and raises
        /// MachineSummaryUpdated.
        /// </summary>
        public void RequestMachineSummary()
        {
            MachineGetSummary msg = new MachineGetSummary();
            gConn.Send(DataHeader.DataType.IMsgAes, msg);
        }

        #endregion

        #region Event handlers

        void conn_LogonStateChanged(bool? b, string m)
        {
            // The state is a nullable bool, and only an explicit true requests config and resets
            // the node login-attempt counter. Every value, including null and false, is still
            // forwarded to ApiLogonStateChanged.
            if ((b != null) && (b == true))
            {
                requestConfig();
                Channel.Servers.LoginAttemptToAnotherNodeCount = 0;
            }
            if (ApiLogonStateChanged != null)
                ApiLogonStateChanged(b, m);
        }

        void conn_IMessageArrived(IMsgTransport msg)
        {
            // Only the query cases set rsp. The other cases either send their own messages or send
            // nothing, and types with no case get no reply.
            IMessage rsp = null;
            MeltalioLogger.log(msg, MeltalioLogger.MessageDirection.In);

            switch (msg.MsgType)
            {
                case IMsgType.MachineNotification:
                    processUpdateNotification(msg);
                    break;
                case IMsgType.MachineRetServiceConfig:
                    DeviceConfig = new MachineRetServiceConfig(msg);
                    Log.Info("XDSAPI", "Message arrived", "Machine Ret Service Message");
                    Console.WriteLine(" >> loaded device config");                    
                    if (MachineServiceConfigArrived != null)
                        MachineServiceConfigArrived(DeviceConfig.Config);
                    break;
                case IMsgType.MachineRetSummary:
                    DeviceSummary.Deserialize(msg.Payload);
                    Console.WriteLine(" >> loaded service summary");
                    if (MachineSummaryUpdated != null) MachineSummaryUpdated();
                    break;
                case IMsgType.MachineRetLicence:
                    {
                        MachineRetLicence m = new MachineRetLicence();
                        m.Deserialize(msg.Payload);
                        if (MachineLicenceArrived != null)
                            MachineLicenceArrived(m.Code);
                        break;
                    }
                // Msgs passed directly to external application
                case IMsgType.MachineSyncStart:
                case IMsgType.MachineRestoreStart:
                case IMsgType.ClientGetServiceInfo:
                case IMsgType.ClientRetServiceInfo:
                    processWinServiceQuery(msg);
                    break;
                case IMsgType.ClientGetEventLogs:
                    rsp = processEventLogQuery(msg);
                    break;
                case IMsgType.ClientGetCompressZalrovelLogs:
                    rsp = processCompressZalrovelLogQuery(msg);
                    break;
                case IMsgType.ClientGetProgressZalrovelLogs:
                    rsp = processProgressZalrovelLogQuery(msg);
                    break;
                case IMsgType.ClientGetDownloadZalrovelLogs:
                    rsp = processDownloadZalrovelLogQuery(msg);
                    break;
                case IMsgType.ClientGetFolders:
                    rsp = processGetFolders(msg);
                    break;
                case IMsgType.ClientTestSMBStorageSettings:
                    {
                        rsp = processTestSMBStorageSettings(msg);
                        break;
                    }
            }
            
            if (rsp != null)
            {
                // Copying MsgId lets the requester match this reply to its request.
                rsp.MsgId = msg.MsgId;
                gConn.Send(DataHeader.DataType.IMsgAes, rsp);
            }
        }

        private void processWinServiceQuery(IMsgTransport msg)
        {
            if (ServiceInteract != null)
            {
                // The host's reply is sent as returned, without a MsgId being copied from the
                // request.
                IMessage op = ServiceInteract(msg);
                if (op!=null)
                    gConn.Send(DataHeader.DataType.IMsgAes, op);
            }
        }

        private IMessage processEventLogQuery(IMsgTransport m)
        {
            ClientGetEventLogs r = new ClientGetEventLogs();
            r.Deserialize(m.Payload);

            ClientRetEventLogs result = new ClientRetEventLogs();
            // With no event log source, the reply carries the default Logs and TotalCount values.
            if (gEventLogs != null)
                result.Logs = gEventLogs.ReadLogs(r.LogName, r.Index, r.Limit, out result.TotalCount);

            return result;
        }

        private IMessage processCompressZalrovelLogQuery(IMsgTransport m)
        {
            ClientGetCompressZalrovelLogs r = new ClientGetCompressZalrovelLogs();
            r.Deserialize(m.Payload);

            ClientRetCompressZalrovelLogs result = new ClientRetCompressZalrovelLogs();
            // The folder returned here is the one the client later passes to the progress and
            // download queries.
            result.Folder = gLogDownload.CompressLogs();
            return result;
        }

        /// <summary>
        /// One chunk of the log zip from Pos; Totalbytes is the chunk's length (-1 when reading
        /// failed). An empty chunk ends the download.
        /// </summary>
        private IMessage processDownloadZalrovelLogQuery(IMsgTransport m)
        {
            ClientGetDownloadZalrovelLogs r = new ClientGetDownloadZalrovelLogs();
            r.Deserialize(m.Payload);

            ClientRetDownloadZalrovelLogs result = new ClientRetDownloadZalrovelLogs();
            result.Logs = gLogDownload.DownloadLogs(r.Folder, r.Pos);
            result.Totalbytes = result.Logs == null ? -1 : result.Logs.Length;
            return result;
        }

        private IMessage processProgressZalrovelLogQuery(IMsgTransport m)
        {
            ClientGetProgressZalrovelLogs r = new ClientGetProgressZalrovelLogs();
            r.Deserialize(m.Payload);

            ClientRetProgressZalrovelLogs result = new ClientRetProgressZalrovelLogs();

            // A folder that is null, empty or the literal text "null" in any letter case, such as
            // "NULL", is rejected with -1.
            if (!String.IsNullOrEmpty(r.Folder) && !r.Folder.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                // The format arguments are folder, name and separator in {0}{2}{1} order, so
                // folder "C:\logs" on Windows gives "C:\logs\armalogs.zip".
                string dstFile = string.Format("{0}{2}{1}", r.Folder, "armalogs.zip", Path.DirectorySeparatorChar);

                // While the marker file sits beside the zip, compression is treated as still
                // running and -2 is reported, even if the zip already exists.
                if (File.Exists(string.Format("{0}{2}{1}", r.Folder, "armalogs.zip.info", Path.DirectorySeparatorChar)))
                {
                    result.Totalbytes = -2;
                    Log.Info(ServiceName, "Zalrovel Log Compression", "Waiting for zip file '{0}'", dstFile);
                }
                else if (!File.Exists(dstFile))
                {
                    // Neither the marker nor the zip: no compression runs for this folder, or it failed.
                    result.Totalbytes = -1;
                }
                else
                {
                    // With the marker gone and the zip present, the reply carries the zip's size
                    // in bytes.
                    result.Totalbytes = (int)(new FileInfo(dstFile)).Length;
                    Log.Info(ServiceName, "Zalrovel Log Compression", "Zipping '{0}' completed! bytes {1}", dstFile, result.Totalbytes);
                }

            }
            else
            {
                result.Totalbytes = -1;
                Log.Info(ServiceName, "Zalrovel Log Compression", "Received invalid folder name: {0}", !String.IsNullOrEmpty(r.Folder) ? r.Folder : "NULL");
            }

            return result;
        }

        private IMessage processGetFolders(IMsgTransport m)
        {
            ClientGetFolders r = new ClientGetFolders();
            r.Deserialize(m.Payload);
            ClientRetFolders result = new ClientRetFolders();

            try
            {
                // Root folder selected return list of drives
                if (r.Path == null || r.Path == "")
                {
                    System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
                    List<string> list = new List<string>();
                    foreach (System.IO.DriveInfo di in drives)
                    {
                        // Drives that are not ready are skipped, so the list may be shorter than
                        // GetDrives returned.
                        if (di.IsReady)
                            list.Add(di.Name.TrimEnd('\\'));
                    }
                    result.Folders = list.ToArray();
                }
                else
                {
                    // Forward slashes in the requested path are converted to the platform
                    // separator, so "C:/data" becomes "C:\data" on Windows.
                    result.Folders = System.IO.Directory.GetDirectories(r.Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
                    for (int i = 0; i < result.Folders.Length; i++)
                    {
                        // Only the last path component is kept, so "C:\data\reports" is returned
                        // as "reports".
                        result.Folders[i] = System.IO.Path.GetFileName(result.Folders[i]);
                    }
                }

                // Lists with zero or one entry are left as they are; longer lists are sorted with
                // the default string comparer.
                if (result.Folders != null && result.Folders.Length > 1)
                    Array.Sort<string>(result.Folders);

                // An empty Error marks success. On any exception Folders is null and Error holds
                // the exception message.
                result.Error = "";
            }
            catch (Exception ex)
            {
                result.Folders = null;
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Writes a small temp file, uploads it with the requested credentials and reports the
        /// outcome in Error, where an empty string means the upload succeeded. The temp file is
        /// removed in all cases.
        /// </summary>
        private IMessage processTestSMBStorageSettings(IMsgTransport m)
        {
            ClientRetTestResultSMBStorageSettings rsp = new ClientRetTestResultSMBStorageSettings();
            rsp.Error = string.Empty;
            var tempFileName = string.Empty;
            var destFileName = string.Empty;
            try
            {
                ClientTestSMBStorageSettings req = new ClientTestSMBStorageSettings();
                req.Deserialize(m.Payload);

                tempFileName = gFs.CreateTempFilePath();

                using (var sw = new StreamWriter(tempFileName))
                {
                    sw.WriteLine("Zalrovel test file.");
                }

                // For example, NetworkDrive "\\srv\backup" gives
                // "\\srv\backup\ZalrovelTestFile.txt".
                destFileName = req.NetworkDrive + @"\ZalrovelTestFile.txt";

                var networkDriveApi = new NetworkDriveApi(req.Username, req.Password, gFs, 0);

                var t = networkDriveApi.UploadFileAsync(tempFileName, destFileName, false);

                // Blocks the message handler until the upload finishes. A fault in the task
                // surfaces here as an AggregateException, which the catch below turns into Error.
                t.Wait();

                // Item1 false means the upload failed, and Item2 carries the text copied into
                // Error.
                if (!t.Result.Item1)
                {
                    rsp.Error = t.Result.Item2;
                }
                
            }
            catch (Exception ex)
            {
                Log.Error("XDSApi", "processTestSMBStorageSettings", "Testing SMB settings failed. Error: {0}", ex.Message);
                rsp.Error = ex.Message;
            }
            finally
            {
                // Runs even if creating the temp path failed, in which case tempFileName is still
                // empty. A failed delete is only logged and does not change rsp.
                try
                {
                    gFs.DeleteFile(-1, tempFileName);
                }
                catch(Exception ex)
                {
                    Log.Error("XDSApi", "processTestSMBStorageSettings", "Deleting temp file failed. Temp file path: {0}, Error: {1}", tempFileName, ex.Message);
                }
            }

            return rsp;
        }

        void processUpdateNotification(IMsgTransport m)
        {
            MachineNotification mn = new MachineNotification();
            mn.Deserialize(m.Payload);

            // NotifyType holds the code of the message the notification stands for.
            switch (mn.NotifyType)
            {
                case IMsgType.MachineRetLicence:
                    DoUpdateCheck = true;
                    break;
                case IMsgType.MachineUninstall:
                    processWinServiceQuery(m);
                    break;
                case IMsgType.MachineRetServiceConfig:
                    requestConfig();
                    break;
            }

            // The notification is sent back over the connection whatever its type.
            gConn.Send(DataHeader.DataType.IMsgAes, mn);
        }
        #endregion
        /// <summary>
        /// Sends a prebuilt transport through the connection's Send overload that takes no data
        /// type; the WatchDog reports stalls through this method.
        /// </summary>
        public void SendMessage(IMsgTransport msg)
        {
            gConn.Send(msg);
        }
    }
}
