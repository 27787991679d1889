using System;

namespace DalviVio.My.Globalization
{
    /// <summary>
    /// A date and time in separate fields. In a time zone's change dates, Day holds the week of
    /// the month (1 to 4, or 5 for the last) and DayOfWeek the day of that week (0 is Sunday).
    /// </summary>
    public struct SystemTime
    {
        public short Year;
        public short Month;
        public short DayOfWeek;
        public short Day;
        public short Hour;
        public short Minute;
        public short Second;
        public short Milliseconds;

        /// <summary>
        /// Copies the date and time fields; DayOfWeek stays 0 (Sunday).
        /// </summary>
        public static SystemTime FromDateTime(DateTime time)
        {
            return new SystemTime
            {
                Year = (short)time.Year,
                Month = (short)time.Month,
                Day = (short)time.Day,
                Hour = (short)time.Hour,
                Minute = (short)time.Minute,
                Second = (short)time.Second,
                Milliseconds = (short)time.Millisecond
            };
        }
    }
}
