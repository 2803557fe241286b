using System;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.DataTypes.Domain
{
    /// <summary>
    /// One measured (or rolled-up) chart value as MeasurementDB stores it: the row of table
    /// "measurement" + GroupedBy, with the start of its group interval in GroupValue.
    /// </summary>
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

        /// <summary>Row id; -1 for rows of aggregate queries.</summary>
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
}
