using System;
using System.IO;

namespace MeltaLio.Common.Security
{
    /// <summary>
    /// Base32 of RFC 4648 (alphabet A-Z 2-7, '=' padding at the end).
    /// </summary>
    public class Base32Encoder
    {
        private const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// Throws FormatException for a character outside the alphabet or a length no encoding
        /// gives.
        /// </summary>
        public byte[] Decode(string data)
        {
            string text = data.TrimEnd('=');
            // 8 characters carry 5 bytes; a last group of 1, 3 or 6 characters is never produced.
            int rest = text.Length % 8;
            if (text.Length == 0 || rest == 1 || rest == 3 || rest == 6)
                throw new FormatException("Invalid Base32 length");

            MemoryStream output = new MemoryStream();
            int buffer = 0;
            int bits = 0;
            foreach (char c in text)
            {
                int value = alphabet.IndexOf(c);
                if (value < 0)
                    throw new FormatException("Invalid Base32 character: " + c);
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    output.WriteByte((byte)(buffer >> bits));
                    buffer &= (1 << bits) - 1;
                }
            }
            return output.ToArray();
        }
    }
}
