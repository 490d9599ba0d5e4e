/*
 * Keeps the count, minimum, maximum and average of the millisecond samples for one statistic,
 * seeded by the first sample.
 */
using System;
namespace MeltaLio.Common.Logging
{

    internal class MsgStat
    {
        public double iMaxProcessTimeMS;
        public double iMinProcessTimeMS;
        public double iAvgProcessTimeMS;
        public int iNumberMessages = 1;
        public MsgStat(double iTimeMS)
        {
            iNumberMessages = 1;
            iMinProcessTimeMS = iTimeMS;
            iMaxProcessTimeMS = iTimeMS;
            iAvgProcessTimeMS = iTimeMS;
        }

        public void AddMsg(double iTimeMS)
        {
            iMaxProcessTimeMS = Math.Max(this.iMaxProcessTimeMS, iTimeMS);
            iMinProcessTimeMS = Math.Min(this.iMinProcessTimeMS, iTimeMS);
            if(iNumberMessages < 100)
            {
                // This is the exact running mean for the first 100 samples, e.g. an average of 10
                // over 1 sample plus a new 20 gives (10*1+20)/2 = 15. After that each new sample
                // is weighted 1/101, so the average follows recent values while the count keeps
                // growing.
                iAvgProcessTimeMS = ((iAvgProcessTimeMS * iNumberMessages) + iTimeMS) / (iNumberMessages + 1);
            }
            else
            {
                iAvgProcessTimeMS = ((iAvgProcessTimeMS * 100) + iTimeMS) / (101);
            }
            
            iNumberMessages++;
        }

        public string InfoString()
        {
            return "T:" + iNumberMessages + " Mx:" + iMaxProcessTimeMS + " Mi:" + iMinProcessTimeMS + " Avg:" + iAvgProcessTimeMS;
        }
    }
}
