// Stand-in for the backup server that the client service logs on to and works for (the real one
// is outside this project). Start: mono bin/BackupServerStandIn.exe <server-config.xml>
// It listens on 127.0.0.1 at the config's Port (the service's MachineServiceDefaultPort) and
// HttpPort (device sign-in, the service's WebServerHost), and reads operator commands from
// standard input, one per line ("help" lists them); "quit" stops it.
using System;

namespace BackupServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: BackupServerStandIn.exe <server-config.xml>");
                return 2;
            }
            var server = new BackupServer(ServerConfig.Load(args[0]), Console.Out);
            server.Start();
            server.Print("type 'help' for the commands");
            string line;
            while (true)
            {
                line = Console.ReadLine();
                // Without an operator (standard input closed) the server just keeps serving.
                if (line == null)
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                if (line.Trim() == "quit")
                    break;
                try
                {
                    server.Command(line);
                }
                catch (Exception ex)
                {
                    server.Print("command failed: {0}", ex.Message);
                }
            }
            server.Stop();
            return 0;
        }
    }
}
