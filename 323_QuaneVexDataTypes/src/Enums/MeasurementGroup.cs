namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// Members run from no grouping up to a year; zero means no grouping.
    /// </summary>
    public enum MeasurementGroup{
            NO_GROUPING = 0,
            FIVE_MINUTES = 1,
            QUARTER_HOUR = 2,
            HALF_HOUR = 3,
            FULL_HOUR = 4,
            QUARTER_DAY = 5,
            HALF_DAY = 6,
            DAY = 7,
            WEEK = 8,
            MONTH = 9,
            YEAR = 10
    }
}
