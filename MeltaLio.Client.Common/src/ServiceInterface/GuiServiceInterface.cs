using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;
using MeltaLio.Common.Messaging;

namespace MeltaLio.Client.Common.ServiceInterface
{
    /// <summary>
    /// Local channel between the sync service and the programs that talk to it (Connect, ConnectSilent).
    /// Messages are serialized IMessages dropped as files into one folder that both sides share:
    /// "svc_&lt;ticks&gt;_&lt;guiId&gt;.msg" for the service, "gui_&lt;guiId&gt;_&lt;ticks&gt;.msg" for one client. A
    /// background thread on each side picks up its own files, deletes them and raises MessageArrived.
    /// A file the other side has not picked up within ConnectTimeout is taken back and reported as
    /// ERROR_CONNECT (on a client: the service is not running or not responding).
    /// </summary>
    public class GuiServiceInterface
    {
        public enum EnumIAm
        {
            /// <summary>The sync service; it answers the clients.</summary>
            acsClientService,
            /// <summary>A program that talks to the service.</summary>
            DesktopClient
        }

        public enum EnumMsgState
        {
            /// <summary>A complete message arrived.</summary>
            MESSAGE,
            /// <summary>The other side did not pick up a message in time.</summary>
            ERROR_CONNECT,
            /// <summary>A message file could not be read as a message.</summary>
            ERROR_BADDATA
        }

        public delegate void MessageArrivedDelegate(long guiId, IMsgTransport m, EnumMsgState state);

        public event MessageArrivedDelegate MessageArrived;

        /// <summary>
        /// The folder both sides share, ending with a directory separator.
        /// </summary>
        public static string MessageFilePath = String.Format("{0}{1}ZalsaRia{1}Interface{1}", PathUtils.GetCommonApplicationDataPath(), Path.DirectorySeparatorChar);

        /// <summary>
        /// Milliseconds the other side has to pick up a message file.
        /// </summary>
        public static int ConnectTimeout = 5000;

        private const int pollInterval = 100;
        private const string serviceFilePrefix = "svc_";
        private const string guiFilePrefix = "gui_";
        private const string messageFileExtension = ".msg";

        private EnumIAm gIAm;
        private bool gIsService;
        private long gGuiId;
        private string gPath;
        private object gLock = new object();
        // Files this side wrote, with the time by which the other side must have picked them up.
        private Dictionary<string, KeyValuePair<long, DateTime>> gSent = new Dictionary<string, KeyValuePair<long, DateTime>>();
        // Clients seen by the service in this run; a broadcast goes to each of them.
        private List<long> gClients = new List<long>();
        private Thread gThread;

        public GuiServiceInterface(EnumIAm iAm)
        {
            gIAm = iAm;
            gIsService = (iAm == EnumIAm.acsClientService);
            gGuiId = gIsService ? 0 : UniqueID.GetID();
            gPath = MessageFilePath;
            if (!Directory.Exists(gPath))
                Directory.CreateDirectory(gPath);

            // Nothing disposes this object, so the thread must not keep the process alive.
            gThread = new Thread(new ThreadStart(run));
            gThread.IsBackground = true;
            gThread.Name = "GuiServiceInterface";
            gThread.Start();
        }

        /// <summary>
        /// A client sends to the service; the service sends to every client it has heard from.
        /// </summary>
        public void SendMessage(IMessage msg)
        {
            if (gIsService)
            {
                long[] clients;
                lock (gLock)
                    clients = gClients.ToArray();
                foreach (long guiId in clients)
                    SendMessage(guiId, msg);
            }
            else
            {
                writeMessage(String.Format("{0}{1:D20}_{2}", serviceFilePrefix, UniqueID.GetID(), gGuiId), gGuiId, msg);
            }
        }

        /// <summary>
        /// The service sends to one client.
        /// </summary>
        public void SendMessage(long guiId, IMessage msg)
        {
            if (!gIsService)
            {
                SendMessage(msg);
                return;
            }
            writeMessage(String.Format("{0}{1}_{2:D20}", guiFilePrefix, guiId, UniqueID.GetID()), guiId, msg);
        }

