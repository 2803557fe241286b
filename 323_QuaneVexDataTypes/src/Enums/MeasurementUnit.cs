namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// Numeric values are explicit, so members must not be renumbered once values are stored or
    /// sent. STRING is zero and is the default.
    /// </summary>
    public enum MeasurementUnit{
            STRING = 0,
            INTEGER = 1,
            FLOAT = 2,
            GIGABYTE = 3,
            MEGABYTE = 4,
            KILOBYTE = 5,
            BYTE = 6,
            PERCENT = 7,
            TEMPERATURE = 8,
            ONOFF = 9,
            TIMES = 10,
            DAYS = 11,
            HOURS = 12,
            MINUTES = 13,
            SECONDS = 14,
            MILLISECONDS = 15,
            WEEKS = 16,
            MONTHS = 17,
            YEARS = 18
    }
}
