namespace MeltaLio.Common.User.Enums
{
    /// <summary>
    /// Type of report to generate for mail responses.
    /// </summary>
    public enum EnumReportType
    {
        /// <summary>
        /// Detailed information about the files modified
        /// </summary>
        Details = 1,
        /// <summary>
        /// Summarized information about the first / last 10 files and partial warning/error matches of what
        /// has happened
        /// </summary>
        Summary = 2,
        /// <summary>
        /// Error / warning information ONLY.
        /// </summary>
        Error = 3
    }
}
