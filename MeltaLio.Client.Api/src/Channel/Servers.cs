using System;
using System.Collections.Generic;
using MeltaLio.Common.Security.DataEncryption;
using System.Configuration;
using MeltaLio.Common.Logging;

namespace MeltaLio.Client.Api.Channel
{
	/// <summary>
	/// For individual machines to retreive their MachineServer address
	/// </summary>
	public class Servers
	{
        /// <summary>
        /// A candidate server address; lower Priority is tried first.
        /// </summary>
        public class Server
        {
            public string Address;
            public int Priority;
        };

        //Try to connect to another node in the event primary Node is having issue. This happens when server admin update monitoring server, machine will try to connect to another node for 
        //monitoring service
        public static bool ConnectToAnotherNode { get; set; }
        public static string AnotherNodeAddress { get; set; }
        public static int LoginAttemptToAnotherNodeCount { get; set; }
        public const int MaxRetryCountToAnotherNode = 3;
        
        private List<Server> gServers;
        private int gServerIndex;

        public Connection.LoginStateHandler gLoginEvents;

		public Servers()
		{
			gServers = new List<Server>();
		}
		
        /// <summary>
        /// Gets the address of the Machine Server, going through the available servers in turn by priority.
        /// </summary>
        /// <returns>the server address, or null if no server is available</returns>
        public string GetIPAddress(long macId, string domain)
		{
            string ip = null;

            // Get all the servers
            if (gServerIndex >= gServers.Count)
                getServers(macId, domain);

            if (gServers.Count > 0)
            {
                ip = gServers[gServerIndex].Address;
            }

			// rove to next one next time
            gServerIndex++;

            return ip;
		}


        /// <summary>
        /// Fills the server list from the configured server address, or from the other node's address while a switch to another node is requested.
        /// </summary>
        private void getServers(long macId, string domain)
        {
            // Used only in status messages; the address itself comes from configuration.
            string request = string.Format("{0}.{1}", macId, domain);
            try
            {
                // Clear out old ones
                gServers.Clear();
                
                if (gLoginEvents != null) gLoginEvents(null, string.Format("Retrieving servers for {0}", request));
                
                Server server = new Server();
                server.Address = ConfigurationManager.AppSettings["ServerAddress"];
                server.Priority = 1;
                // To support more than 1 Node for servers.
                if (ConnectToAnotherNode)
                {
                    // Because the check is <=, up to four attempts go to the other node before the
                    // switch is turned off. The count is never reset here.
                    if (LoginAttemptToAnotherNodeCount <= MaxRetryCountToAnotherNode)
                    {
                        LoginAttemptToAnotherNodeCount = LoginAttemptToAnotherNodeCount + 1;
                        if (!string.IsNullOrEmpty(AnotherNodeAddress))
                        {
                            server.Address = AnotherNodeAddress;
                        }
                        else
                        {
                            Log.Error("Servers", "getServers", "Another node address is empty.");
                        }
                    }
                    else
                    {
                        //Disable the flag ConnectToAnotherNode and reset variable to their initial value
                        ConnectToAnotherNode = false;
                        AnotherNodeAddress = "";
                    }
                }
                
                gServers.Add(server);

                // Never true, since a server was added just before.
                if (gServers.Count == 0)
                {
                    if (gLoginEvents != null) gLoginEvents(null, string.Format("No servers were returned for this machine code: {0}", request));
                    Console.WriteLine(" >> No servers were returned for this machine code: {0}", request);
                }

                gServers.Sort(delegate(Server s1, Server s2)
                {
                    return s1.Priority.CompareTo(s2.Priority);
                });

                gServerIndex = 0;
            }
            catch (Exception ex)
            {
                Log.Warning("XDS Api", "Get Servers", ex.Message);
                if (gLoginEvents != null) gLoginEvents(null, ex.Message);
            }
        }
    }
}
