/*
 * Watches the communications channel for a stall: every six hours it compares the connection's
 * transferred-byte counter with the value saved at the previous check. If the counter has not
 * moved, it sends a MachineWatchdogLog message with the authentication state and running sync
 * count, logs the event and invokes DoReset. The baseline is captured at construction, and the
 * timer only runs between Start and Stop.
 */
using System;
using System.Timers;
using MeltaLio.Common.Messaging.Info.Machine;
using MeltaLio.Common.Logging;

namespace MeltaLio.Client.Api
{
    public class WatchDog
    {
        public delegate void DoResetDelegate();

        public DoResetDelegate DoReset;

        private Timer gTimer;
        private XDSApi gApi;
        private long gLastBytesMoved;

        public WatchDog(XDSApi api)
        {
            gApi = api;
            // 1000 * 60 * 60 * 6 = 21,600,000 ms, so the timer fires every six hours once enabled.
            gTimer = new Timer(1000 * 60 * 60 * 6);
            gTimer.Elapsed += new ElapsedEventHandler(gTimer_Elapsed);
            gLastBytesMoved = gApi.ComsChanelBytesTransfered;
        }

        ~WatchDog()
        {
            gTimer.Elapsed -= new ElapsedEventHandler(gTimer_Elapsed);
        }

        public void Start()
        {
            gTimer.Enabled = true;
        }

        public void Stop()
        {
            gTimer.Enabled = false;
        }

        void gTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // An unchanged counter means no bytes moved during the last interval, for example
                // 5,000 at both checks.
                if (gApi.ComsChanelBytesTransfered == gLastBytesMoved)
                {
                    MachineWatchdogLog wt = new MachineWatchdogLog();
                    wt.TimeStamp = DateTime.UtcNow;
                    wt.WasAuthenticated = gApi.Authenticated;
                    wt.SyncsRunning = Api.Sync.SyncState.Instance.GetSyncCount();
                    MeltaLio.Common.Messaging.IMsgTransport msg = new MeltaLio.Common.Messaging.IMsgTransport(wt.Serialize());
                    gApi.SendMessage(msg);
                    
                    Log.Info("WatchDog", "Timer_Elapsed", "Request service reset as Comms channel has sent no data");

                    // DoReset is a plain delegate field, so with no handler attached the stall is
                    // only reported and logged.
                    if (DoReset != null)
                        DoReset();
                }
                // The baseline is refreshed on every tick, including after a reset request. If an
                // exception is thrown earlier in the tick, this line is skipped and the next tick
                // compares against the older baseline.
                gLastBytesMoved = gApi.ComsChanelBytesTransfered;
            }
            catch (Exception ex)
            {
                Log.Exception("Watchdog Thread", ex);
            }
        }
    }
}
