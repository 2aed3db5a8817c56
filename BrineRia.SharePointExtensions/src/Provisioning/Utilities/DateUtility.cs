using System;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
    internal static class DateUtility
    {
        /// <summary>
        /// Most basic human form of a timespan: years ago, for spans longer than a year.
        /// </summary>
        /// <param name="timespan">The time difference</param>
        /// <returns>A string such as "2 years ago", or <c>null</c> for spans of a year or less.</returns>
        internal static string Format(TimeSpan timespan)
        {
            string stamp = null;

            // Days is the truncated whole-day part, and Abs treats future spans like past ones.
            int days = Math.Abs(timespan.Days);

            if (days > 365)
            {
                // Integer division truncates, so 729 days gives 1 and 730 gives 2.
                var years = days / 365;
                stamp = string.Format("{0} years ago", years);
            }

            return stamp;
        }


        /// <summary>
        /// Convert the difference of the given times to a meaningful string representation. Example "5 days ago"
        /// </summary>
        /// <param name="dtEarlierTime">When did the event occur?</param>
        /// <param name="dtLaterTime">The reference time, such as Now</param>
        /// <returns>A string such as "3 days ago"</returns>
        public static string TimeDeltaAsString(DateTime dtEarlierTime, DateTime dtLaterTime)
        {
            // Swapping the arguments gives a negative span, reported as NoDate.
            return TimeDeltaAsString(dtLaterTime - dtEarlierTime);
        }

        /// <summary>
        /// Convert the timespan to a meaningful string representation. Example "5 days ago"
        /// </summary>
        /// <param name="timespan">The time difference</param>
        /// <returns>A string such as "3 days ago"</returns>
        public static string TimeDeltaAsString(TimeSpan timespan)
        {
            // Math.Round rounds halves to even, so 2.5 minutes gives 2. Convert.ToInt32 throws
            // OverflowException for spans beyond int minutes, about 4,000 years.
            int minutes = Convert.ToInt32(Math.Round(timespan.TotalMinutes));
            string difference;


            // A negative span reports NoDate, but a future span under half a minute rounds to 0
            // and counts as past.
            if (minutes >= 0) // Time is NOT in the future
            {
                if (minutes < 90)
                {   // < 1.5 hour
                    if (minutes > 1)
                        difference = GetResourceString("MinutesAgo", Convert.ToString(minutes));
                    else
                    {
                        difference = GetResourceString("MinuteAgo");
                    }
                }
                else if (minutes < 2160)
                {   // < 36 hours
                    difference = GetResourceString("HoursAgo", Convert.ToString(Convert.ToInt32(Math.Round(((double)minutes / 60)))));
                }
                else if (minutes < 15840)
                {   // < 11 days
                    difference = GetResourceString("DaysAgo", Convert.ToString(Convert.ToInt32(Math.Round(((double)minutes / 1440)))));
                }
                else if (minutes < 70560)
                {   // < ~7 weeks
                    difference = GetResourceString("WeeksAgo", Convert.ToString(Convert.ToInt32(Math.Round(((double)minutes / 10080)))));
                }
                else if (minutes < 788940)
                {   // < 1.5 year
                    // A month here is 30 days, so 70560 minutes gives 1.63, shown as 2.
                    difference = GetResourceString("MonthsAgo", Convert.ToString(Convert.ToInt32(Math.Round(((double)minutes / 43200)))));
                }
                else
                {
                    // A year here is 365.25 days, so the 788940 boundary is exactly 1.5 years and
                    // shows as 2.
                    difference = GetResourceString("YearsAgo", Convert.ToString(Convert.ToInt32(Math.Round(((double)minutes / 525960)))));
                }
            }
            else
            {
                difference = GetResourceString("NoDate");
            }
            return difference;
        }

        /// <summary>
        /// Get the text for a resource name. The name itself is returned.
        /// </summary>
        /// <param name="resourceName">The name of the string to retrieve</param>
        /// <returns>The text for the resource name</returns>
        private static string GetResourceString(string resourceName)
        {
            return resourceName;
        }

        private static string GetResourceString(string format, string value)
        {
            // The value appears only if the resource text holds a {0} placeholder.
            return string.Format(GetResourceString(format), value);
        }

    }
}
