/*
 * Turns relative date keywords, single days and weekday names into concrete DateTime values. The
 * string overload maps a recognized relative date to a local start and end, then converts both to
 * UTC. The day-based overloads do the same from midnight of a given date, and the single-day form
 * delegates to the multi-day one. GetDayOfWeek finds a weekday's date within the current
 * Sunday-to-Saturday week.
 */
using System;
using Connect;

namespace Connect.Client.QueryParser
{
    public static class DateTimeUtil
    {
        /// <summary>
        /// Gets the date time UTC range, returns false if not a relative date
        /// </summary>
        /// <param name="relativeDate"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public static bool GetDateTimeRange(string relativeDate, out DateTime startDate, out DateTime endDate)
        {
            // Both outputs are assigned first because out parameters must be set before any of the
            // early false returns.
            startDate = DateTime.MinValue;
            endDate = DateTime.MinValue;
            // If ToRelativeDate returns null or empty, the text is treated as not a relative date
            // and the method returns false.
            relativeDate = RelativeDate.ToRelativeDate(relativeDate);
            if (string.IsNullOrEmpty(relativeDate))
                return false;
            
            switch (relativeDate)
            {
                case RelativeDate.Past24Hours:
                    // The hour-based ranges count back an exact number of hours from now, not from
                    // midnight.
                    endDate = DateTime.Now;
                    startDate = endDate.Subtract(TimeSpan.FromHours(24));
                    break;
                case RelativeDate.Past48Hours:
                    endDate = DateTime.Now;
                    startDate = endDate.Subtract(TimeSpan.FromHours(48));

                    break;
                case RelativeDate.Past7Days:
                    // Day-based ranges cover whole days. If today is day 10, start is day 3 at
                    // midnight, and end becomes day 10 at 23:59:59 after the three additions
                    // below.
                    endDate = DateTime.Today.Date;
                    startDate = endDate.Subtract(TimeSpan.FromDays(7)).Date;

                    endDate = endDate.AddHours(23);
                    endDate = endDate.AddMinutes(59);
                    endDate = endDate.AddSeconds(59);
                    break;
                case RelativeDate.Past30Days:
                    endDate = DateTime.Today.Date;
                    startDate = endDate.Subtract(TimeSpan.FromDays(30)).Date;

                    endDate = endDate.AddHours(23);
                    endDate = endDate.AddMinutes(59);
                    endDate = endDate.AddSeconds(59);
                    break;
                default:
                    return false;
            }

            // Both bounds are computed in local time and converted to UTC only here, so day
            // boundaries follow the local calendar.
            startDate = startDate.ToUniversalTime();
            endDate = endDate.ToUniversalTime();
            return true;
        }

        /// <summary>
        /// Gets the date time UTC range by a single day
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        public static void GetDateTimeRange(DateTime dateTime, out DateTime startDate, out DateTime endDate)
        {
            GetDateTimeRange(dateTime, 1, out startDate, out endDate);
        }

        /// <summary>
        /// Gets the date time UTC range
        /// </summary>
        /// <param name="dateTime"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        public static void GetDateTimeRange(DateTime dateTime, int days, out DateTime startDate, out DateTime endDate)
        {
            startDate = dateTime.Date.ToUniversalTime();
            // End is midnight after the last day, so with days 1 the range runs from midnight to
            // the next midnight, expressed in UTC.
            endDate = dateTime.Date.AddDays(days).ToUniversalTime();

        }

        internal static DateTime GetDayOfWeek(DayOfWeek dayofweek)
        {
            // Sunday is 0 and Saturday is 6, so target minus today gives the offset within the
            // current week. On a Wednesday (3), Monday yields AddDays(-2) and Saturday yields
            // AddDays(3).
            int diffDay = (int)DateTime.Today.DayOfWeek;

            switch(dayofweek)
            {
                case DayOfWeek.Sunday:
                    return DateTime.Today.AddDays(0 - diffDay);
                case DayOfWeek.Monday:
                    return DateTime.Today.AddDays(1 - diffDay);
                case DayOfWeek.Tuesday:
                    return DateTime.Today.AddDays(2 - diffDay);
                case DayOfWeek.Wednesday:
                    return DateTime.Today.AddDays(3 - diffDay);
                case DayOfWeek.Thursday:
                    return DateTime.Today.AddDays(4 - diffDay);
                case DayOfWeek.Friday:
                    return DateTime.Today.AddDays(5 - diffDay);
                case DayOfWeek.Saturday:
                    return DateTime.Today.AddDays(6 - diffDay);
            }

            // Reached only for values outside the seven named days.
            return DateTime.Today;
        }
    }
}
