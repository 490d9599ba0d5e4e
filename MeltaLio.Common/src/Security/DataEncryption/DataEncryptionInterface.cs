/*
 * Contract for encryption providers: wrap a stream to encrypt or decrypt, create keys, and clean
 * up.
 */
using System.Collections.Generic;

namespace MeltaLio.Common.Security.DataEncryption
{
    public interface DataEncryptionInterface
    {
        System.IO.Stream GetCryptoStream(System.IO.Stream inStream, Dictionary<string, string> inputParams, bool isEncryption);
        string GetNewEncryptionKey();
        void cleanup();
    }
}
