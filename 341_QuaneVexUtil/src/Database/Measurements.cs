// The QuaneVex.DataTypes.Measurements and QuaneVex.DataTypes.Enums types that 341 imports, with the
// members MeasurementDB.cs and MeasurementTimings.cs use. Their MeasurementGroup (Seconds to Yearly,
// one table each) is not 323's.
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.DataTypes.Enums
{
    /// <summary>Values 0 to 5 follow the parts order second..year (MeasurementTimings.getRoundedDateTime).</summary>
    public enum TimeUnits
    {
        Second = 0,
        Minute = 1,
        Hour = 2,
        Day = 3,
        Month = 4,
        Year = 5
    }
}

namespace QuaneVex.DataTypes.Measurements
{
    /// <summary>
    /// Finest to coarsest; MeasurementDB groups rows of one level by the next level (group + 1),
    /// and keeps one table per member.
    /// </summary>
    public enum MeasurementGroup
    {
        Seconds = 0,
        Minute = 1,
        MinutePer5 = 2,
        MinutePer15 = 3,
        MinutePer30 = 4,
        Hourly = 5,
        HourlyPer6 = 6,
        HourlyPer12 = 7,
        Daily = 8,
        Weekly = 9,
        Monthly = 10,
        Yearly = 11
    }

    /// <summary>Stored as int in the unit column; same numbering as 323's MeasurementUnit.</summary>
    public enum MeasurementUnit
    {
        STRING = 0, INTEGER = 1, FLOAT = 2, GIGABYTE = 3, MEGABYTE = 4, KILOBYTE = 5, BYTE = 6,
        PERCENT = 7, TEMPERATURE = 8, ONOFF = 9, TIMES = 10, DAYS = 11, HOURS = 12, MINUTES = 13,
        SECONDS = 14, MILLISECONDS = 15, WEEKS = 16, MONTHS = 17, YEARS = 18
    }

    public class MeasurementParameter
    {
        public MeasurementParameter(double value, double errorValue)
        {
            Value = value;
            ErrorValue = errorValue;
        }

        public double Value { get; set; }
        public double ErrorValue { get; set; }
    }

    public class MeasurementValues
    {
        public MeasurementValues(MeasurementUnit unit, double maxPossibleValue = 0)
        {
            Unit = unit;
            MaxPossibleValue = maxPossibleValue;
        }

        public Dictionary<string, MeasurementParameter> Values { get; } = new();
        public MeasurementUnit Unit { get; set; }
        public double MaxPossibleValue { get; set; }

        public void setValue(string key, double value, double errorValue = 0)
        {
            Values[key] = new MeasurementParameter(value, errorValue);
        }
    }

    /// <summary>One row of a measurement table (column order of MeasurementDB.save).</summary>
    public class Measurement
    {
        public Measurement(MeasurementUnit unit, bool grouped, string measurementName, double measurementValue,
            DateTime measurementDate, int errors, double errorValue, double maxPossibleValue, DateTime groupValue,
            MeasurementGroup groupedBy, string agentId, double minMeasurementValue, double maxMeasurementValue)
        {
            Unit = unit;
            Grouped = grouped;
            MeasurementName = measurementName;
            MeasurementValue = measurementValue;
            MeasurementDate = measurementDate;
            Errors = errors;
            ErrorValue = errorValue;
            MaxPossibleValue = maxPossibleValue;
            GroupValue = groupValue;
            GroupedBy = groupedBy;
            AgentId = agentId;
            MinMeasurementValue = minMeasurementValue;
            MaxMeasurementValue = maxMeasurementValue;
        }

        public long Id { get; set; } = -1;
        public MeasurementUnit Unit { get; set; }
        public bool Grouped { get; set; }
        public string MeasurementName { get; set; }
        public double MeasurementValue { get; set; }
        public DateTime MeasurementDate { get; set; }
        public int Errors { get; set; }
        public double ErrorValue { get; set; }
        public double MaxPossibleValue { get; set; }
        public DateTime GroupValue { get; set; }
        public MeasurementGroup GroupedBy { get; set; }
        public string AgentId { get; set; }
        public double MinMeasurementValue { get; set; }
        public double MaxMeasurementValue { get; set; }
        public bool Sent { get; set; }
    }

    /// <summary>Earliest and latest measurement date of one agent (findDatesByGrouping).</summary>
    public class MeasurementMinMax
    {
        public MeasurementMinMax(DateTime min, DateTime max, string agentId)
        {
            Min = min;
            Max = max;
            AgentId = agentId;
        }

        public DateTime Min { get; set; }
        public DateTime Max { get; set; }
        public string AgentId { get; set; }
    }
}
