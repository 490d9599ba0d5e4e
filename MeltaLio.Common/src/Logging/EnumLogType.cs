using System;

namespace MeltaLio.Common.Logging
{
    /// <summary>
    /// Type of the log being inserted.  The values of the enum are weighted and
    /// used for filtration purposes.  If a user only wants to see "Critical (etc)"
    /// messages.  Filtration should use the enum values as well to determine if a
    /// item should be ignored.
    /// </summary>
    [Serializable]
    public enum EnumLogType
    {
        /// <summary>
        /// Values are weighted by severity. Filters compare them numerically, so new levels need
        /// values that keep this order.
        /// </summary>
        None = 0,
        Debug = 5,
        Info = 10,
        Running = 15,
        System = 20,
        Warning = 30,
        Error = 40,
        Exception = 50
    }
}
