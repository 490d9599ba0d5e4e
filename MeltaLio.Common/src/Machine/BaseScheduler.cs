using System;

namespace MeltaLio.Common.Machine
{
    /// <summary>
    /// A profile's schedule. Start is local time; GetNextSyncTime works in local time and gives
    /// the next run as UTC, or a DateTime with zero ticks when no run is left.
    /// </summary>
    [Serializable]
    public class BaseScheduler
    {
        /// <summary>
        /// Minutes between runs of a Continuous schedule.
        /// </summary>
        public int TimeupPeriod;
        public EnumScheduleType ScheduleType;
        public int RecurDays;
        public int RecurWeeks;
        /// <summary>
        /// Bit (1 &lt;&lt; DayOfWeek) per day of a Weekly schedule; none means Start's day.
        /// </summary>
        public byte DaysOfWeek;
        public DateTime Start;

        /// <summary>
        /// The first run after the last one (UTC), or the first run of the schedule when there
        /// was none.
        /// </summary>
        public DateTime GetNextSyncTime(DateTime? lastSyncUtc, TimeSpan utcOffset)
        {
            if (lastSyncUtc == null)
                return ScheduleType == EnumScheduleType.Weekly ? toUtc(nextWeekly(Start.AddTicks(-1)), utcOffset) : toUtc(Start, utcOffset);

            DateTime last = lastSyncUtc.Value + utcOffset;
            if (last < Start && ScheduleType != EnumScheduleType.Continuous)
                return ScheduleType == EnumScheduleType.Weekly ? toUtc(nextWeekly(Start.AddTicks(-1)), utcOffset) : toUtc(Start, utcOffset);

            switch (ScheduleType)
            {
                case EnumScheduleType.Continuous:
                    return lastSyncUtc.Value.AddMinutes(Math.Max(1, TimeupPeriod));
                case EnumScheduleType.OneTime:
                    return new DateTime(0);
                case EnumScheduleType.Daily:
                    int days = Math.Max(1, RecurDays);
                    long n = (long)Math.Floor((last - Start).TotalDays / days) + 1;
                    return toUtc(Start.AddDays(n * days), utcOffset);
                case EnumScheduleType.Weekly:
                    return toUtc(nextWeekly(last), utcOffset);
                case EnumScheduleType.Monthly:
                    int months = (last.Year - Start.Year) * 12 + last.Month - Start.Month;
                    DateTime next = Start.AddMonths(Math.Max(0, months));
                    while (next <= last)
                        next = Start.AddMonths(++months);
                    return toUtc(next, utcOffset);
                default:
                    return new DateTime(0);
            }
        }

        private DateTime nextWeekly(DateTime after)
        {
            int weeks = Math.Max(1, RecurWeeks);
            byte days = DaysOfWeek != 0 ? DaysOfWeek : (byte)(1 << (int)Start.DayOfWeek);
            DateTime day = (after > Start ? after : Start).Date;
            for (int i = 0; i <= 7 * weeks + 7; i++, day = day.AddDays(1))
            {
                DateTime run = day + Start.TimeOfDay;
                int week = (int)((day - Start.Date).TotalDays / 7);
                if (run > after && run >= Start && week % weeks == 0 && (days & (1 << (int)day.DayOfWeek)) != 0)
                    return run;
            }
            return new DateTime(0);
        }

        private static DateTime toUtc(DateTime local, TimeSpan utcOffset)
        {
            return local.Ticks == 0 ? local : DateTime.SpecifyKind(local - utcOffset, DateTimeKind.Utc);
        }
    }
}
