/*
 * Gathers per-name duration statistics and writes them to the log at intervals. AddDuration
 * records each sample in the named MsgStat, creating it on first use. It then checks whether more
 * than LogEverySeconds have passed since the last write; if so, it moves the clock forward and
 * LogMessages writes one Info line per name under ModuleName.
 */
using System;
using System.Collections.Concurrent;
namespace MeltaLio.Common.Logging
{    
    public class DictionaryStats
    {
        #region Public properties
        public string ModuleName { get; set; }
        //interval for logging Data in Seconds
        public long LogEverySeconds { get; set; }
        #endregion

        private DateTime _lastLogDateTime;
        private ConcurrentDictionary<string, MsgStat> _msgStats = new ConcurrentDictionary<string, MsgStat>();

        public DictionaryStats()
        {
            _lastLogDateTime = System.DateTime.Now;
            //Default log every 2 minutes
            LogEverySeconds = 120;
        }
        
        //Add a Duration
        public void AddDuration(string statName, double duration)
        {
            // Lookup and insert run under one lock, so two callers adding a new name at once
            // cannot each create a stat and lose a sample.
            lock(_msgStats)
            {
                MsgStat oStat;
                if (_msgStats.TryGetValue(statName, out oStat))
                {
                    oStat.AddMsg(duration);
                }
                else
                {
                    _msgStats.TryAdd(statName, new MsgStat(duration));
                }
            }

            LogWhenNeeded();
        }

        public void ClearDictionary()
        {
        }

        //Log needed messages
        private void LogWhenNeeded()
        {
            // With the default of 120, a sample arriving 120.5 seconds after the last write
            // triggers logging.
            if(System.DateTime.Now.Subtract(_lastLogDateTime).TotalSeconds > LogEverySeconds)
            {
                _lastLogDateTime = System.DateTime.Now;

                LogMessages();
            }
        }

        public void LogMessages()
        {
            foreach (var kvp in _msgStats)
            {
                Log.Info(ModuleName, "Stats", "MsgStat for " + kvp.Key + " is " + kvp.Value.InfoString());
            }
        }
    }
}
