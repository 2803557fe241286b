/*
 * Exposes the log analysis as a monitoring agent. action first checks that the four required
 * parameters are present, then builds a backupLog from them. It fires a failed event when any
 * error was collected and a success event otherwise, each carrying the generated status text. Any
 * exception is logged at debug level and reported as a failed event with a fixed text.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Events;

using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent;
using log4net;

namespace QuaneVex.Agents.DriveSnapshotAgent
{
    [global::QuaneVex.DataTypes.Agents.AgentAttribute("DriveSnapshotAgent", "7CA28608-9A69-43b2-9C27-D3F4E80D381F", false, Author = "Alex Example", Version = "1.0", CreateDate = "17.06.2010", Category = "Operating System")]
    public class DriveSnapshotAgent : GenericAgent
    {
        private static readonly ILog log4 =
                LogManager.GetLogger(typeof(DriveSnapshotAgent));

        public DriveSnapshotAgent()
        {
        }

        /// <summary>
        /// Hier wird die Logik des Agent implementiert.
        /// Hier wird das Lesen der Konfiguration, die Ausführung der Überwachung
        /// und den Versand des Events implementiert.
        /// </summary>
        public override void action()
        {
            try
            {
                // When any parameter is empty, no event is fired at all.
                if (noArgs())
                {
                    return;
                }

                // Always passes differential false and an empty hash filename.
                global::DriveSnapshotAgent.backupLog bl = new global::DriveSnapshotAgent.backupLog(base.Parameter["file"],
                    base.Parameter["days"], false, "",
                    base.Parameter["startAt"], base.Parameter["duration"]);

                // Checked before GenerateMessage, because that call removes the headline error
                // from the list.
                if (bl.Errors.Count > 0)
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(1, Guid, bl.GenerateMessage()));
                }
                else
                {
                    FireExecuteSuccessEvent(this, new ExecuteEventArgs(5, Guid, bl.GenerateMessage()));
                }
            }
            catch (Exception e)
            {
                log4.Debug("DriveSnapShot, main error", e);
                // Fallback when construction or message generation throws.
                FireExecuteFailedEvent(this, new ExecuteEventArgs(1, Guid,
                    "Drive Snapshot status not available! Please provide our " +
                    "support team with the given log file and the sensor config, " +
                    "so that we can find out where the problem lies!"));
            }
        }

        /// <summary>
        /// Creates an object with the measurement data.
        /// </summary>
        public MeasurementValues measurment(int value)
        {
            // Wraps the given value under "Backup Size" in bytes; action does not call it.
            MeasurementValues measurementValues = new MeasurementValues(MeasurementUnit.bytes);
            measurementValues.setValue("Backup Size", value); //where value is the size of the backupfile in byte
            return measurementValues;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            // Returns an empty list: the agent offers no configuration entries.
            return new List<AgentConfiguration>();
        }

        /// <summary>
        /// True when any of the four parameters that action passes to backupLog is empty.
        /// </summary>
        private bool noArgs()
        {
            return isParameterEmpty("startAt") || isParameterEmpty("file")
                || isParameterEmpty("days") || isParameterEmpty("duration");
        }
    }
}