        /// <summary>
        /// Deletes every message file in the shared folder.
        /// </summary>
        public void ClearMessageFiles()
        {
            lock (gLock)
            {
                try
                {
                    foreach (string file in Directory.GetFiles(gPath))
                        File.Delete(file);
                    gSent.Clear();
                }
                catch (Exception ex)
                {
                    Log.Exception("GuiServiceInterface - ClearMessageFiles", ex);
                }
            }
        }

        private void writeMessage(string name, long guiId, IMessage msg)
        {
            string file = gPath + name + messageFileExtension;
            try
            {
                byte[] data = msg.Serialize().ToArray();
                // Written under another name first, so the reader never sees a half-written file.
                string tmp = gPath + name + ".tmp";
                File.WriteAllBytes(tmp, data);
                lock (gLock)
                {
                    File.Move(tmp, file);
                    gSent[file] = new KeyValuePair<long, DateTime>(guiId, DateTime.UtcNow.AddMilliseconds(ConnectTimeout));
                }
            }
            catch (Exception ex)
            {
                Log.Exception("GuiServiceInterface - SendMessage", ex);
                raise(guiId, null, EnumMsgState.ERROR_CONNECT);
            }
        }

        private void run()
        {
            string pattern = gIsService ? serviceFilePrefix + "*" + messageFileExtension
                                        : String.Format("{0}{1}_*{2}", guiFilePrefix, gGuiId, messageFileExtension);
            while (true)
            {
                Thread.Sleep(pollInterval);
                try
                {
                    string[] files = Directory.Exists(gPath) ? Directory.GetFiles(gPath, pattern) : new string[0];
                    Array.Sort(files, StringComparer.Ordinal);
                    foreach (string file in files)
                        readMessage(file);
                    checkSent();
                }
                catch (Exception ex)
                {
                    Log.Exception("GuiServiceInterface - receive", ex);
                }
            }
        }

        private void readMessage(string file)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(file);
                File.Delete(file);
            }
            catch (IOException)
            {
                // Taken back by its writer or still being moved; the next pass sees it again.
                return;
            }

            long guiId = gGuiId;
            if (gIsService)
            {
                // svc_<ticks>_<guiId>.msg
                string name = Path.GetFileNameWithoutExtension(file);
                long.TryParse(name.Substring(name.LastIndexOf('_') + 1), out guiId);
                lock (gLock)
                {
                    if (!gClients.Contains(guiId))
                        gClients.Add(guiId);
                }
            }

            if (!isMessage(data))
            {
                raise(guiId, null, EnumMsgState.ERROR_BADDATA);
                return;
            }
            raise(guiId, new IMsgTransport(new MemoryStream(data)), EnumMsgState.MESSAGE);
        }

        /// <summary>
        /// A message is at least the header (type, id) and the checksum trailer, and the checksum
        /// must match.
        /// </summary>
        private static bool isMessage(byte[] data)
        {
            if (data.Length < 2 + 8 + 8)
                return false;
            iStream stream = new iStream(data);
            stream.Position = data.Length - 8;
            return MessageChecksum.Check(stream);
        }

        /// <summary>
        /// Takes back the files the other side has not picked up in time.
        /// </summary>
        private void checkSent()
        {
            List<long> lost = new List<long>();
            lock (gLock)
            {
                List<string> done = new List<string>();
                foreach (KeyValuePair<string, KeyValuePair<long, DateTime>> sent in gSent)
                {
                    if (!File.Exists(sent.Key))
                    {
                        done.Add(sent.Key);
                    }
                    else if (DateTime.UtcNow > sent.Value.Value)
                    {
                        File.Delete(sent.Key);
                        done.Add(sent.Key);
                        if (!lost.Contains(sent.Value.Key))
                            lost.Add(sent.Value.Key);
                    }
                }
                foreach (string file in done)
                    gSent.Remove(file);
                // A client that no longer reads gets no more broadcasts.
                foreach (long guiId in lost)
                    gClients.Remove(guiId);
            }
            foreach (long guiId in lost)
                raise(guiId, null, EnumMsgState.ERROR_CONNECT);
        }

        private void raise(long guiId, IMsgTransport m, EnumMsgState state)
        {
            MessageArrivedDelegate handler = MessageArrived;
            if (handler == null)
                return;
            try
            {
                handler(guiId, m, state);
            }
            catch (Exception ex)
            {
                Log.Exception("GuiServiceInterface - MessageArrived", ex);
            }
        }
    }
}
