/*
 * Read-only defaults for a new profile: its name, archive and timeup periods, a daily schedule
 * recurring every day and week, and folder filter patterns.
 */
namespace MeltaLio.Common.Machine.Defaults
{
        public static class DefaultsProfile
        {
            public static readonly string Name = "New Profile";
            public static readonly int ArchivePeriod = 31;
            public static readonly int TimeupPeriod = 12;
            public static readonly EnumScheduleType ScheduleType = EnumScheduleType.Daily;
            public static readonly int RecurDays = 1;
            public static readonly int RecurWeeks = 1;
            /// <summary>
            /// readonly only stops reassigning the array; its elements can still be changed by any
            /// caller.
            /// </summary>
            public static readonly string[] FolderFilters = { @"*\RECYCLER", @"*\$RECYCLE.BIN" };
        }
}
