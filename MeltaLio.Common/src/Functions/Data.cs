using System.IO;

namespace MeltaLio.Common.Functions
{
    public static class Data
    {
        /// <summary>
        /// The stream's whole content, also for streams that do not expose their buffer.
        /// </summary>
        public static byte[] StreamToBytes(MemoryStream stream)
        {
            return stream.ToArray();
        }
    }
}
