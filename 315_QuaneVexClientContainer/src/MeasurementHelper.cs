/*
 * Prunes and rolls up measurement rows in MeasurementDB, the shared database instance captured
 * when the single MeasurementHelper is created. deleteOldValues and deleteSentValues apply a fixed
 * retention cutoff per MeasurementGroup, measured back from the current UTC time. groupValues
 * copies rows of one grouping into another and then updates the source rows in the database.
 */
using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.Database;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container
{
    public class MeasurementHelper
    {
        public static MeasurementHelper Instance = new MeasurementHelper();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(MeasurementHelper));

        private MeasurementDB db = MeasurementDB.Instance;

        private MeasurementHelper()
        {
        }

        public void deleteOldValues()
        {
            // All cutoffs come from one UTC instant. At 12:00 UTC, COLLECT rows before 11:00 go,
            // FIVE_MINUTELY rows before 00:00 the same day, HOURLY rows before 12:00 the previous
            // day, and DAILY rows before 12:00 ten days back. MINUTELY, MINUTELY_LOCAL and
            // QUARTER_HOURLY use the current instant itself as their cutoff.
            DateTime now = DateTime.UtcNow;
            this.db.deleteGroupedBeforeDate(MeasurementGroup.COLLECT, now.AddHours(-1));
            this.db.deleteGroupedBeforeDate(MeasurementGroup.COLLECT_VERY_LOCAL, now.AddHours(-1));
            this.db.deleteGroupedBeforeDate(MeasurementGroup.MINUTELY, now);
            this.db.deleteGroupedBeforeDate(MeasurementGroup.MINUTELY_LOCAL, now);
            this.db.deleteGroupedBeforeDate(MeasurementGroup.FIVE_MINUTELY, now.AddHours(-12));
            this.db.deleteGroupedBeforeDate(MeasurementGroup.QUARTER_HOURLY, now);
            this.db.deleteGroupedBeforeDate(MeasurementGroup.HOURLY, now.AddDays(-1));
            this.db.deleteGroupedBeforeDate(MeasurementGroup.DAILY, now.AddDays(-10));
            // These three groups are removed whole, with no date check.
            this.db.deleteByGroup(MeasurementGroup.CLEARED_FROM_REMOTE);
            this.db.deleteByGroup(MeasurementGroup.BULKVALUE);
            this.db.deleteByGroup(MeasurementGroup.NOTIFICATION);
        }

        public void deleteSentValues()
        {
            DateTime now = DateTime.UtcNow;

            // Iterates every member of MeasurementGroup, so a member added to the enum is covered
            // here without further change.
            foreach (MeasurementGroup group in Enum.GetValues(typeof(MeasurementGroup)))
            {
                this.db.deleteGroupedAndSent(group);
            }
            this.db.deleteSentBeforeDate(MeasurementGroup.COLLECT, now.AddHours(-3));
            this.db.deleteSentBeforeDate(MeasurementGroup.COLLECT_VERY_LOCAL, now.AddHours(-3));
            this.db.deleteSentBeforeDate(MeasurementGroup.FIVE_MINUTELY, now.AddDays(-1));
            this.db.deleteSentBeforeDate(MeasurementGroup.HOURLY, now.AddDays(-2));
            this.db.deleteSentBeforeDate(MeasurementGroup.DAILY, now.AddDays(-14));
            // For these three groups deleteBeforeDate is called instead of the sent-only variant
            // used above.
            this.db.deleteBeforeDate(MeasurementGroup.MINUTELY, now.AddHours(-2));
            this.db.deleteBeforeDate(MeasurementGroup.MINUTELY_LOCAL, now.AddHours(-3));
            this.db.deleteBeforeDate(MeasurementGroup.QUARTER_HOURLY, now.AddDays(-2));
            this.db.deleteSent(MeasurementGroup.DAILY);
        }

        public void groupValues(MeasurementGroup thisGrouping, MeasurementGroup targetGrouping, MeasurementGroup calcToGroup)
        {
            Dictionary<String, MeasurementMinMax> lastDates = new Dictionary<string, MeasurementMinMax>();

            // Dates always come from the COLLECT grouping, whatever thisGrouping is.
            // Dictionary.Add throws if the result holds two entries for one AgentId.
            foreach (MeasurementMinMax dates in this.db.findDatesByGrouping(MeasurementGroup.COLLECT, false))
            {
                lastDates.Add(dates.AgentId, dates);
            }

            foreach(Measurement m in this.db.findGroupedByGrouping(thisGrouping, false))
            {
                if (m == null)
                {
                    continue;
                }

                // groupValue is used only for the cutoff test and the updateGrouped call. The new
                // row's own group value is computed from the measurement date with calcToGroup.
                DateTime groupValue = ChartTools.addGroupValue(m.GroupValue, targetGrouping);   
                Measurement newGrouped = new Measurement(m.Unit, false, m.MeasurementName,
                m.MeasurementValue, m.MeasurementDate, m.Errors, m.ErrorValue, m.MaxPossibleValue, ChartTools.calcGroupValue(m.MeasurementDate, calcToGroup), targetGrouping, m.AgentId, m.MinMeasurementValue, m.MaxMeasurementValue);

                if (lastDates.ContainsKey(newGrouped.AgentId))
                {
                    MeasurementMinMax dates = lastDates[newGrouped.AgentId];

                    // A row is copied only when its agent has COLLECT dates and groupValue lies
                    // strictly before that agent's Max date. Agents without COLLECT data are
                    // skipped entirely, and source rows are updated only after the copy is saved.
                    if (groupValue.CompareTo(dates.Max) < 0)
                    {
                        if (this.db.saveMeasurement(newGrouped))
                        {
                            this.db.updateGrouped(newGrouped.AgentId, thisGrouping, newGrouped.MeasurementDate, groupValue);
                        }
                    }
                }
            }
        }        
    }
}
