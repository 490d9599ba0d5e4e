using System;

namespace MeltaLio.Common.Functions
{
    /// <summary>
    /// Function to get a unique ID for information replies from the server
    /// </summary>

    public class UniqueID
    {
        static Int64 gLastId = 0;

        public static Int64 GetID()
        {
            // The lock serialises access to gLastId so concurrent callers never get the same
            // value.
            lock (typeof(UniqueID))
            {
                Int64 lNow = DateTime.UtcNow.Ticks;
                // Tick resolution is coarse, so calls within the same tick, or after the clock
                // moves back, get the last ID plus one, keeping IDs strictly increasing.
                if (lNow <= gLastId)
                    lNow = gLastId + 1;
                gLastId = lNow;
                return lNow;
            }
        }
    }
}
