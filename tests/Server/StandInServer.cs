using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BackupServerStandIn;

namespace Tests.Server
{
    /// <summary>
    /// The backup server stand-in run in the test process, on the port the client's settings name,
    /// with one registered device (MachineId, Key). Output holds what it prints.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly StringWriter gOutput = new StringWriter();

        public string Folder { get; }
        public BackupServer Server { get; }
        public long MachineId { get; }
        public byte[] Key { get; }

        public StandInServer(string profilesXml = "<Profiles/>")
        {
            ClientSettings.Ensure();
            Folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "profiles.xml"), profilesXml);
            File.WriteAllText(Path.Combine(Folder, "server.xml"), string.Format(
                "<ServerConfig><Port>{0}</Port><HttpPort>{1}</HttpPort><DataFolder>data</DataFolder><ProfilesFile>profiles.xml</ProfilesFile></ServerConfig>",
                ClientSettings.Port, ClientSettings.HttpPort));
            Server = new BackupServer(ServerConfig.Load(Path.Combine(Folder, "server.xml")), gOutput);
            Server.Start();
            var code = Server.Store.Register(-1, "test", 1);
            MachineId = code.MachineId;
            Key = code.AesKey;
        }

        public string Output
        {
            get { lock (gOutput) return gOutput.ToString(); }
        }

        /// <summary>Waits until the server has printed the text (count times).</summary>
        public bool WaitFor(string text, int count = 1, int ms = 20000)
        {
            for (int i = 0; i < ms / 100; i++)
            {
                string o = Output;
                int n = 0;
                for (int at = o.IndexOf(text); at >= 0; at = o.IndexOf(text, at + 1)) n++;
                if (n >= count) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            Server.Stop();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The client's app settings that point it at the stand-in (ServerAddress, the TCP port,
    /// WebServerHost), set once per test process, as the service's settings.config would.
    /// </summary>
    public static class ClientSettings
    {
        public static int Port { get; private set; }
        public static int HttpPort { get; private set; }

        public static void Ensure()
        {
            lock (typeof(ClientSettings))
            {
                if (Port != 0)
                    return;
                // Mono builds AppSettings anew from the loaded configuration on every read, so the
                // values go into that configuration (in memory only).
                object system = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                var cfg = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(system);
                KeyValueConfigurationCollection s = cfg.AppSettings.Settings;
                if (s["MachineServiceDefaultPort"] == null)
                    s.Add("MachineServiceDefaultPort", freePort().ToString());
                Port = int.Parse(s["MachineServiceDefaultPort"].Value);
                HttpPort = freePort();
                set(s, "ServerAddress", "127.0.0.1");
                set(s, "WebServerHost", "127.0.0.1:" + HttpPort);
                set(s, "UseHttps", "false");
            }
        }

        private static void set(KeyValueConfigurationCollection s, string key, string value)
        {
            s.Remove(key);
            s.Add(key, value);
        }

        private static int freePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
