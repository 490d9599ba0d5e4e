/*
 * Tests the local message channel between the service and desktop clients, which pass messages as
 * files in a shared folder. Each test points the static MessageFilePath at a new folder and lowers
 * ConnectTimeout to 1500 ms, restoring both in Dispose. Events collects every MessageArrived
 * callback as sender id, message and state. The tests cover a request and its addressed reply,
 * broadcast to clients, dropping a client whose file is never read, a client with no service, and
 * a damaged file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using MeltaLio.Client.Common.ServiceInterface;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.ClientService;
using Xunit;

namespace Tests.ClientCommon
{
    // Two ends of the local channel in one process, each test on its own message folder.
    public class GuiServiceInterfaceTests : IDisposable
    {
        /// <summary>
        /// Ends with a separator because file names are appended to it directly, as in folder +
        /// "svc_...msg".
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "gui " + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        /// <summary>
        /// Static settings shared by every instance, so the old values are kept to be put back in
        /// Dispose.
        /// </summary>
        readonly string oldFolder = GuiServiceInterface.MessageFilePath;
        readonly int oldTimeout = GuiServiceInterface.ConnectTimeout;

        public GuiServiceInterfaceTests()
        {
            GuiServiceInterface.MessageFilePath = folder;
            GuiServiceInterface.ConnectTimeout = 1500;
        }

        public void Dispose()
        {
            GuiServiceInterface.MessageFilePath = oldFolder;
            GuiServiceInterface.ConnectTimeout = oldTimeout;
            Directory.Delete(folder, true);
        }

        class Events : BlockingCollection<Tuple<long, IMsgTransport, GuiServiceInterface.EnumMsgState>>
        {
            public Events(GuiServiceInterface gui) { gui.MessageArrived += (id, m, s) => Add(Tuple.Create(id, m, s)); }
            /// <summary>
            /// Waits up to five seconds for the next event and fails the test if none comes.
            /// </summary>
            public Tuple<long, IMsgTransport, GuiServiceInterface.EnumMsgState> Next()
            {
                Tuple<long, IMsgTransport, GuiServiceInterface.EnumMsgState> e;
                Assert.True(TryTake(out e, 5000), "nothing arrived");
                return e;
            }
        }

        [Fact]
        public void StatusRequestReachesServiceAndReplyReachesThatClient()
        {
            var service = new GuiServiceInterface(GuiServiceInterface.EnumIAm.acsClientService);
            var serviceEvents = new Events(service);
            var client = new GuiServiceInterface(GuiServiceInterface.EnumIAm.DesktopClient);
            var clientEvents = new Events(client);
            // A second client that must not receive the reply meant for the first.
            var other = new Events(new GuiServiceInterface(GuiServiceInterface.EnumIAm.DesktopClient));

            var request = new IMessage(IMsgType.ClientGetServiceStatus);
            client.SendMessage(request);
            var got = serviceEvents.Next();
            Assert.Equal(GuiServiceInterface.EnumMsgState.MESSAGE, got.Item3);
            Assert.Equal(601, got.Item2.MsgType);
            Assert.Equal(request.MsgId, got.Item2.MsgId);

            // The reply is addressed to got.Item1, the id under which the request's sender was
            // seen.
            service.SendMessage(got.Item1, new ClientRetServiceStatus { MsgId = got.Item2.MsgId, Domain = "127.0.0.1:8080" });
            var reply = clientEvents.Next();
            Assert.Equal(GuiServiceInterface.EnumMsgState.MESSAGE, reply.Item3);
            Assert.Equal(request.MsgId, reply.Item2.MsgId);
            Assert.Equal("127.0.0.1:8080", new ClientRetServiceStatus(reply.Item2).Domain);
            Tuple<long, IMsgTransport, GuiServiceInterface.EnumMsgState> none;
            // Nothing for the other client within 500 ms shows the reply was not broadcast.
            Assert.False(other.TryTake(out none, 500));
        }

        [Fact]
        public void BroadcastGoesToClientsHeardFromAndDropsOneThatStoppedReading()
        {
            var service = new GuiServiceInterface(GuiServiceInterface.EnumIAm.acsClientService);
            var serviceEvents = new Events(service);
            var reader = new GuiServiceInterface(GuiServiceInterface.EnumIAm.DesktopClient);
            var readerEvents = new Events(reader);
            // The service learns of a client from a message the client sent, so the reader sends
            // one first.
            reader.SendMessage(new IMessage(601));
            long readerId = serviceEvents.Next().Item1;
            // a client of which only a message file is left: its id is never read
            File.WriteAllBytes(folder + "svc_00000000000000000001_77.msg", new IMessage(601).Serialize().ToArray());
            // The service reports that file's message under id 77, the last number in the file
            // name.
            Assert.Equal(77, serviceEvents.Next().Item1);

            // A broadcast with no id goes to each client heard from: the reader gets it, while for
            // 77, whose file nobody reads, the service raises ERROR_CONNECT and removes the file.
            service.SendMessage(new ClientDiskTransferTotalProgress { Folder = "a", CurrentFolder = 1, TotalFolders = 2 });
            Assert.Equal(674, readerEvents.Next().Item2.MsgType);
            var lost = serviceEvents.Next();
            Assert.Equal(GuiServiceInterface.EnumMsgState.ERROR_CONNECT, lost.Item3);
            Assert.Equal(77, lost.Item1);
            Assert.Empty(Directory.GetFiles(folder));

            // Once dropped, 77 gets nothing, so this broadcast raises no further error within 2500
            // ms, longer than the 1500 ms connect timeout.
            service.SendMessage(new IMessage(674));
            Assert.Equal(674, readerEvents.Next().Item2.MsgType);
            Tuple<long, IMsgTransport, GuiServiceInterface.EnumMsgState> none;
            Assert.False(serviceEvents.TryTake(out none, 2500));
        }

        [Fact]
        public void ClientWithoutServiceGetsErrorConnect()
        {
            var client = new GuiServiceInterface(GuiServiceInterface.EnumIAm.DesktopClient);
            var events = new Events(client);
            // With no service reading, the send is reported as ERROR_CONNECT with a null message,
            // and its file is removed.
            client.SendMessage(new IMessage(601));
            var e = events.Next();
            Assert.Equal(GuiServiceInterface.EnumMsgState.ERROR_CONNECT, e.Item3);
            Assert.Null(e.Item2);
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void DamagedFileIsBadDataAndLeftoversAreCleared()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(folder + "svc_00000000000000000001_5.msg", new IMessage(611).Serialize().ToArray());
            var service = new GuiServiceInterface(GuiServiceInterface.EnumIAm.acsClientService);
            var events = new Events(service);
            // Clears the file written before the service started, so that message is never
            // reported.
            service.ClearMessageFiles();
            byte[] data = new IMessage(601).Serialize().ToArray();
            // Flipping all bits of one byte near the start makes the file unreadable as a message.
            data[3] ^= 0xFF;
            File.WriteAllBytes(folder + "svc_00000000000000000002_9.msg", data);

            var e = events.Next();
            Assert.Equal(GuiServiceInterface.EnumMsgState.ERROR_BADDATA, e.Item3);
            // The sender id 9 is still taken from the file name.
            Assert.Equal(9, e.Item1);
            Tuple<long, IMsgTransport, GuiServiceInterface.EnumMsgState> none;
            Assert.False(events.TryTake(out none, 500));
        }
    }
}
