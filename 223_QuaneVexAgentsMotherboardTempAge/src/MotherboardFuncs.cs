/*
 * Checks one named mainboard temperature sensor against a limit, and also lists all mainboard
 * temperatures, using a shared hardware monitor instance. Both check variants first make sure the
 * monitor is initialised, then read the mainboard sensor list and compare the matching sensor's
 * current value with the limit. The retrycount field is shared by both variants. The first empty
 * sensor list in a row is reported as a skip, a later empty list is an error, and any non-empty
 * list resets the counter. getTemperatures reads the same list without touching that counter and
 * maps sensor names to rounded values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;

using System.Diagnostics;
using Microsoft.Win32;
using OpenHardwareMonitor;
using OpenHardwareMonitor.Hardware;
using System.Threading;
using log4net;
using log4net.Config;

using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.Temperature;

namespace QuaneVex.Agents.MotherboardTempAgent
{
    public class MotherboardFuncs
    {
        /// <summary>
        /// The logger is obtained for the agent type, so entries from this helper appear under the
        /// agent's logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MotherboardTempAgent));
	/// <summary>
	/// Initialisation state lives on this shared instance, so a successful init from one call is
	/// seen by every later call and by getTemperatures.
	/// </summary>
	private HardwareMonitor monitor = HardwareMonitor.Instance;
        /// <summary>
        /// Counts consecutive empty sensor reads. It is instance state, so it carries over between
        /// calls on the same object.
        /// </summary>
        private int retrycount;

        /// <summary>
        /// Works on the caller's result object: it sets State, adds named values and replaces
        /// Message with the report built in sb. Sensors are read only if result.State is OK after
        /// the init step, so the incoming result must be in that state for a reading to happen.
        /// </summary>
        public Result getMotherboardTempHealth(String sensorName, double maxTemp, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Motherboard Temperature Overview");
            sb.AppendLine("------------------------------------------------");
            try
            {

                if (!monitor.IsInitalized)
                {
		    log4.Debug("Hardware Temps not initialized");
                    // The return value of this first attempt is ignored. After a ten-second pause,
                    // the second attempt alone decides whether init counts as failed.
                    monitor.initHardwareSensors();
                    Thread.Sleep(10000);
                    if (!monitor.initHardwareSensors())
                    {
                        log4.Debug("no success with init");
                        result.State = ResultState.ERROR;
                        sb.AppendLine("--No Temperatures available");
                        result.addValue("noTemps", new ResultValue(ResultState.ERROR));
                    }
                }
            }
            catch (Exception e)
            {
		// An exception during init gives the same outcome as a failed init, and the state check
		// below then skips the reading.
		log4.Error("MotherboardTemp,init",e);
                sb.AppendLine("--No temperatures available!");
                result.addValue("noTemps", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
            }
            try
            {

                // Any earlier error, or a non-OK state on the incoming result, skips the whole
                // reading block.
                if(result.State == ResultState.OK){
                    List<ISensor> list = this.monitor.getMainboardTemperatures();

                    if (list.Count == 0)
                    {
			log4.Debug("no sensors found!");
                        // For example, on the first empty read retrycount is 0, so the result gets
                        // a skip warning and the counter becomes 1. A second empty read is an
                        // error and sets it to 2. The next non-empty read resets it to 0.
                        if (retrycount == 0)
                        {
			    log4.Debug("skip!");
                            result.addValue("skip", new ResultValue(ResultState.WARNING));
                        }
                        else
                        {
                            result.State = ResultState.ERROR;
                            sb.AppendLine("--No Temperatures available");
                            result.addValue("noTemps", new ResultValue(ResultState.ERROR));
                        }
                        retrycount++;

                    }
                    else
                    {
                        retrycount = 0;

                        result.MeasurementValues = new MeasurementValues(maxTemp, MeasurementUnit.C);
                        bool found = false;
                        foreach (ISensor sensor in list)
                        {
                            // The name match is exact and case-sensitive. Every sensor with that
                            // name is reported, and each one adds its own tempInfo entry.
                            if (sensor.Name.Equals(sensorName))
                            {
                                found = true;

                                String name = sensor.Hardware.Name;
                                // Reading .Value on an empty nullable throws, so a sensor without
                                // a reading ends in the outer catch as unknownErr.
                                double actValue = sensor.Value.Value;
                                double maxValue = sensor.Max.Value;
                                double minValue = sensor.Min.Value;
                                result.MeasurementValues.setValue("Actual ( " + sensor.Name + ")", actValue);
                                // The value is rounded through decimal to one place for the report
                                // only, e.g. 61.27 becomes 61.3. The limit comparison below uses
                                // the unrounded value.
                                double rounded = (double)Math.Round((decimal)actValue, 1);
                                ResultValue rs;

                                // The comparison is strict, so a value exactly equal to maxTemp
                                // counts as OK.
                                if (actValue > maxTemp)
                                {
                                    rs = new ResultValue(ResultState.ERROR);
                                    result.State = ResultState.ERROR;
                                    sb.AppendLine("--ERROR: Temperature ( " + sensor.Name + " ) is " + rounded + " C");
                                }
                                else
                                {
                                    rs = new ResultValue(ResultState.OK);
                                    sb.AppendLine("--OK: Temperature( " + sensor.Name + " ) is " + rounded + " C");
                                }
                                rs.addValue("name", sensor.Name);
                                rs.addValue("val", rounded);
                                result.addValue("tempInfo", rs);
                            }
                        }
                        // A sensor name that is absent from a non-empty list is flagged as selErr,
                        // since the list itself was read fine.
                        if (!found)
                        {
                            sb.AppendLine("--The selected sensor does not exist any more!");
                            result.addValue("selErr", new ResultValue(ResultState.ERROR));
                            result.State = ResultState.ERROR;
                        }
                    }
                }
            }
            catch (Exception e)
            {
		// Any failure while reading or evaluating sensors is reported as unknownErr.
		log4.Error("MotherboardTemp,exec",e);
                result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
                sb.AppendLine("An unknown error occured during the execution of our Motherboard temp check!");
            }
            // Message is assigned on every path, which replaces any text the caller had set.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// AgentResult variant of the check. As in the Result variant, only the first empty read in
        /// a row is marked "skip"; a second consecutive empty read is an error.
        /// </summary>
        public AgentResult getMotherboardTempHealth(String sensorName, double maxTemp)
        {
            // Each call builds a fresh result, unlike the overload that fills a caller-supplied
            // object.
            AgentResult result = new AgentResult();

            try
            {

                // Uses the same two-attempt init with a ten-second pause. Here an exception during
                // init goes to the single catch at the end.
                if (!monitor.IsInitalized)
                {
                    monitor.initHardwareSensors();
                    Thread.Sleep(10000);
                    if (!monitor.initHardwareSensors())
                    {
                        result.IsError = true;
                        result.Message.AppendLine("No Temperatures available");
                    }
                }
                if (!result.IsError)
                {

                    List<ISensor> list = this.monitor.getMainboardTemperatures();

                    if (list.Count == 0)
                    {
                        if (retrycount == 0)
                        {
                            // The skip marker is a plain data entry. Only the first empty read in
                            // a row produces it.
                            result.Data.Add("skip", "yes");
                        }
                        else
                        {
                            result.IsError = true;
                            result.Message.AppendLine("No Temperatures available");
                        }
                        retrycount++;

                    }
                    else
                    {
                        retrycount = 0;

                        result.MValues = new MeasurementValues(maxTemp, MeasurementUnit.C);
                        // This variant keeps no found flag, so a sensor name missing from the list
                        // leaves the result error-free with no message line for it.
                        foreach (ISensor sensor in list)
                        {
                            if (sensor.Name.Equals(sensorName))
                            {

                                String name = sensor.Hardware.Name;
                                double actValue = sensor.Value.Value;
                                double maxValue = sensor.Max.Value;
                                double minValue = sensor.Min.Value;
                                result.MValues.setValue("Actual ( " + sensor.Name + ")", actValue);
                                if (actValue > maxTemp)
                                {
                                    result.IsError = true;
                                    result.Message.AppendLine("Temp ( " + sensor.Name + ") is too high: " + Math.Round((decimal)actValue, 1) + " Celcius");
                                }
                                else
                                {
                                    // The maximum seen is rounded to whole degrees, while the
                                    // current and minimum values keep one decimal place.
                                    result.Message.AppendLine("Temp ( " + sensor.Name + ") OK : " + Math.Round((decimal)actValue, 1) + " Celcius, max occured: " + Math.Round((decimal)maxValue, 0) + " Celcius, min occured: " + Math.Round((decimal)minValue, 1) + " Celcius");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("MainboardFuncs receiving temp list",e);
                result.IsError = true;
                result.Message.AppendLine("No temperatures available (Could not receive mainboard sensors)");
            }
            return result;
        }


        /// <summary>
        /// Returns an empty dictionary if anything fails, and never changes retrycount.
        /// </summary>
        public Dictionary<String, double> getTemperatures()
        {
            Dictionary<String, double> result = new Dictionary<String, double>();
            try
            {

                // Init is tried only when the monitor is not yet initialised, in a single attempt
                // with no wait. A failure is only logged, and the list is still read.
                if (!monitor.IsInitalized && !monitor.initHardwareSensors())
                {
		    log4.Error("RemoteData: no temps!");
                }

                List<ISensor> list = this.monitor.getMainboardTemperatures();

                foreach (ISensor sensor in list)
                {
                    // If two sensors share a name, the first one's value is kept.
                    if (!result.ContainsKey(sensor.Name))
                    {
                        result.Add(sensor.Name, (double)Math.Round((decimal)(sensor.Value.Value), 1));
                    }
                }
            }
            catch (Exception e)
            {
		log4.Error("RemoteData: unknown error",e);
            }
            return result;
        }
    }
 }
