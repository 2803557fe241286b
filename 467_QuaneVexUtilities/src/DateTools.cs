/*
 * Converts between DateTime values, yyyy-MM-dd HH:mm:ss text, the machine's current UTC offset,
 * and Unix epoch counts in seconds or milliseconds. The offset helpers all build on a single
 * time-zone lookup. The epoch helpers choose UTC or local handling from DateTimeKind or from an
 * explicit flag.
 */
using System;

namespace QuaneVex.Utilities
{
    public static class DateTools
    {
        public static string getAsString(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static System.TimeSpan getUtcOffset(DateTime dt)
        {
            TimeSpan utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(dt);
            return utcOffset;
        }

        public static long getUtcOffsetMs(DateTime dt)
        {
            return (long)getUtcOffset(dt).TotalMilliseconds;
        }

        public static String getUtcOffsetString(DateTime dt)
        {
            String result = getUtcOffset(dt).ToString();
            // TimeSpan text has the form [-]hh:mm:ss, so cutting at the last colon keeps hours and
            // minutes: 05:30:00 becomes 05:30 and then +05:30, while -03:00:00 becomes -03:00.
            result = result.Substring(0, result.LastIndexOf(":"));

            if (!result.StartsWith("-"))
            {
                result = "+" + result;
            }

            return result;
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC of a local time (DateTime.Now, as 329's WelratoJob passes).
        /// </summary>
        public static long getMilliseconds(DateTime TheDate)
        {
            // Only a Utc kind skips conversion, so Local and Unspecified values are both treated
            // as local time.
            return getMilliseconds(TheDate, TheDate.Kind == DateTimeKind.Utc);
        }

        public static long getMilliseconds(DateTime TheDate, bool isUtc)
        {
            DateTime d1 = new DateTime(1970, 1, 1);
            DateTime d2 = isUtc ? TheDate : TheDate.ToUniversalTime();
            TimeSpan ts = new TimeSpan(d2.Ticks - d1.Ticks);
            // Convert.ToInt64 rounds any fractional milliseconds to the nearest whole value rather
            // than truncating them.
            return Convert.ToInt64(ts.TotalMilliseconds);
        }

        public static DateTime UnixTimeStampToDateTime(long unixTimeStamp)
        {
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            // Add the number of seconds in UNIX timestamp to be converted.
            dateTime = dateTime.AddSeconds(unixTimeStamp).ToLocalTime();

            return dateTime;
        }

        /*
         * Converts the timestamp in Javascript format (ms)
         */
        public static DateTime JsTimeStampToDateTime(long jsTimeStamp)
        {
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            dateTime = dateTime.AddMilliseconds(jsTimeStamp).ToLocalTime();
            return dateTime;
        }

        public static double DateTimeToUnixTimestamp(DateTime dateTime)
        {
            if (dateTime.Kind == DateTimeKind.Utc)
            {
                return (dateTime - new DateTime(1970, 1, 1)).TotalSeconds;
            }

            // The epoch is shifted to local time so that both operands of the subtraction are in
            // local time.
            TimeSpan timeDifferenceResult = dateTime - new DateTime(1970, 1, 1).ToLocalTime();

            double unixTime = timeDifferenceResult.TotalSeconds;

            if (dateTime.IsDaylightSavingTime())
            {
                unixTime = unixTime - 3600.0;
            }

            return unixTime;
        }
    }
}
