using System;

namespace MeltaLio.Common.Functions
{
    /// <summary>
    /// Class used to track and determine archive time.
    /// </summary>
    public class ArchivePeriod : IComparable
    {
        /// <summary>
        /// Days is the stored value. Unit and value are derived from it for display: below zero
        /// means infinite and zero means no archive.
        /// </summary>
        private int gDays;
        private EnumPeriodUnit gPeriodUnit;
        private int gPeriodValue;

        /// <summary>
        /// Enums unit used to display the value
        /// </summary>
        public enum EnumPeriodUnit { None, Days, Weeks, Months, Years, Infinte }

        /// <summary>
        /// Defaults to archive 1 day.
        /// </summary>
        public ArchivePeriod()
        {
            Days = 1;
        }

        /// <summary>
        /// Set the archive time in days.  If days are => 0 archive is not until date.
        /// </summary>
        /// <param name="days"></param>
        public ArchivePeriod(int days)
        {
            Days = days;
        }

        /// <summary>
        /// Sets the archive time <param name="period"></param> with unit name <param name="unit"></param>.  Unit MUST be one of <see cref="EnumPeriodUnit" /> if
        /// an improper unit is provided, this class will throw an exception.
        /// </summary>
        /// <param name="period"></param>
        /// <param name="unit"></param>
        public ArchivePeriod(int period, string unit)
        {
            gPeriodValue = period;
            // Enum.Parse ignores case here but throws on an unknown name. Numeric strings also
            // parse and can yield values outside the enum.
            gPeriodUnit = unitFromStr(unit);
            // Converting back is lossy for some values. For example 2 Months gives 62 days, which
            // reads back as 2 Months, but 45 days reads back as 1 Months.
            periodToDays();
        }

        private EnumPeriodUnit unitFromStr(string unit)
        {
            return (EnumPeriodUnit)Enum.Parse(typeof(EnumPeriodUnit), unit, true);
        }

        /// <summary>
        /// Set time in days.  If days are => 0 archive is not until date.
        /// </summary>
        public int Days
        {
            get { return gDays; }
            set
            {
                gDays = value;
                daysToPeriod();
            }
        }

        public EnumPeriodUnit PeriodUnit
        {
            get { return gPeriodUnit; }
        }

        public int PeriodValue
        {
            get { return gPeriodValue; }
        }

        /// <summary>
        /// Sets or Returns is this Infinite time archive.
        /// </summary>
        public bool IsInifinte 
        { 
            get { return gDays < 0; }
            set
            {
                // Setting false does nothing; the only way to clear infinite is to assign Days.
                if (value)
                {
                    gDays = -1;
                    daysToPeriod();
                }
            }
        }

        /// <summary>
        /// Determines if this needs to be archived
        /// </summary>
        public bool DoArchive
        {
            get { return gDays != 0; }
            set
            {
                // Setting true does nothing because there is no day count to restore. Assign Days
                // instead.
                if (!value)
                {
                    gDays = 0;
                    daysToPeriod();
                }
            }
        }

        /// <summary>
        /// Outputs a readable value for the archive period, "Infinite", "None" or "n Unit(n) Unit(s)".
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            if (!DoArchive)
            {
                return "None";
            }
            if (IsInifinte)
            {
                return "Infinite";
            }

            return string.Format("{0} {1}", gPeriodValue, gPeriodUnit);
        }

        /// <summary>
        /// Compares the object to an ArchivePeriod.  If the class is not ArchivePeriod, an exception is thrown.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            if (obj is ArchivePeriod)
            {
                var period = (ArchivePeriod)obj;
                var dayA = gDays;
                var dayB = period.gDays;
                // Infinite is mapped to the maximum so it sorts after every finite period. Two
                // infinite periods compare equal.
                if (dayA < 0) { dayA = int.MaxValue; }
                if (dayB < 0) { dayB = int.MaxValue; }
                return dayA.CompareTo(dayB);
            }
            throw new ArgumentException("Object is not an ArchivePeriod");
        }

        /// <summary>
        /// Figure out what the user wants to see based on the value we calculated.
        /// </summary>
        private void daysToPeriod()
        {
            // Months count as 31 days and years as 365, with integer division. For example 30 days
            // gives 4 Weeks and 400 days gives 1 Years.
            gPeriodValue = gDays;
            if(gDays < 0)
            {
                gPeriodUnit = EnumPeriodUnit.Infinte;
            }
            else if (gDays < 1)
            {
                gPeriodUnit = EnumPeriodUnit.None;
            }
            else if (gDays < 7)
            {
                gPeriodUnit = EnumPeriodUnit.Days;
            }
            else if (gDays < 31)
            {
                gPeriodUnit = EnumPeriodUnit.Weeks;
                gPeriodValue = gDays / 7;
            }
            else if (gDays < 365)
            {
                gPeriodUnit = EnumPeriodUnit.Months;
                gPeriodValue = gDays / 31;
            }
            else
            {
                gPeriodUnit = EnumPeriodUnit.Years;
                gPeriodValue = gDays / 365;
            }
        }

        /// <summary>
        /// Figure out how many days the user has set, this confirms the unit is a valid unit.
        /// </summary>
        private void periodToDays()
        {
            // An undefined unit from Enum.Parse falls through and leaves gDays at 0.
            switch (gPeriodUnit)
            {
                case EnumPeriodUnit.None:
                    gDays = 0;
                    break;
                case EnumPeriodUnit.Days:
                    gDays = gPeriodValue;
                    break;
                case EnumPeriodUnit.Weeks:
                    gDays = gPeriodValue * 7;
                    break;
                case EnumPeriodUnit.Months:
                    gDays = gPeriodValue * 31;
                    break;
                case EnumPeriodUnit.Years:
                    gDays = gPeriodValue * 365;
                    break;
                case EnumPeriodUnit.Infinte:
                    gDays = -1;
                    break;
            }
        }
    }
}
