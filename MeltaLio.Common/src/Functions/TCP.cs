using System.Net;
using System.Net.Sockets;

namespace MeltaLio.Common.Functions
{
    /// <summary>
    /// Class to handle TCP connections (synchronous and asynchronous)
    /// </summary>
    public class TCP
    {

        /// <summary>
        /// gets the localhost IPAddress
        /// </summary>
        public static IPAddress GetMyIPv4Address()
        {
            // Host name resolution may list IPv6 addresses first.
            IPAddress[] localHostDns = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            // Falls back to the first address when no IPv4 entry exists, so the result can be
            // IPv6.
            IPAddress myIpv4Address = localHostDns[0];
            foreach (IPAddress ipAddress in localHostDns)
            {
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    myIpv4Address = ipAddress;
                    break;
                }
            }
            return myIpv4Address;
        }

        /// <summary>
        /// function to check whether the server is in the same network as the machine. 
        /// </summary>
        /// <param name="firstIP"></param>
        /// <param name="subNet"></param>
        /// <param name="secondIP"></param>
        /// <returns></returns>
        public static bool CheckWhetherInSameNetwork(string firstIP, string subNet, string secondIP)
        {

            // All three strings must be IPv4; Parse throws on invalid text and a shorter byte
            // array would throw here.
            uint firstIpAddress = ConvertIPToUint(firstIP);
            uint subNetMask = ConvertIPToUint(subNet);
            uint secondIpAddress = ConvertIPToUint(secondIP);

            uint getNetwork1 = (firstIpAddress & subNetMask);
            uint getNetwork2 = (secondIpAddress & subNetMask);

            if (getNetwork1 == getNetwork2)
            {
                //inside the same network
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// function that converts IP address into unsigned integer
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static uint ConvertIPToUint(string ipAddress)
        {
            byte[] ipBytes = IPAddress.Parse(ipAddress).GetAddressBytes();
            // Bytes are packed in reverse order; this is consistent for all three inputs, so
            // masking still compares matching octets.
            return (uint)((ipBytes[3] << 24) +
              (ipBytes[2] << 16) + (ipBytes[1] << 8) + ipBytes[0]);
        }

        /// <summary>
        /// this code will only run if we are using ieee8.0 class for IPV4 (if not you will have to do some changes)
        /// </summary>
        /// <param name="ipaddress"></param>
        /// <returns></returns>
        public static string ReturnSubnetmask(string ipaddress)
        {
          
            // Uses classful addressing: A 0-127, B 128-191, C 192-223.
            uint firstOctet = returnFirtsOctet(ipaddress);

            if (firstOctet >= 0 && firstOctet <= 127)
            {
                return "255.0.0.0";
            }
            else if (firstOctet >= 128 && firstOctet <= 191)
            {
                return "255.255.0.0";

            }
            else if (firstOctet >= 192 && firstOctet <= 223)
            {
                return "255.255.255.0";
            }
            // Class D and E addresses (224 and above) get an all-zero mask, so every pair compares
            // as the same network.
            return "0.0.0.0";

        }

        /// <summary>
        /// helper function 
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        private static uint returnFirtsOctet(string ipAddress)
        {
            byte[] ipBytes = IPAddress.Parse(ipAddress).GetAddressBytes();
            return ipBytes[0];         
        }
    }

}
