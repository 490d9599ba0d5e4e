// Stand-in for the backup server's side of one client TCP connection: the same framing as the
// client's TCPClient/Connection (Int32 LE length, frame byte 0 = 1 plain IMsg / 3 AES IMsg /
// 32 AES SMsg, payload raw-deflated and for 3/32 AES-encrypted under the account key and this
// connection's session code), the logon handshake, and the hand-off of messages to the server.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Machine.Messaging;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.General;
using MeltaLio.Common.Messaging.Info.Machine;
using MeltaLio.Common.Security;

namespace BackupServerStandIn
{
    public class Session
    {
        private const int MaxFrameSize = 64 * 1024 * 1024;
        private static int gNextId;

        private readonly BackupServer gServer;
        private readonly TcpClient gClient;
        private readonly NetworkStream gStream;
        private readonly object gWriteLock = new object();
        private readonly byte[] gSessionCode;
        private byte[] gKey;

        public int Id { get; } = Interlocked.Increment(ref gNextId);
        public long MachineId { get; private set; }
        public bool Authenticated { get; private set; }
        /// <summary>The sync job this connection was opened for (AuthenticateSync), else null.</summary>
        public SyncJob Job { get; private set; }

        public Session(BackupServer server, TcpClient client)
        {
            gServer = server;
            gClient = client;
            gStream = client.GetStream();
            gSessionCode = AES.GenerateKey(16);
        }

        public string Name => Job != null ? string.Format("{0}/sync {1}", MachineId, Job.SyncId) : MachineId.ToString();

        public void Run()
        {
            string reason = "closed by client";
            try
            {
                // The client sends nothing before it has the session code.
                Send(new SessionCode { Code = gSessionCode }, DataHeader.DataType.IMsg);
                byte[] header = new byte[4];
                while (readFully(header))
                {
                    int len = BitConverter.ToInt32(header, 0);
                    if (len < 1 || len > MaxFrameSize)
                    {
                        reason = "bad frame length " + len;
                        break;
                    }
                    byte[] frame = new byte[len];
                    if (!readFully(frame))
                        break;
                    handleFrame(frame);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
                reason = ex.Message;
            }
            Close();
            gServer.SessionClosed(this, reason);
        }

        public void Close()
        {
            gClient.Close();
        }

        /// <summary>
        /// Plain frames are allowed for the logon only; everything else goes out encrypted.
        /// </summary>
        public bool Send(IMessage msg, DataHeader.DataType type = DataHeader.DataType.IMsgAes)
        {
            MemoryStream compressed = Compression.Compress(msg.Serialize());
            byte[] body = type == DataHeader.DataType.IMsg ? compressed.ToArray() : AES.Encrypt(gKey, gSessionCode, compressed);
            return write((byte)type, body);
        }

        public bool Send(SMessage msg)
        {
            return write((byte)DataHeader.DataType.SMsgAes, AES.Encrypt(gKey, gSessionCode, Compression.Compress(msg.Serialize())));
        }

        private bool write(byte type, byte[] body)
        {
            byte[] frame = new byte[body.Length + 1];
            frame[0] = type;
            Buffer.BlockCopy(body, 0, frame, 1, body.Length);
            try
            {
                lock (gWriteLock)
                {
                    gStream.Write(BitConverter.GetBytes(frame.Length), 0, 4);
                    gStream.Write(frame, 0, frame.Length);
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                return false;
            }
        }

        private void handleFrame(byte[] frame)
        {
            var type = DataHeader.DType(frame[0]);
            var body = new MemoryStream(frame, 1, frame.Length - 1);
            if (type == DataHeader.DataType.IMsg)
            {
                var msg = new IMsgTransport(Compression.Decompress(body));
                if (msg.MsgType == IMsgType.MachineAthenticate || msg.MsgType == IMsgType.MachineAthenticateSync)
                    logon(msg);
                else
                    gServer.Print("{0}: plain message {1} ignored", Name, msg.MsgType);
                return;
            }
            if (!Authenticated || (type != DataHeader.DataType.IMsgAes && type != DataHeader.DataType.SMsgAes))
            {
                gServer.Print("{0}: frame type {1} ignored (authenticated: {2})", Name, (int)type, Authenticated);
                return;
            }
            byte[] plain = AES.Decrypt(gKey, gSessionCode, body.ToArray());
            if (plain == null)
            {
                gServer.Print("{0}: frame that does not decrypt ignored", Name);
                return;
            }
            MemoryStream data = Compression.Decompress(new MemoryStream(plain));
            if (type == DataHeader.DataType.IMsgAes)
                gServer.HandleIMessage(this, new IMsgTransport(data));
            else
                gServer.HandleSMessage(this, new SMsgTransport(data));
        }

        /// <summary>
        /// The client proves its key with Data = AES.Encrypt(key, sessionCode, sessionCode). A
        /// sync connection must name a sync job the server started for the same machine.
        /// </summary>
        private void logon(IMsgTransport msg)
        {
            long machineId;
            byte[] proof;
            long syncId = 0;
            if (msg.MsgType == IMsgType.MachineAthenticate)
            {
                var a = new Authenticate();
                a.Deserialize(msg.Payload);
                machineId = a.MachineId;
                proof = a.Data;
                gServer.Print("{0}: Authenticate machine {1} name '{2}' physical {3} service {4} version {5} newKey {6}", Id, a.MachineId, a.MachineName, a.PhysicalId, a.IsService, a.ClientApiVersion, a.NewKey);
            }
            else
            {
                var a = new AuthenticateSync();
                a.Deserialize(msg.Payload);
                machineId = a.MachineId;
                proof = a.Data;
                syncId = a.SyncId;
                gServer.Print("{0}: AuthenticateSync machine {1} sync {2}", Id, a.MachineId, a.SyncId);
            }

            var ack = new AuthenticateAck { MsgVersion = 8, MachineId = machineId };
            ack.MsgId = msg.MsgId;
            Device dev = gServer.Store.FindDevice(machineId);
            byte[] key = dev == null || string.IsNullOrEmpty(dev.Key) ? null : Convert.FromBase64String(dev.Key);
            byte[] opened = key == null || proof == null ? null : AES.Decrypt(key, gSessionCode, proof);
            string why = null;
            if (dev == null)
                why = "unknown machine";
            else if (opened == null || !opened.SequenceEqual(gSessionCode))
                why = "wrong key";
            SyncJob job = null;
            if (why == null && syncId > 0)
            {
                job = gServer.FindJob(syncId);
                if (job == null || job.MachineId != machineId)
                {
                    why = "unknown sync " + syncId;
                    // Nothing will ever take this sync: the client stops retrying and ends the job.
                    ack.AbortSyncAuthRetry = true;
                    ack.AbortSyncByClient = true;
                }
            }
            ack.Success = why == null;
            ack.Authorised = ack.Success;
            ack.Secure = ack.Success;
            if (ack.Success)
            {
                gKey = key;
                MachineId = machineId;
                Job = job;
                Authenticated = true;
            }
            Send(ack, DataHeader.DataType.IMsg);
            gServer.Print("{0}: AuthenticateAck Success {1}{2}", ack.Success ? Name : Id.ToString(), ack.Success, why == null ? "" : " (" + why + ")");
            if (ack.Success)
                gServer.SessionAuthenticated(this);
        }

        private bool readFully(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = gStream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                    return false;
                read += n;
            }
            return true;
        }
    }
}
