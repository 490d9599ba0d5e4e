using System.Security.Cryptography;
using System.Text;

namespace MeltaLio.Common.Security
{
    public static class SHA256Helper
    {
        /// <summary>
        /// Lower-case hex of the SHA-256 of the UTF-8 bytes, e.g. "abc" gives "ba7816bf...15ad".
        /// </summary>
        public static string ComputeSha256Hash(string rawData)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawData));
                StringBuilder builder = new StringBuilder();
                foreach (byte b in bytes)
                    builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }
    }
}
