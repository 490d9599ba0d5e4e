using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

using MeltaLio.Common.Logging;

namespace MeltaLio.Common.Functions
{
    /// <summary>
    /// Class to handle TCP client connections (synchronous and asynchronous)
    /// </summary>
    public class TCPClientConnection
    {
        // 1 minute
        private const int cTimeout = 60000;

        // 10 MB
        private const int cReceiveBufferSizeBytes = 10485760;

        // use this as the certificate for the server was legimately attached to this domain
        private const string serverNameInCertificate = "*.backupservice.example";

        /// <summary>
        /// Sending a command to the server (synchronous)
        /// </summary>
        /// <param name="address">address to the server</param>
        /// <param name="port">port at which the server listen</param>
        /// <param name="dataToSend">data to send to the server</param>
        /// <returns>result from the server</returns>
        public byte[] SendSyncUsingSSL(string address, int port, byte[] dataToSend)
        {
            byte[] received = null;
            try
            {
                using (TcpClient client = new TcpClient(address, port))
                using (SslStream ssl = new SslStream(client.GetStream(), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null))                
                {
                    //The timeouts are set to prevent potential hang
                    ssl.ReadTimeout = cTimeout;
                    ssl.WriteTimeout = cTimeout;

                    // The name must match the server certificate, whose wildcard covers the
                    // service domain; any policy error then fails the handshake via
                    // ValidateServerCertificate.
                    ssl.AuthenticateAsClient(serverNameInCertificate);

                    ssl.Write(dataToSend, 0, dataToSend.Length);
                    //flushing, just to be safe
                    ssl.Flush();

                    // The reply starts with a 4-byte little-endian length that counts only the
                    // payload, not itself.
                    const int msgSizeNumBytes = 4;
                    int bytesRead = 0;
             
                    // One read may return up to 10 MB; the loop continues until the whole message
                    // arrives, so larger replies still work.
                    byte[] buffer = new byte[cReceiveBufferSizeBytes];

                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Zero means the length is not known yet; the loop reads on until the
                        // 4 header bytes have arrived, over as many reads as that takes.
                        int expectedLen = 0;
                        do
                        {
                            // Read returns 0 when the server closes the connection, which also
                            // ends the loop.
                            bytesRead = ssl.Read(buffer, 0, buffer.Length);

                            // The header is kept in the returned array, so callers must skip the
                            // first 4 bytes themselves.
                            ms.Write(buffer, 0, bytesRead);

                            //determine the size of the message
                            if ((expectedLen == 0) && (ms.Length >= msgSizeNumBytes))
                            {
                                // Example: a 100-byte payload gives header value 100, so 104 bytes
                                // in total are expected.
                                expectedLen = BitConverter.ToInt32(ms.GetBuffer(), 0);

                                //add initial 4 bytes at the beginning, which are length
                                //DO NOT remove these from the byte array!
                                expectedLen += msgSizeNumBytes;
                            }

                        } while (((expectedLen == 0) || (ms.Length < expectedLen)) && (bytesRead > 0));

                        received = ms.ToArray();
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures are logged and null is returned instead of throwing, so callers must
                // check for null.
                Log.Exception(string.Format("TCPClientConnection.SendSync. Address:{0}, Port:{1}", address, port), exc);
            }
            
            return received;
        }

        /// <summary>
        /// Validating certificate from server
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // check out https://msdn.microsoft.com/en-us/library/system.net.security.sslpolicyerrors(v=vs.110).aspx

            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                // Only a certificate with no chain, name or availability errors is accepted.
                return true;
            }

            return false;
        }
    }
}
