namespace QuaneVex.DataTypes.Enums{
    /// <summary>
    /// Numeric values are explicit, so members must not be renumbered once values are stored or
    /// sent. STRING is zero and is the default.
    /// </summary>
    public enum MeasurementUnit{
        // Numbers unchanged; the other names callers use are aliases of the value they mean. Within each
        // value the canonical name sits where Enum.ToString()'s binary search lands, so ToString() gives it.
        None = STRING, none = STRING, NONE = STRING, Undefined = STRING, UNDEFINED = STRING,
        undefined = STRING, null_Type = STRING, NoUnit = STRING, Nounit = STRING,
        NO_MEASUREUNIT = STRING, NotDefined = STRING, Nothing = STRING, Unknown = STRING,
        CUSTOM_STRING = STRING, ehInformation = STRING, INFO = STRING, Path = STRING,
        State = STRING, STRING = 0, STATE = STRING, Status = STRING, STATUS = STRING,
        Count = INTEGER, Number = INTEGER, count = INTEGER, COUNT = INTEGER, number = INTEGER,
        Integer = INTEGER, Items = INTEGER, NUMBER = INTEGER, pieces = INTEGER, Num = INTEGER,
        QUANTITY = INTEGER, cnt = INTEGER, Amount = INTEGER, Counted = INTEGER, Numeral = INTEGER,
        NumericalValue = INTEGER, INTEGER = 1, NumberU_Absolute = INTEGER, Absolut = INTEGER,
        Impulses = INTEGER, RPM = INTEGER, RotationalVelocity = INTEGER, Lines6 = INTEGER,
        ONE = INTEGER, SINGLE = INTEGER, Single = INTEGER, single = INTEGER, POINT = INTEGER,
        IDENTOR = INTEGER, TimeOrder = INTEGER,
        Value = FLOAT, Volt = FLOAT, Custom = FLOAT, CUSTOM = FLOAT, CustomDigits = FLOAT,
        Raw = FLOAT, RAW = FLOAT, Unit = FLOAT, X_General = FLOAT, Wert = FLOAT, Default = FLOAT,
        AUTO = FLOAT, OTHER = FLOAT, Other = FLOAT, Complex = FLOAT, Multiple = FLOAT,
        Both = FLOAT, type = FLOAT, Percentile = FLOAT, PERMILLE = FLOAT, BitPerSecond = FLOAT,
        KiloBitsPerSecond = FLOAT, KbitPerSecond = FLOAT, BITSPERSECOND = FLOAT,
        millibytesPerSekundRed = FLOAT, TeraByte = FLOAT, FLOAT = 2, CONST = FLOAT,
        GB = GIGABYTE, Gigabyte = GIGABYTE, GigaByte = GIGABYTE, GIGABYTE = 3, GByte = GIGABYTE,
        Megabyte = MEGABYTE, MegaByte = MEGABYTE, MBytes = MEGABYTE, MEGABYTE = 4, MB = MEGABYTE,
        MegaBytes = MEGABYTE, MByte = MEGABYTE, Megabytes = MEGABYTE,
        KILOBYTE = 5, Kilobyte = KILOBYTE, KiloByte = KILOBYTE, kB = KILOBYTE,
        Byte = BYTE, BYTE = 6, B = BYTE, Bytes = BYTE, bytes = BYTE, byte_a = BYTE,
        Percent = PERCENT, Percentage = PERCENT, percent = PERCENT, PERCENTAGE = PERCENT,
        Prozent = PERCENT, PERCENT = 7, Percentage_0_100 = PERCENT, Usage = PERCENT,
        CAPACITY_USED = PERCENT,
        Celsius = TEMPERATURE, Temperatur_Grad_Celsius = TEMPERATURE, Degree = TEMPERATURE,
        Temperature = TEMPERATURE, C = TEMPERATURE, Celcius = TEMPERATURE, TEMPERATURE = 8,
        DEGREE = TEMPERATURE, CelsiusDegree = TEMPERATURE, TemperatureCelsius = TEMPERATURE,
        TempC = TEMPERATURE, c = TEMPERATURE,
        Boolean = ONOFF, BOOLEAN = ONOFF, boolean = ONOFF, binary = ONOFF, ONOFF = 9,
        TIMES = 10,
        DAYS = 11, days = DAYS, Days = DAYS,
        HOURS = 12, hours = HOURS, Hours = HOURS,
        Minutes = MINUTES, minutes = MINUTES, MINUTES = 13, min = MINUTES,
        Seconds = SECONDS, s = SECONDS, seconds = SECONDS, SECONDS = 14, SECONDS_US = SECONDS,
        TIME = SECONDS, TimeDelta = SECONDS,
        MilliSeconds = MILLISECONDS, MILLISECONDS = 15, ms = MILLISECONDS,
        Milliseconds = MILLISECONDS, milliseconds = MILLISECONDS, millisecond = MILLISECONDS,
        Milisecond = MILLISECONDS,
        WEEKS = 16,
        MONTHS = 17, Months = MONTHS,
        YEARS = 18,
    }
}
