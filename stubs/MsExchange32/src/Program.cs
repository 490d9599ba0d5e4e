// Stand-in for ZalsaRia.Client.MsExchange32.exe, the Exchange helper that the service starts from
// its own folder (MeltaLio.Client.Api Sync/MsExchange/ExInterface.cs). The real helper reads mailboxes through MAPI
// (Windows only) and serves the service on the message-mode named pipe "zalsaria\client\exchange".
// Mono has no message mode, so this one opens the pipe in byte mode: the service connects, fails to
// switch the pipe to message mode and logs that failure. It ends on the shutdown message (700) or
// when the service closes the pipe.
using System;
using System.IO.Pipes;

namespace MsExchange32StandIn
{
    public static class Program
    {
        public static int Main()
        {
            using (var pipe = new NamedPipeServerStream(@"zalsaria\client\exchange", PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
            {
                pipe.WaitForConnection();
                byte[] buffer = new byte[512000];
                // A message starts with its type as ushort MsgVersion * 1000 + MsgType.
                while (pipe.Read(buffer, 0, buffer.Length) >= 2 && BitConverter.ToUInt16(buffer, 0) % 1000 != 700)
                {
                }
            }
            return 0;
        }
    }
}
