using System;
using System.Security.Cryptography;

namespace MeltaLio.Common.Security.DataEncryption
{
    /// <summary>
    /// Protects the account key at rest in Account.xml with this machine's data protection key.
    /// Base64 in, Base64 out.
    /// </summary>
    public static class KeysEncryptor
    {
        public static string Encrypt(string base64)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Convert.FromBase64String(base64), null, DataProtectionScope.LocalMachine));
        }

        public static string Decrypt(string base64)
        {
            return Convert.ToBase64String(ProtectedData.Unprotect(Convert.FromBase64String(base64), null, DataProtectionScope.LocalMachine));
        }
    }
}
