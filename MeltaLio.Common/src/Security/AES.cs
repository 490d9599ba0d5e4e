using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace MeltaLio.Common.Security
{
    /// <summary>
    /// AES-256-CBC of the link's frames under the account key. Output: a random 16-byte IV, the
    /// cipher text, then a 16-byte HMAC-SHA256 (under the key) of the session code, IV and cipher
    /// text, so that a frame under another key or session is refused (Decrypt gives null).
    /// </summary>
    public static class AES
    {
        private const int IvSize = 16;
        private const int TagSize = 16;

        public static byte[] GenerateKey(int bytes)
        {
            byte[] key = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(key);
            return key;
        }

        public static byte[] Encrypt(byte[] key, byte[] sessionCode, MemoryStream data)
        {
            return Encrypt(key, sessionCode, data.ToArray());
        }

        public static byte[] Encrypt(byte[] key, byte[] sessionCode, byte[] data)
        {
            using (Aes aes = create(key))
            {
                aes.GenerateIV();
                byte[] cipher;
                using (ICryptoTransform enc = aes.CreateEncryptor())
                    cipher = enc.TransformFinalBlock(data, 0, data.Length);
                byte[] body = aes.IV.Concat(cipher).ToArray();
                return body.Concat(tag(key, sessionCode, body, body.Length)).ToArray();
            }
        }

        /// <summary>
        /// Gives null when the data was not encrypted under this key and session code.
        /// </summary>
        public static byte[] Decrypt(byte[] key, byte[] sessionCode, byte[] data)
        {
            try
            {
                if (data == null || data.Length < IvSize + TagSize)
                    return null;
                int bodyLen = data.Length - TagSize;
                byte[] expected = tag(key, sessionCode, data, bodyLen);
                int diff = 0;
                for (int i = 0; i < TagSize; i++)
                    diff |= expected[i] ^ data[bodyLen + i];
                if (diff != 0)
                    return null;
                using (Aes aes = create(key))
                {
                    aes.IV = data.Take(IvSize).ToArray();
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                        return dec.TransformFinalBlock(data, IvSize, bodyLen - IvSize);
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        private static Aes create(byte[] key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            return aes;
        }

        private static byte[] tag(byte[] key, byte[] sessionCode, byte[] body, int length)
        {
            using (var hmac = new HMACSHA256(key))
            {
                byte[] session = sessionCode ?? new byte[0];
                hmac.TransformBlock(session, 0, session.Length, null, 0);
                hmac.TransformFinalBlock(body, 0, length);
                return hmac.Hash.Take(TagSize).ToArray();
            }
        }
    }
}
