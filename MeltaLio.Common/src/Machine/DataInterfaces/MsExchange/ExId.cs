/*
 * Wraps a byte-array identifier and converts it to and from lowercase hexadecimal text and
 * lowercased ASCII names. Two ExIds are equal when their bytes match one for one. The hash code is
 * built from the same bytes, so ExIds work as dictionary keys; Md5 gives an MD5 digest of the
 * bytes.
 */
using System;
using System.Text;
using System.Security.Cryptography;


namespace MeltaLio.Common.Machine.DataInterfaces.MsExchange
{
    public class ExId
    {
        public byte[] Bytes;

        public ExId(byte[] bytes)
        {
            Bytes = bytes;
        }

        /// <summary>
        /// Initiate ExId from hexadecimal string.
        /// </summary>
        /// <param name="hex"></param>
        public ExId(string hex)
        {
            HexString = hex;
        }


        public static ExId FromName(string str)
        {
            // Lowercasing means names that differ only in case give the same id, and ToName
            // returns the lowercased form.
            var b = Encoding.ASCII.GetBytes(str.ToLower());
            return new ExId(b);
        }

        /// <summary>
        /// Returns the ExId for the Server parent Id object
        /// </summary>
        /// <returns></returns>
        public static ExId ServerParent()
        {
            return new ExId("");
        }

        public string ToName()
        {
            return Encoding.ASCII.GetString(Bytes);
        }

        public string HexString
        {
            get { return ByteArrayToHex(Bytes); }
            set { Bytes = StringToByteArray(value); }
        }

        public byte[] Md5
        {
            get
            {
                // Feeds all of Bytes as one block and then finalizes, so the result is the 16-byte
                // MD5 digest of the id.
                var md = MD5.Create();
                md.TransformBlock(Bytes, 0, Bytes.Length, null, 0);
                md.TransformFinalBlock(new byte[] { }, 0, 0);
                return md.Hash;
            }
        }


        static String ByteArrayToHex(byte[] bytes)
        {
            byte b;
            var chars = new char[bytes.Length * 2];
            for (int y = 0; y < bytes.Length; ++y)
            {
                b = ((byte)(bytes[y] >> 4));
                // Adding 0x57 maps nibbles 10 to 15 to 'a' to 'f', and adding 0x30 maps 0 to 9 to
                // digits, so byte 0x3C becomes "3c"; the high nibble comes first.
                chars[y * 2] = (char)(b > 9 ? b + 0x57 : b + 0x30);

                b = ((byte)(bytes[y] & 0xF));
                chars[y * 2 + 1] = (char)(b > 9 ? b + 0x57 : b + 0x30);
            }
            return (new string(chars));
        }

        /// <summary>
        /// Converts a string containing hex representation.
        /// Extra inputs or differences will cause broken functionality.
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] StringToByteArray(string hex)
        {
            if ((hex.Length % 2) == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];
            for (int i = 0; i < (hex.Length >> 1); ++i)
            {
                // Each output byte takes two characters, high nibble first, e.g. "4f" gives
                // 4*16+15 = 79.
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }
            return arr;
        }

        public static int GetHexVal(char hex)
        {
            var val = (int)hex;
            // Character codes below 58 are digits (minus 48), codes below 97 are uppercase letters
            // (minus 55), and the rest are lowercase (minus 87), so 'B' and 'b' both give 11.
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }


        public override bool Equals(object obj)
        {
            var b = obj as ExId;
            if (b == null)
                return false;
            if (b.Bytes.Length != Bytes.Length)
                return false;
            for (var u = 0; u < b.Bytes.Length; u++)
                if (b.Bytes[u] != Bytes[u])
                    return false;
            return true;
        }

        public bool Equals(byte[] bites)
        {
            if (bites == null)
                return false;
            if (bites.Length != Bytes.Length)
                return false;
            for (var u = 0; u < bites.Length; u++)
                if (bites[u] != Bytes[u])
                    return false;
            return true;
        }

        /// <summary>
        /// Hash comes from the byte contents, so it follows the content-based Equals.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            foreach (byte b in Bytes)
                hash = hash * 31 + b;
            return hash;
        }
    }
}
