using System.IO;

using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace MeltaLio.Common.Functions
{
    public class Compression
    {
        /// <summary>
        /// Compress anything
        /// </summary>
        /// <param name="data">data to be compress</param>
        /// <returns>compressed data in memory stream form</returns>
        public static MemoryStream Compress(MemoryStream data)
        {
            //result
            MemoryStream retMs = new MemoryStream();

            //initialize the deflater with compression level 2 and without zlib headers
            Deflater deflater = new Deflater(2, true);
            // The true flag means raw deflate with no zlib header or checksum; Decompress must use
            // the same setting.
            DeflaterOutputStream defStream = new DeflaterOutputStream(retMs, deflater);

            //write everything and close
            defStream.Write(data.ToArray(), 0, (int)data.Length);
            // Finish writes the final deflate block; without it the output cannot be fully
            // inflated.
            defStream.Flush();
            defStream.Finish();
            // Close also closes retMs, so its contents are copied into a new stream below; ToArray
            // still works on a closed MemoryStream.
            defStream.Close();

            //return data
            byte[] byteArray = retMs.ToArray();
            // The returned stream is positioned at 0 and ready to read.
            return new MemoryStream(byteArray);
        }

        /// <summary>
        /// Decompress anything
        /// </summary>
        /// <param name="data">data to be decompress</param>
        /// <returns>decompressed data in memory stream form</returns>
        public static MemoryStream Decompress(Stream data)
        {
            //result
            MemoryStream result = new MemoryStream();

            //initialize the inflater without zlib headers
            Inflater inflater = new Inflater(true);
            // Raw inflate matches the headerless format written by Compress; disposing this also
            // closes the input stream.
            using (Stream inflaterStream = new InflaterInputStream(data, inflater))
            {
                inflaterStream.CopyTo(result);
            }      

            // Rewound so callers can read from the start without seeking.
            result.Position = 0;
            return result;
        }
    }
}
