/*
 * Sends the login request that answers the server's session code and handles the server's reply.
 * AttemptLogin builds one of two request messages from the connection's key, session code and
 * machine id, plus the public PhysicalId and NewKey fields, which callers set beforehand.
 * ProcessAuthenticateAck reads the reply, reports the outcome through the two handler fields and
 * tells the caller whether to keep retrying.
 */
using System;
using MeltaLio.Common.Messaging.Info.Machine;
using ICSharpCode.SharpZipLib.Zip.Compression;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Machine.Messaging;
using MeltaLio.Common.Security;


namespace MeltaLio.Client.Api.Authentication
{
    public class Login
    {
        private const string ModuleName = "AuthentcationLogin";

        Channel.Connection gConn;
        /// <summary>
        /// Sent only in the main-connection Authenticate message; a sync login leaves it out.
        /// </summary>
        public bool NewKey;
        public long PhysicalId;

        /// <summary>
        /// Both handlers are optional; each is called only when a subscriber is set.
        /// </summary>
        public Channel.Connection.LoginStateHandler LogonStateChanged;
        public Channel.Connection.SetReconnectTimerHandler LogonSetReconnectTimer;


        public Login(Channel.Connection c)
        {
            gConn = c;
            NewKey = false;
        }

        /// <summary>
        /// Answers the server's session code: Authenticate on the main connection, AuthenticateSync
        /// on a sync connection (syncId above 0), unencrypted. Data is the session code encrypted
        /// under the account key, which proves the key to the server.
        /// </summary>
        public void AttemptLogin(bool isService, long syncId)
        {
            // Computed once before the branch, so both message kinds carry the same proof.
            byte[] proof = AES.Encrypt(gConn.AesKey, gConn.SessionCode, gConn.SessionCode);
            IMessage msg;
            if (syncId > 0)
                msg = new AuthenticateSync { MachineId = gConn.MachineId, PhysicalId = PhysicalId, SyncId = syncId, IsService = isService, ClientApiVersion = XDSApi.ApiVersion, Data = proof };
            else
                msg = new Authenticate { MsgVersion = 7, MachineId = gConn.MachineId, MachineName = Environment.MachineName, PhysicalId = PhysicalId, IsService = isService, ClientApiVersion = XDSApi.ApiVersion, Data = proof, NewKey = NewKey };
            Log.Info(ModuleName, "AttemptLogin", "Logging on MachineId:{0} SyncId:{1}", gConn.MachineId, syncId);
            gConn.Send(DataHeader.DataType.IMsg, msg);
        }

        /// <summary>
        /// Returns false only when the server sets AbortSyncAuthRetry; a rejected login still
        /// returns true, so the caller keeps retrying.
        /// </summary>
        public bool ProcessAuthenticateAck(Common.Messaging.IMsgTransport msg)
        {
            Console.WriteLine(" >> processed authen ack...");
            bool retryVal = true;

            AuthenticateAck ack = new AuthenticateAck();
            ack.Deserialize(msg.Payload);
            String str = "";
            if (!ack.Success)
            {
                str = "Incorrect license code";
                Console.WriteLine(" >> " + str);
            }

            // Fires on every reply, with an empty message on success.
            if (LogonStateChanged != null)
                LogonStateChanged(ack.Success, str);

            // A zero or negative timer value from the server is not forwarded.
            if (ack.SetClientReconnectTimer > 0)
            {
                if (LogonSetReconnectTimer != null)
                    LogonSetReconnectTimer(ack.SetClientReconnectTimer);
            }

            if (!ack.AbortSyncAuthRetry)
            {
                Log.Info(ModuleName, "ProcessAuthenticateAck", "Authenticate response success:{0}", ack.Success);
            }
            else
            {
                Log.Info(ModuleName, "ProcessAuthenticateAck", "Server requested to stop retrying Sync Authentication. Abort Sync by client: {0}", ack.AbortSyncByClient);
                retryVal = false;
            }
            return retryVal;
        }

    }
}
