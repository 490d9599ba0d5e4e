/*
 * Tests the client's length-prefixed TCP framing and the Connection built on it by accepting the
 * client's socket on a loopback listener and reading and writing raw frames there. readFrame and
 * writeFrame handle the Int32 length framing, and packed yields a message's serialized, compressed
 * bytes. The tests check that frames survive being split, that after the session code and an
 * authenticate acknowledgement Connection only passes on messages encrypted under its key and
 * session, and that an empty frame does not stop the next one.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MeltaLio.Client.Api.Channel;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.General;
using MeltaLio.Common.Messaging.Info.Machine;
using MeltaLio.Common.Security;
using Tests.Server;
using Xunit;

namespace Tests.ClientApi
{
    /// <summary>
    /// The client's TCP link and Connection against a raw listener on 127.0.0.1 that speaks the
    /// frame format: Int32 length, then the frame.
    /// </summary>
    public sealed class ChannelTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, read back through Port once the listener has
        /// started.
        /// </summary>
        readonly TcpListener gListener = new TcpListener(IPAddress.Loopback, 0);

        public ChannelTests()
        {
            gListener.Start();
        }

        int Port => ((IPEndPoint)gListener.LocalEndpoint).Port;

        public void Dispose()
        {
            gListener.Stop();
        }

        /// <summary>
        /// Reads the 4-byte length in the byte order BitConverter uses on this machine, then
        /// exactly that many bytes.
        /// </summary>
        static byte[] readFrame(NetworkStream s)
        {
            byte[] len = readExactly(s, 4);
            return readExactly(s, BitConverter.ToInt32(len, 0));
        }

        static byte[] readExactly(NetworkStream s, int n)
        {
            byte[] b = new byte[n];
            // NetworkStream.Read may return fewer bytes than asked, so it loops until n bytes are
            // in; a return of 0 means the peer closed and fails the test.
            for (int read = 0; read < n;)
            {
                int r = s.Read(b, read, n - read);
                Assert.True(r > 0, "connection closed");
                read += r;
            }
            return b;
        }

        static void writeFrame(NetworkStream s, byte type, byte[] payload)
        {
            // The length counts the type byte too: a 10-byte payload goes out as length 11, then
            // the type, then the payload.
            s.Write(BitConverter.GetBytes(payload.Length + 1), 0, 4);
            s.WriteByte(type);
            s.Write(payload, 0, payload.Length);
        }

        static byte[] packed(IMessage m)
        {
            return Data.StreamToBytes(Compression.Compress(m.Serialize()));
        }

        [Fact]
        public void FramesArriveWholeBothWaysAlsoInPieces()
        {
            var client = new TCPClient("Test");
            var arrived = new BlockingCollection<byte[]>();
            client.DataArrived += d => arrived.Add(d);
            try
            {
                client.Connect("127.0.0.1", Port);
                using (TcpClient peer = gListener.AcceptTcpClient())
                {
                    NetworkStream s = peer.GetStream();
                    // Values cycle through 0 to 255, so a frame reassembled in the wrong order or
                    // with a gap would not equal what was sent.
                    byte[] sent = Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray();
                    Assert.True(client.Write(sent));
                    Assert.Equal(sent, readFrame(s));

                    // A hand-built frame of length 5 and five bytes; the client is expected to
                    // hand on the five bytes alone.
                    byte[] frame = BitConverter.GetBytes(5).Concat(new byte[] { 1, 2, 3, 4, 5 }).ToArray();
                    // Pieces of 2, 5 and 2 bytes split both the length prefix and the body; the
                    // flush and pause after each make separate reads likely.
                    foreach (var piece in new[] { frame.Take(2), frame.Skip(2).Take(5), frame.Skip(7) })
                    {
                        byte[] p = piece.ToArray();
                        s.Write(p, 0, p.Length);
                        s.Flush();
                        Thread.Sleep(50);
                    }
                    Assert.True(arrived.TryTake(out byte[] got, 5000));
                    Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, got);
                    // A second event within 200 ms would mean the pieces were handed on as more
                    // than one frame.
                    Assert.False(arrived.TryTake(out got, 200));
                }
            }
            finally { client.Dispose(); }
        }

        [Fact]
        public void ConnectionReadsOnlyFramesUnderItsKeyAndSession()
        {
            ClientSettings.Ensure();
            // key and session are both passed to AES.Encrypt and AES.Decrypt for every encrypted
            // frame below.
            byte[] key = AES.GenerateKey(32), session = { 7, 7, 7 };
            var c = new Connection("Test", false);
            var arrived = new BlockingCollection<IMsgTransport>();
            c.IMessageArrived += m => arrived.Add(m);
            try
            {
                c.Domain = "127.0.0.1";
                c.Port = Port;
                c.Logon(1234, key, false, false);
                using (TcpClient peer = gListener.AcceptTcpClient())
                {
                    NetworkStream s = peer.GetStream();
                    // Type 1 frames carry a packed message unencrypted; the listener sends the
                    // session code first and the client answers with its logon.
                    writeFrame(s, 1, packed(new SessionCode { Code = session }));

                    // The logon proves the key: its Data is the session code under the key.
                    byte[] frame = readFrame(s);
                    // The logon arrives as a type 1 frame, so the body after the type byte is
                    // decompressed and read as Authenticate.
                    Assert.Equal(1, frame[0]);
                    var auth = new Authenticate();
                    auth.Deserialize(Compression.Decompress(new MemoryStream(frame, 1, frame.Length - 1)));
                    Assert.Equal(1234, auth.MachineId);
                    Assert.Equal(session, AES.Decrypt(key, session, auth.Data));

                    // Type 3 frames carry the packed message encrypted under key and session.
                    writeFrame(s, 3, AES.Encrypt(key, session, packed(new AuthenticateAck { MachineId = 1234, Success = true })));
                    // Authentication completes on another thread, so this polls up to 50 times at
                    // 100 ms, five seconds in all.
                    for (int i = 0; i < 50 && !c.Authenticated; i++) Thread.Sleep(100);
                    Assert.True(c.Authenticated);

                    var wrong = new MachineNotification { MachineId = 1234, NotifyType = 1 };
                    var right = new MachineNotification { MachineId = 1234, NotifyType = 2 };
                    // Same session but a fresh random key: Connection must not raise this message.
                    writeFrame(s, 3, AES.Encrypt(AES.GenerateKey(32), session, packed(wrong)));
                    writeFrame(s, 3, AES.Encrypt(key, session, packed(right)));
                    IMsgTransport m;
                    // Other messages may be raised first, so it takes events until the right
                    // notification's id shows up, failing at once if the wrongly keyed one
                    // appears.
                    do
                    {
                        Assert.True(arrived.TryTake(out m, 5000));
                        Assert.False(m.MsgType == IMsgType.MachineNotification && m.MsgId == wrong.MsgId);
                    }
                    while (m.MsgId != right.MsgId);
                    Assert.Equal(IMsgType.MachineNotification, m.MsgType);
                }
            }
            finally { c.Close(); }
        }

        [Fact]
        public void EmptyFrameIsPassedOnAndTheNextFrameStillArrives()
        {
            ClientSettings.Ensure();
            var c = new Connection("Test", false);
            var arrived = new BlockingCollection<IMsgTransport>();
            c.IMessageArrived += m => arrived.Add(m);
            try
            {
                c.Domain = "127.0.0.1";
                c.Port = Port;
                c.Logon(1234, AES.GenerateKey(32), false, false);
                using (TcpClient peer = gListener.AcceptTcpClient())
                {
                    NetworkStream s = peer.GetStream();
                    var note = new MachineNotification { MachineId = 1234, NotifyType = 2 };
                    // A length of 0 with no body; the test expects an event of message type 0 for
                    // it and the following frame still read from the right offset.
                    s.Write(BitConverter.GetBytes(0), 0, 4);
                    writeFrame(s, 1, packed(note));
                    Assert.True(arrived.TryTake(out IMsgTransport m, 5000));
                    Assert.Equal(0, m.MsgType);
                    Assert.True(arrived.TryTake(out m, 5000));
                    Assert.Equal(note.MsgId, m.MsgId);
                }
            }
            finally { c.Close(); }
        }
    }
}
