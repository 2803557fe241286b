/*
 * Maps a timestamp to the start of its measurement bucket, or to the start of the next bucket, for
 * groupings from one minute up to a year. calcGroupValue and addGroupValue both floor the time
 * with getRoundedDateTime. That method resets every part smaller than the chosen unit and floors
 * the unit itself to a multiple of the step. addGroupValue then adds one bucket length and shifts
 * the result by an hour when it crosses a daylight saving change. Results are rebuilt from their
 * parts, so they carry no milliseconds and an unspecified DateTimeKind.
 */
using QuaneVex.DataTypes.Measurements;
using QuaneVex.DataTypes.Enums;


namespace QuaneVex.Util
{
    public static class MeasurementTimings
    {
        /// <summary>
        /// Returns the floored start of the bucket that holds datetime. For example, MinutePer15
        /// turns 10:37:42 into 10:30:00, HourlyPer6 turns 14:20 into 12:00, and Monthly turns the
        /// 17th at 09:05 into the 1st at midnight. A MeasurementGroup not listed here returns the
        /// input unchanged.
        /// </summary>
        public static DateTime calcGroupValue(DateTime datetime, MeasurementGroup measurementGroup)
        {
            switch (measurementGroup)
            {
                // Seconds is bucketed by whole minutes, the same as a one-minute step.
                case MeasurementGroup.Seconds:
                    datetime = getRoundedDateTime(datetime, 1, TimeUnits.Minute);
                    break;

                case MeasurementGroup.MinutePer5:
                    datetime = getRoundedDateTime(datetime, 5, TimeUnits.Minute);
                    break;

                case MeasurementGroup.MinutePer15:
                    datetime = getRoundedDateTime(datetime, 15, TimeUnits.Minute);
                    break;

                case MeasurementGroup.MinutePer30:
                    datetime = getRoundedDateTime(datetime, 30, TimeUnits.Minute);
                    break;

                case MeasurementGroup.Hourly:
                    datetime = getRoundedDateTime(datetime, 1, TimeUnits.Hour);
                    break;

                case MeasurementGroup.HourlyPer6:
                    datetime = getRoundedDateTime(datetime, 6, TimeUnits.Hour);
                    break;

                case MeasurementGroup.HourlyPer12:
                    datetime = getRoundedDateTime(datetime, 12, TimeUnits.Hour);
                    break;

                case MeasurementGroup.Daily:
                    datetime = getRoundedDateTime(datetime, 1, TimeUnits.Day);
                    break;

                case MeasurementGroup.Weekly:
                    // Steps back (DayOfWeek + 1) % 7 days from midnight. For example, Wednesday (3)
                    // goes back 4 days to Saturday, and a Saturday (6) stays on that day.
                    datetime = getRoundedDateTime(datetime, 1, TimeUnits.Day).AddDays(-(((int)datetime.DayOfWeek + 1) % 7));
                    break;

                case MeasurementGroup.Monthly:
                    datetime = getRoundedDateTime(datetime, 1, TimeUnits.Month);
                    break;

                case MeasurementGroup.Yearly:
                    datetime = getRoundedDateTime(datetime, 1, TimeUnits.Year);
                    break;

            }
            return datetime;
        }

        /// <summary>
        /// Returns the start of the bucket after the one holding datetime. For example, MinutePer15
        /// at 10:37:42 gives 10:45:00, and Yearly in any month gives 1 January of the next year.
        /// Unlisted groups return datetime unchanged.
        /// </summary>
        public static DateTime addGroupValue(DateTime datetime, MeasurementGroup measurementGroup)
        {
            // Daylight saving status is read in the local time zone from the unrounded input and
            // compared below with the result.
            bool isStartDateTimeInDST = datetime.IsDaylightSavingTime();
            bool isEndDateTimeInDST;

            switch (measurementGroup)
            {
                case MeasurementGroup.Seconds:
                    datetime = getRoundedDateTime(datetime, 1, TimeUnits.Minute).AddMinutes(1);
                    break;

                case MeasurementGroup.MinutePer5:
                    datetime = getRoundedDateTime(datetime, 5, TimeUnits.Minute).AddMinutes(5);
                    break;

                case MeasurementGroup.MinutePer15:
                    datetime = getRoundedDateTime(datetime, 15, TimeUnits.Minute).AddMinutes(15);
                    break;

                case MeasurementGroup.MinutePer30:
                    datetime = getRoundedDateTime(datetime, 30, TimeUnits.Minute).AddMinutes(30);
                    break;

                case MeasurementGroup.Hourly:
                    datetime = getRoundedDateTime(datetime, 1, TimeUnits.Hour).AddHours(1);
                    break;

                case MeasurementGroup.HourlyPer6:
                    datetime = getRoundedDateTime(datetime, 6, TimeUnits.Hour).AddHours(6);
                    break;

                case MeasurementGroup.HourlyPer12:
                    datetime = getRoundedDateTime(datetime, 12, TimeUnits.Hour).AddHours(12);
                    break;

                case MeasurementGroup.Daily:
                    datetime = getRoundedDateTime(datetime, 1, TimeUnits.Day).AddDays(1);
                    break;

                case MeasurementGroup.Weekly:
                    // Uses the same Saturday-based week start as calcGroupValue, then moves one
                    // week on.
                    datetime = getRoundedDateTime(datetime, 1, TimeUnits.Day).AddDays(-(((int)datetime.DayOfWeek + 1) % 7)).AddDays(7);
                    break;

                case MeasurementGroup.Monthly:
                    datetime = getRoundedDateTime(datetime, 1, TimeUnits.Month).AddMonths(1);
                    break;

                case MeasurementGroup.Yearly:
                    datetime = getRoundedDateTime(datetime, 1, TimeUnits.Year).AddYears(1);
                    break;
            }

            isEndDateTimeInDST = datetime.IsDaylightSavingTime();

            // If the input is in daylight saving time and the result is not, an hour is added. In
            // the reverse case an hour is subtracted, so the result moves the other way by the
            // clock shift.
            if (isStartDateTimeInDST != false && isEndDateTimeInDST == false)
            {
                datetime = datetime.AddHours(1);
            }
            else if (isStartDateTimeInDST == false & isEndDateTimeInDST != false)
            {
                datetime = datetime.AddHours(-1);
            }

            return datetime;
        }

        /// <summary>
        /// Indexes 0 to 5 of parts hold second, minute, hour, day, month and year, and (int)factor
        /// selects one index, so each TimeUnits value must equal its part's index here. Parts below
        /// that index are reset: second, minute and hour to 0, day and month to 1. The part at the
        /// index is floored to a multiple of rounding, and larger parts are kept.
        /// </summary>
        private static DateTime getRoundedDateTime(DateTime dateTime, int rounding, TimeUnits factor)
        {
            int[] parts = new int[6] { dateTime.Second, dateTime.Minute, dateTime.Hour, dateTime.Day, dateTime.Month, dateTime.Year };
            for (int i = 0; i <= 5; i++)
            {
                if (i < (int)factor && i < 3)
                {
                    parts[i] = 0;
                }
                else if (i < (int)factor)
                {
                    parts[i] = 1;
                }
                else if (i == (int)factor)
                {
                    // Integer division floors the value: minute 37 with rounding 15 gives 37 / 15
                    // * 15 = 30.
                    parts[i] = parts[i] / rounding * rounding;
                }
            }
            // A new DateTime drops milliseconds and sub-second ticks and leaves Kind unspecified.
            return new DateTime(parts[5], parts[4], parts[3], parts[2], parts[1], parts[0]);
        }
    }




}
