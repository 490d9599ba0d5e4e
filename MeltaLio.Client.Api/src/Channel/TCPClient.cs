using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using MeltaLio.Common.Logging;

namespace MeltaLio.Client.Api.Channel
{
    /// <summary>
    /// The framed TCP link under Connection. On the socket each frame is an Int32 little-endian
    /// length of the frame, then the frame's bytes; DataArrived gets one whole frame at a time.
    /// Writes are queued and sent by a writer thread, or sent at once in blocking mode. A frame is
    /// handed on only while its socket is the current one, and the socket is not replaced while a
    /// frame is being handled, so the handler's answers go out on the socket the frame came from.
    /// </summary>
    public class TCPClient : IDisposable
    {
        public delegate void TCPConnectionStatusChangeHandler(bool connected, string msg);
        public delegate void DataArrivedHandler(byte[] data);
        public delegate void RestartSyncServiceHandler();

        public event TCPConnectionStatusChangeHandler TCPConnectionStatusChange;
        public event DataArrivedHandler DataArrived;
        /// <summary>
        /// Raised when the channel wants the sync service restarted.
        /// </summary>
        public event RestartSyncServiceHandler RestartSyncService;

        /// <summary>
        /// Frames above this size end the connection as bad data.
        /// </summary>
        public const int MaxFrameSize = 64 * 1024 * 1024;

        private readonly string gAppName;
        private readonly object gLock = new object();
        private readonly object gWriteLock = new object();
        private readonly object gDispatchLock = new object();
        private TcpClient gClient;
        private NetworkStream gStream;
        private BlockingCollection<byte[]> gQueue;
        private bool gBlocking;
        private long gBytesRx;
        private long gBytesTx;

        public TCPClient(string appName)
        {
            gAppName = appName;
        }

        public bool Connected
        {
            get { lock (gLock) { return gClient != null && gClient.Connected; } }
        }

        public long BytesRx => Interlocked.Read(ref gBytesRx);

        public long BytesTx => Interlocked.Read(ref gBytesTx);

        /// <summary>
        /// Opens the connection and starts its reader and writer threads; the outcome is reported
        /// through TCPConnectionStatusChange.
        /// </summary>
        public void Connect(string address, int port)
        {
            Disconnect("Reconnect");
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(address, port);
            }
            catch (Exception ex)
            {
                client.Close();
                Log.Info("TCPClient", "Connect", "{0} could not connect to {1}:{2} {3}", gAppName, address, port, ex.Message);
                TCPConnectionStatusChange?.Invoke(false, ex.Message);
                return;
            }
            var queue = new BlockingCollection<byte[]>();
            NetworkStream stream = client.GetStream();
            lock (gDispatchLock)
            {
                Disconnect("Reconnect"); // a socket another thread opened in the meantime
                lock (gLock)
                {
                    gClient = client;
                    gStream = stream;
                    gQueue = queue;
                }
            }
            TCPConnectionStatusChange?.Invoke(true, "Connected");
            new Thread(() => readLoop(client)) { IsBackground = true, Name = gAppName + " TCP read" }.Start();
            new Thread(() => writeLoop(stream, queue)) { IsBackground = true, Name = gAppName + " TCP write" }.Start();
        }

        public void Disconnect(string reason)
        {
            TcpClient client;
            lock (gDispatchLock)
            lock (gLock)
            {
                client = gClient;
                gClient = null;
                gStream = null;
                gQueue?.CompleteAdding();
                gQueue = null;
            }
            if (client != null)
            {
                client.Close();
                Log.Info("TCPClient", "Disconnect", "{0} disconnected: {1}", gAppName, reason);
            }
        }

        /// <summary>
        /// Queues one frame, or sends it at once in blocking mode. False when not connected.
        /// </summary>
        public bool Write(byte[] frame)
        {
            NetworkStream stream;
            BlockingCollection<byte[]> queue;
            bool blocking;
            lock (gLock)
            {
                stream = gStream;
                queue = gQueue;
                blocking = gBlocking;
            }
            if (stream == null || queue == null)
                return false;
            if (!blocking)
            {
                try { queue.Add(frame); return true; }
                catch (InvalidOperationException) { return false; }
            }
            return send(stream, frame);
        }

        public bool HasQueuedItems()
        {
            lock (gLock) { return gQueue != null && gQueue.Count > 0; }
        }

        /// <summary>
        /// In blocking mode Write sends on the caller's thread and returns once the frame is sent.
        /// </summary>
        public void SetBlocking(bool blocking)
        {
            lock (gLock) { gBlocking = blocking; }
        }

        public void InvokeSyncServiceRestart()
        {
            RestartSyncService?.Invoke();
        }

        public void Dispose()
        {
            Disconnect("Dispose");
        }

        private bool send(NetworkStream stream, byte[] frame)
        {
            try
            {
                lock (gWriteLock)
                {
                    stream.Write(BitConverter.GetBytes(frame.Length), 0, 4);
                    stream.Write(frame, 0, frame.Length);
                }
                Interlocked.Add(ref gBytesTx, frame.Length + 4);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                return false;
            }
        }

        // The stream is taken in Connect: a Disconnect before this thread starts closes the
        // client, and its GetStream would then throw here.
        private void writeLoop(NetworkStream stream, BlockingCollection<byte[]> queue)
        {
            foreach (byte[] frame in queue.GetConsumingEnumerable())
            {
                if (!send(stream, frame))
                    break;
            }
        }

        private void readLoop(TcpClient client)
        {
            string reason = "Closed by peer";
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[4];
                while (readFully(stream, header))
                {
                    int len = BitConverter.ToInt32(header, 0);
                    if (len < 0 || len > MaxFrameSize)
                    {
                        reason = "Bad frame length " + len;
                        break;
                    }
                    byte[] frame = new byte[len];
                    if (!readFully(stream, frame))
                        break;
                    Interlocked.Add(ref gBytesRx, len + 4);
                    lock (gDispatchLock)
                    {
                        if (!isCurrent(client))
                            break;
                        DataArrived?.Invoke(frame);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                reason = ex.Message;
            }
            bool wasCurrent;
            lock (gDispatchLock)
            {
                wasCurrent = isCurrent(client);
                if (wasCurrent)
                    Disconnect(reason);
            }
            client.Close();
            if (wasCurrent)
                TCPConnectionStatusChange?.Invoke(false, reason);
        }

        private bool isCurrent(TcpClient client)
        {
            lock (gLock) { return gClient == client; }
        }

        private static bool readFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                    return false;
                read += n;
            }
            return true;
        }
    }
}
