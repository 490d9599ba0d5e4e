using MeltaLio.Common.Messaging;

namespace MeltaLio.Client.Common.ServiceInterface
{
    /// <summary>
    /// Message types the client programs send to the local service.
    /// </summary>
    public class CmdMessageId
    {
        /// <summary>
        /// A client program started and asks for the service status;
        /// the service answers with 602.
        /// </summary>
        public const ushort ClientStartedCmd = IMsgType.ClientGetServiceStatus;
    }
}
