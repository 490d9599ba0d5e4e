/*
 * Connects the client GUI's message channel to the sync API and the account configuration. The
 * constructor attaches the GUI message handler and the API logon event. Each incoming message is
 * logged, dispatched by type, and any reply gets the request's MsgId and goes back to the GUI id
 * it came from. A logon state change pushes an unrequested status message to the GUI. A
 * disk-transfer start builds a TransferToDisk that runs on its own thread and reports through the
 * same GUI interface, while a stop request only flags the most recently started one.
 */
using System;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.ClientService;

using MeltaLio.Client.Api.Config;
using MeltaLio.Client.Api;
using MeltaLio.Client.Common.ServiceInterface;

using MeltaLio.Client.Windows.SyncService.LocalDiskTransfer;

namespace MeltaLio.Client.Windows.SyncService.Interface
{
    public class Manager : IDisposable
    {
        GuiServiceInterface gGui;
        XDSApi gApi;
        MeltaLio.Client.Api.Config.Manager gAccountManger;

        #region connection to others        
        /// <summary>
        /// Holds only the latest transfer: a new start replaces the reference, so a later stop
        /// reaches only that one.
        /// </summary>
        TransferToDisk gDiskTransfer;
        #endregion

        public Manager(XDSApi api, MeltaLio.Client.Api.Config.Manager aManger)
        {
            this.gApi = api;
            this.gAccountManger = aManger;

            // init interface to Client GUI
            gGui = new GuiServiceInterface(GuiServiceInterface.EnumIAm.acsClientService);
            gGui.MessageArrived += new GuiServiceInterface.MessageArrivedDelegate(guiMessageArrived);
            gGui.ClearMessageFiles();

            gApi.ApiLogonStateChanged +=new XDSApi.ApiLoginStateHandler(gApi_LogonStateChanged);
        }

        public void Dispose()
        {
            // A fresh delegate instance still detaches the handler, because delegates compare
            // equal by target and method.
            gApi.ApiLogonStateChanged -= new XDSApi.ApiLoginStateHandler(gApi_LogonStateChanged);
            gApi.Close();
        }

        /// <summary>
        /// Builds the same status as processClientGetService, but takes the online flag and login
        /// message from the event, and sends without a GUI id or MsgId because it answers no
        /// request.
        /// </summary>
        void gApi_LogonStateChanged(bool? auth, string loginMsg)
        {            
            ClientRetServiceStatus msgRet = new ClientRetServiceStatus();
            msgRet.AccountExists = gAccountManger.AccountExists;
            // A null auth counts as offline, so only true gives Online = true.
            msgRet.Online = (auth.HasValue) ? (bool)auth : false;
            msgRet.IsEncryptedLink = true;
            msgRet.ApiVersion = XDSApi.ApiVersion;
            msgRet.ServiceName = "ZalsaRia";
            msgRet.LoginMessage = loginMsg;
            msgRet.Domain = gApi.Domain;
            gGui.SendMessage(msgRet);
        }

        private void guiMessageArrived(long guiId, IMsgTransport m, GuiServiceInterface.EnumMsgState state)
        {
            // Messages in any state other than MESSAGE are dropped here.
            if (state != GuiServiceInterface.EnumMsgState.MESSAGE)
                return;
            processGuiMsg(guiId, m);
        }

        private void processGuiMsg(long guiId, IMsgTransport msg)
        {
            MeltalioLogger.log(msg, MeltalioLogger.MessageDirection.In);            

            // Message types with no case leave ret null, so no reply is sent.
            IMessage ret = null;
            switch (msg.MsgType)
            {
                case IMsgType.ClientGetServiceStatus:
                    ret = processClientGetService(msg);
                    break;                
                case IMsgType.ClientRetAccount:
                    ret = processClientRetAccount(msg);
                    break;
                // global functions
                case IMsgType.ClientDiskTransferStart:
                    ret = processClientDiskTransferStart(msg, guiId);
                    break;
                default:
                    break;
            }

            if (ret != null)
            {
                // The copied MsgId lets the GUI pair the reply with its request.
                ret.MsgId = msg.MsgId;
                gGui.SendMessage(guiId, ret);
            }
        }

        private IMessage processClientGetService(IMsgTransport m)
        {
            ClientRetServiceStatus msg = new ClientRetServiceStatus();
            msg.MsgId = m.MsgId;
            msg.AccountExists = gAccountManger.AccountExists;
            msg.Online = gApi.Authenticated;
            msg.IsEncryptedLink = true;
            msg.ApiVersion = XDSApi.ApiVersion;
            msg.ServiceName = "ZalsaRia";
            msg.LoginMessage = "";
            msg.Domain = gApi.Domain;
            return msg;
        }

        private IMessage processClientRetAccount(IMsgTransport m)
        {
            ClientRetAccount msgRet = new ClientRetAccount();
            // The deserialized request is itself the reply, so the account that was stored is
            // echoed back.
            msgRet.Deserialize(m.Payload);            
            gAccountManger.UpdateAccount(msgRet, true);       
            return msgRet;
        }

        private IMessage processClientDiskTransferStart(IMsgTransport m, long guiId)
        {            
            ClientDiskTransferStart msg = new ClientDiskTransferStart();
            msg.Deserialize(m.Payload);            

            if (msg.Start)
            {
                // The device's name is copied into the account first, so the bulk-upload account
                // file written by the transfer carries it.
                gAccountManger.Account.MachineName = gApi.DeviceConfig.Name;
                gDiskTransfer = new TransferToDisk(gApi, gGui, guiId, gAccountManger.Account, msg.Drive, msg.ProfileIds);
                gDiskTransfer.Start();
            }
            else
            {
                if (gDiskTransfer != null)
                    gDiskTransfer.Stop();
            }
            // Acknowledges at once by echoing the request, while the transfer goes on in its own
            // thread.
            return msg;
        }
    }
}
