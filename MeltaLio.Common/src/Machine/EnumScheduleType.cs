using System;

namespace MeltaLio.Common.Machine
{
    /// <summary>
    /// Type of Schedule object we are working with.
    /// </summary>
    [Serializable]
    public enum EnumScheduleType
    {
        /// <summary>
        /// Sync continuously
        /// </summary>
        Continuous = 0,

        /// <summary>
        /// One time sync.
        /// </summary>
        OneTime = 1,

        /// <summary>
        /// Sync every so many days.
        /// </summary>
        Daily = 2,

        /// <summary>
        /// Sync every so many weeks.
        /// </summary>
        Weekly = 3,


        /// <summary>
        /// Sync every so many months from a specific day.
        /// </summary>
        Monthly = 5,
    }
}
