using System;
using System.Timers;
using MeltaLio.Common.Machine;
using MeltaLio.Common.Machine.Messaging;
using MeltaLio.Common.Messaging;
using MeltaLio.Common.Messaging.Info.Machine;
using MeltaLio.Common.Logging;


namespace MeltaLio.Client.Api.Channel
{
    public class KeepAlive
    {
        private Timer keepAliveTimer;
        private Connection conn;
        private string appName;
        private int keepAliveTimeSeconds;
        private DateTime lastSent;

        public KeepAlive(Connection c, int keepAliveSeconds, string app)
        {
            conn = c;
            lastSent = DateTime.Now;

            // Start keep-alive code here
            // only execute every half the length requested - it's going to be so small amount of data we don't need to take it into account so just added as a buffer
            keepAliveTimeSeconds = keepAliveSeconds / 2;
            double milli = keepAliveTimeSeconds * 1000;
            keepAliveTimer = new Timer(milli);
            keepAliveTimer.Elapsed += new ElapsedEventHandler(keepAliveTimer_Elapsed);
            keepAliveTimer.AutoReset = true;

            conn.ConnectionLogonStateChanged +=new Connection.LoginStateHandler(conn_LogonStateChanged);
            appName = app;
        }

        /// <summary>
        /// A null state, which is used for status messages, leaves the timer unchanged.
        /// </summary>
        private void conn_LogonStateChanged(bool? authenticated, string msg)
        {
            if (authenticated.HasValue)
                keepAliveTimer.Enabled = authenticated.Value;
        }

        /// <summary>
        /// Only send if we haven't sent anything else for MachineServer.KEEP ALIVE milleseconds.
        /// So long as nothing is sent within that period from anywhere, it will send a non specific string.
        /// The "KeepAlive" class doesn't need to know anymore! Just poking the "Connection" is enough.
        /// </summary>
        private void keepAliveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Double check
            if (DateTime.Now > lastSent.AddSeconds(keepAliveTimeSeconds))
            {
                try
                {
                    // safe to send
                    MachineKeepAlive machKeep = new MachineKeepAlive();
                    
                    // update time of when we last sent data, that way we'll restart the delay between sending messages.
                    // So multiple messages are not sent in a timely order which would be inefficient amongst the network
                    // It also stops the subsequent code from sending the message - circular reference
                    lastSent = DateTime.Now;

                    // Send the keep alive
                    if (!this.conn.GetTCPClient.HasQueuedItems())
                        conn.Send(DataHeader.DataType.Encrypted, machKeep);
                }
                catch (Exception ex)
                {
                    Log.Exception("Keep Alive", ex);
                }
            }
        }

        /// <summary>
        /// Do when object is no longer being used - this is because objects won't get deleted otherwise
        /// </summary>
        public void Cleanup()
        {
            keepAliveTimer.Stop();
            keepAliveTimer.Elapsed -= new ElapsedEventHandler(keepAliveTimer_Elapsed);
            conn.ConnectionLogonStateChanged -= new Connection.LoginStateHandler(conn_LogonStateChanged);
        }

        public void Reset()
        {
        }
    }
}
