/*
 * Runs periodic measurement housekeeping and upload. It starts 30 seconds after start and repeats
 * on Constants.GetSendMeasurementPeriod. Each pass has MeasurementHelper aggregate each finer
 * MeasurementGroup into coarser ones, delete old and already-sent values, then load unsent values
 * of five groups from MeasurementDB. The pass serializes them to JSON, sends them through the
 * container, and marks them sent in the database only when the send succeeds. An isRunning flag,
 * not declared in this class, keeps passes from overlapping.
 */
using QuaneVex.Client.Container.ContainerNS;
using QuaneVex.Client.Container.RemoteExecution;
using QuaneVex.Database;
using QuaneVex.Interfaces;
using QuaneVex.Interfaces.Task;
using QuaneVex.DataTypes.Domain;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using log4net;
using LitJson;
using System;
using System.Text;
using System.Collections.Generic;

using MDB = QuaneVex.Database.MeasurementDB;

namespace QuaneVex.Client.Container.ContainerNS.Task
{
    public class MeasurementTask : GenericTask
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MeasurementTask));

        private ClientContainer container;
        private MeasurementDB measurementDB = MDB.Instance;
        private MeasurementHelper helper = MeasurementHelper.Instance;

        public MeasurementTask(ClientContainer container)
        {
            this.container = container;
        }

        public override ITask start()
        {
            log.Debug("start measurementTask");
            return doStart(run, null, Constants.GetMsecBySec(30), Constants.GetSendMeasurementPeriod());
        }

        private void run(object state)
        {
            // Skips the tick while a previous pass is still running. The finally block clears the
            // flag on every exit, including the early return when there is nothing to send.
            if(isRunning)
            {
                return;
            }

            isRunning = true;

            try 
            {
                log.Info("run measurement task");

                // Loop over all measurement groups
                foreach (int val in Enum.GetValues(typeof(MeasurementGroup)))
                {
                    try
                    {
                        // Depends on the enum's values being consecutive integers in rollup order:
                        // group is rolled into val + 1, grouped by val + 2. Enumeration stops at
                        // Hourly, so only groups before it are aggregated.
                        MeasurementGroup group = (MeasurementGroup)val;
                        if(group == MeasurementGroup.Hourly)
                        {
                            break;
                        }
                        MeasurementGroup nextGroup = (MeasurementGroup)(val + 1);
                        MeasurementGroup groupByValue = (MeasurementGroup)(val + 2);
                        helper.groupValues(group, nextGroup, groupByValue);

                    }
                    catch (Exception e)
                    {
                        // An error stops aggregation of the remaining groups, but the pass still
                        // goes on to deletion and sending.
                        log.Error(e);
                        break;
                    }
                }

                log.Debug("grouped measurement values");

                helper.deleteOldValues();
                log.Debug("deleted old measurement values");

                helper.deleteSentValues();
                log.Debug("deleted sent measurement values");

                // Only these five groups are uploaded. Unsent values of any other group are not
                // selected here.
                List<MeasurementGroup> groups = new List<MeasurementGroup>();

                groups.Add(MeasurementGroup.Live);
                groups.Add(MeasurementGroup.Fast);
                groups.Add(MeasurementGroup.Minutely);
                groups.Add(MeasurementGroup.FiveMinutely);
                groups.Add(MeasurementGroup.Twointervall);

                log.Debug("try to send measurement values");

                List<Measurement> measurements = measurementDB.findUnsent(groups);

                foreach (Measurement measurement in measurements)
                {
                    // Sent is set only on the in-memory objects here. updateSent writes it to the
                    // database only after a successful send, so a failed send leaves the rows
                    // unsent for the next pass.
                    measurement.Sent = true;
                }

                if (measurements.Count < 1)
                {
                    log.Info("no new measurements values");
                    return;
                }
                if (container.sendMeasurements(getMeasurementsAsJson(measurements)))
                {
                    log.Info("measurement values reached occ");
                    measurementDB.updateSent(measurements);
                }
                else
                {
                    log.Error("havent been able to send measurement values");
                }
            }
            finally 
            {
                isRunning = false;
            }
        }

        private string getMeasurementsAsJson(List<Measurement> measurements)
        {
            // Produces {"measurements":[{...}, ...]} with short property names such as msDate, gBy
            // and maxPValue. Enums are written as integers, and both dates are converted with
            // DateTools.getMilliseconds(date, true). The property names are what the receiver
            // reads, so renaming them changes the payload.
            StringBuilder stringBuilder = new StringBuilder();

            JsonWriter jsonWriter = new JsonWriter(stringBuilder);
            jsonWriter.WriteObjectStart();
            jsonWriter.WritePropertyName("measurements");
            jsonWriter.WriteArrayStart();

            foreach (Measurement m in measurements)
            {
                jsonWriter.WriteObjectStart();

                jsonWriter.WritePropertyName("unit");
                jsonWriter.Write((int)m.Unit);

                jsonWriter.WritePropertyName("name");
                jsonWriter.Write(m.MeasurementName);

                jsonWriter.WritePropertyName("value");
                jsonWriter.Write(m.MeasurementValue);

                jsonWriter.WritePropertyName("msDate");
                jsonWriter.Write(DateTools.getMilliseconds(m.MeasurementDate, true));

                jsonWriter.WritePropertyName("errors");
                jsonWriter.Write(m.Errors);

                jsonWriter.WritePropertyName("errorValue");
                jsonWriter.Write(m.ErrorValue);

                jsonWriter.WritePropertyName("maxPValue");
                jsonWriter.Write(m.MaxPossibleValue);

                jsonWriter.WritePropertyName("msGValue");
                jsonWriter.Write(DateTools.getMilliseconds(m.GroupValue, true));

                jsonWriter.WritePropertyName("gBy");
                jsonWriter.Write((int)m.GroupedBy);

                jsonWriter.WritePropertyName("agentId");
                jsonWriter.Write(m.AgentId);

                jsonWriter.WritePropertyName("maxValue");
                jsonWriter.Write(m.MaxMeasurementValue);

                jsonWriter.WritePropertyName("minValue");
                jsonWriter.Write(m.MinMeasurementValue);

                jsonWriter.WriteObjectEnd();
            }

            jsonWriter.WriteArrayEnd();
            jsonWriter.WriteObjectEnd();

            return stringBuilder.ToString();
        }
    }
}
