using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using MeltaLio.Common.Security;
using MeltaLio.Common.Functions;
using MeltaLio.Common.Logging;

namespace MeltaLio.Common.Machine.Messaging
{
    /// <summary>
    /// Tag byte identifying how a message payload is encoded. The byte values are part of the wire
    /// format.
    /// </summary>
    public class DataHeader
    {
        public enum DataType
        {
            Unknown = 0,
            IMsg = 1,
            RSA = 2,
            IMsgAes = 3,
            SMsgAes = 32,
            Invalid = Unknown,
            NonEncrypted = IMsg,
            Encrypted = IMsgAes,
            Stream = SMsgAes,
        };

        public static byte DType(DataType type)
        {
            return (byte)type;
        }

        /// <summary>
        /// Casts any byte, so unlisted values come back as undeclared enum values rather than
        /// failing.
        /// </summary>
        public static DataType DType(byte type)
        {
            return (DataType)type;
        }
    }
}
