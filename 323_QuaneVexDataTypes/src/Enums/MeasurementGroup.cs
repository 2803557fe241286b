namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// Members run from no grouping up to a year; zero means no grouping.
    /// </summary>
    public enum MeasurementGroup{
            // The other names callers use are aliases of the value they mean. Within each value the
            // canonical name sits where Enum.ToString()'s binary search lands, so ToString() gives it.
            // The last three are markers, not time groupings: deleteByGroup on them must not touch
            // measured rows, so they have values of their own.
            COLLECT = NO_GROUPING, COLLECT_VERY_LOCAL = NO_GROUPING, Live = NO_GROUPING,
            minute = NO_GROUPING,
            NO_GROUPING = 0,
            Seconds = NO_GROUPING, MINUTELY = NO_GROUPING,
            MINUTELY_LOCAL = NO_GROUPING, Minutely = NO_GROUPING,
            FIVE_MINUTES = 1,
            FIVE_MINUTELY = FIVE_MINUTES, FiveMinutely = FIVE_MINUTES,
            MinutePer5 = FIVE_MINUTES, Fast = FIVE_MINUTES,
            QUARTER_HOUR = 2,
            QUARTER_HOURLY = QUARTER_HOUR, MinutePer15 = QUARTER_HOUR,
            MinutePer30 = HALF_HOUR, Twointervall = HALF_HOUR,
            HALF_HOUR = 3,
            HOURLY = FULL_HOUR,
            FULL_HOUR = 4,
            Hourly = FULL_HOUR,
            HourlyPer6 = QUARTER_DAY,
            QUARTER_DAY = 5,
            HourlyPer12 = HALF_DAY,
            HALF_DAY = 6,
            DAILY = DAY, Daily = DAY,
            DAY = 7,
            Weekly = WEEK,
            WEEK = 8,
            MONTH = 9,
            Monthly = MONTH,
            YEAR = 10,
            Yearly = YEAR,
            CLEARED_FROM_REMOTE = 11,
            BULKVALUE = 12,
            NOTIFICATION = 13
    }
}
