using System;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Database
{
    /// <summary>
    /// Group intervals of chart values: calcGroupValue gives the start of the interval of a group
    /// that holds a time, addGroupValue the start of the next one. NO_GROUPING keeps the time
    /// to the minute.
    /// </summary>
    public static class ChartTools
    {
        public static DateTime calcGroupValue(DateTime date, MeasurementGroup group)
        {
            switch (group)
            {
                case MeasurementGroup.WEEK:
                    var day = date.Date;
                    return day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
                case MeasurementGroup.MONTH:
                    return new DateTime(date.Year, date.Month, 1, 0, 0, 0, date.Kind);
                case MeasurementGroup.YEAR:
                    return new DateTime(date.Year, 1, 1, 0, 0, 0, date.Kind);
                default:
                    var size = length(group).Ticks;
                    return new DateTime(date.Ticks - date.Ticks % size, date.Kind);
            }
        }

        public static DateTime addGroupValue(DateTime date, MeasurementGroup group)
        {
            switch (group)
            {
                case MeasurementGroup.WEEK: return date.AddDays(7);
                case MeasurementGroup.MONTH: return date.AddMonths(1);
                case MeasurementGroup.YEAR: return date.AddYears(1);
                default: return date.Add(length(group));
            }
        }

        private static TimeSpan length(MeasurementGroup group)
        {
            switch (group)
            {
                case MeasurementGroup.FIVE_MINUTES: return TimeSpan.FromMinutes(5);
                case MeasurementGroup.QUARTER_HOUR: return TimeSpan.FromMinutes(15);
                case MeasurementGroup.HALF_HOUR: return TimeSpan.FromMinutes(30);
                case MeasurementGroup.FULL_HOUR: return TimeSpan.FromHours(1);
                case MeasurementGroup.QUARTER_DAY: return TimeSpan.FromHours(6);
                case MeasurementGroup.HALF_DAY: return TimeSpan.FromHours(12);
                case MeasurementGroup.DAY: return TimeSpan.FromDays(1);
                default: return TimeSpan.FromMinutes(1);
            }
        }
    }
}
