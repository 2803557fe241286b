/*
 * Implements a PC health agent. execute turns its text parameters into per-check weights, a
 * critical limit, display and pro flags, and ProSettings. It then hands them, together with a
 * SensorDB, to PCFuncV2.getPCHealth and returns that Result with a summary value added. Missing
 * required parameters end the run with state None, while parameter or health failures become
 * Warning results with a message instead of exceptions. getRemoteData reports local drives with
 * sizes, and getConfigurations offers one configuration only on non-server systems. The weight
 * fields and ProSettings are instance state reused by later runs.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using log4net;
using System;
using System.Collections.Generic;
using QuaneVex.Agent;

namespace QuaneVex.Agents.PCAgent
{
    [Agent("PCAgent", "A9D8173C-9A40-406a-B7DB-538231F4E3A2", true, Author = "Alex Example",
        Version = "1.0.511.0", CreateDate = "31.10.2010", Category = "Operating System")]
    public class PCAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PCAgent));

        private const double PRIO_MODERN = 2.0;	// weighs 200%
		private const double PRIO_HIGH = 1; // weighs 100%
		private const double PRIO_NORMAL = 0.5; // weighs 50%
		private const double PRIO_LOW = 0.25; // weighs 25%
		private const double PRIO_NOUSE = -1; // won't get used at all
		private SensorDB db;

		/// <summary>
		/// Anti virus priority as double.
		/// </summary>
		private double prioAV = 0.5;

		/// <summary>
		/// Drive space tester priority as double.
		/// </summary>
		private double prioDriveSpace = 0.5;

		/// <summary>
		/// Drive health (S.M.A.R.T) "tester" priority as double.
		/// </summary>
		private double prioDriveHealth = 0.5;

		/// <summary>
		/// Hack tester priority as double.
		/// </summary>
		private double prioHackAlert = 0.5;

		/// <summary>
		/// Temperature tester priority as double.
		/// </summary>
		private double prioCpuTemp = 0.5;

		/// <summary>
		/// S.M.A.R.T. tester priority as double, if -1 - get not used.
		/// </summary>
		private double prioSmart = -1;

		/// <summary>
		/// Windows Update tester priority as double.
		/// </summary>
		private double prioWU = 0.5;

		/// <summary>
		/// PC Blue Screen tester priority as double.
		/// </summary>
		private double prioBlue = 0.5;

		/// <summary>
		/// Laptop Battery tester priority as double.
		/// </summary>
		private double prioBatt = 0.5;

		/// <summary>
		/// Hard Drive events tester priority as double.
		/// </summary>
		private double prioDriveEvents = -1;

		/// <summary>
		/// PC Firewall tester priority as double.
		/// </summary>
		private double prioFirewall = -1;

        private PCFuncV2 pcFuncsV2 = new PCFuncV2();

        private ProSettings proSetts = new ProSettings();

        public PCAgent() { }

		/// <summary>
		/// Execute our sensor.
		/// </summary>
		/// <returns>A filled Result object with all important values of the sensor.</returns>
		public override Result execute()
        {
			Result sensorResult = new Result("main", 101, Guid);

			// If any required parameter is empty (see no_args), the run returns a result with
			// state None and does no further work.
			bool hasNoUsableValues = no_args();
			if (hasNoUsableValues)
			{
				sensorResult.State = ResultState.None;
				return sensorResult;
			}

			// agent result limit and sensor result limit
			double sensorResultLimit = 6.0;
            bool isPro = false;
            //default true
            bool displayAdditional = true;

            try
			{
                // These weights are among the parameters no_args requires, so they are read
                // without an emptiness check. Any text other than the five known words becomes
                // 0.5.
                string paramValue = Parameter["prioAV"]; prioAV = setParameterPrio(paramValue);
                paramValue = Parameter["prioTemp"]; prioCpuTemp = setParameterPrio(paramValue);
                paramValue = Parameter["prioHack"]; prioHackAlert = setParameterPrio(paramValue);
                paramValue = Parameter["prioSpace"]; prioDriveSpace = setParameterPrio(paramValue);
                paramValue = Parameter["prioDriveHealth"]; prioDriveHealth = setParameterPrio(paramValue);

                // Optional weights fall back to PRIO_NORMAL when the parameter is empty.
                if (isParameterEmpty("prioSmart"))
                    prioSmart = PRIO_NORMAL;
                else
                {
                    paramValue = Parameter["prioSmart"];
                    prioSmart = setParameterPrio(paramValue);
                }

                if (isParameterEmpty("prioWU"))
                    prioWU = PRIO_NORMAL;
                else
                {
                    paramValue = Parameter["prioWU"];
                    prioWU = setParameterPrio(paramValue);
                }

                if (isParameterEmpty("prioBlue"))
                    prioBlue = PRIO_NORMAL;
                else
                {
                    paramValue = Parameter["prioBlue"];
                    prioBlue = setParameterPrio(paramValue);
                }

                // Avoid empty parameter errors
                try
                {
                    // A failure in this block is swallowed and leaves prioBatt at its previous
                    // value, which is 0.5 on the first run. Drive events and firewall below behave
                    // the same way, with -1 as their starting value.
                    if (isParameterEmpty("prioBat"))
                        prioBatt = PRIO_NORMAL;
                    else
                    {
                        paramValue = Parameter["prioBat"];
                        prioBatt = setParameterPrio(paramValue);
                    }
                }
                catch (Exception) { }

				try {
					// Unlike the weights above, an empty value here switches the check off with
					// PRIO_NOUSE.
					if (isParameterEmpty("prioDriveEvents"))
						prioDriveEvents = PRIO_NOUSE;
					else {
						paramValue = Parameter["prioDriveEvents"];
						prioDriveEvents = setParameterPrio(paramValue);
					}
				}
				catch (Exception) { }

				try {
					if (isParameterEmpty("prioFirewall"))
						prioFirewall = PRIO_NOUSE;
					else {
						paramValue = Parameter["prioFirewall"];
						prioFirewall = setParameterPrio(paramValue);
					}
				}
				catch (Exception) { }

				if (!isParameterEmpty("healthCritical")) {
					// Replaces the default limit of 6.0. If parsing throws, the outer catch turns
					// the run into a parameter Warning.
					sensorResultLimit = DoubleParser.parseDouble(Parameter["healthCritical"]);
				}

                // When the value is not true or false, TryParse sets displayAdditional to false,
                // so only an empty parameter keeps the default of true.
                if (!isParameterEmpty("displayAdditional") && !bool.TryParse(Parameter["displayAdditional"], out displayAdditional)) { }

                try
                {
                    // An unparsable isPro is swallowed and leaves the flag false.
                    if (!isParameterEmpty("isPro"))
                        isPro = bool.Parse(Parameter["isPro"]);
                }
                catch (Exception) { }

                try
                {
                    // These three settings share one try, so an invalid maxCPUTemp throws before
                    // minSpaceFree and ignoredDrives are copied. Both strings are stored as raw
                    // text.
                    if(!isParameterEmpty("maxCPUTemp"))
                        proSetts.MaxCPUTemp = int.Parse(Parameter["maxCPUTemp"]);

                    if(!isParameterEmpty("minSpaceFree"))
                        proSetts.SpaceThreshold = Parameter["minSpaceFree"];
                    
                    if(!isParameterEmpty("ignoredDrives"))
                        proSetts.IgnoredDrives = Parameter["ignoredDrives"];
                    
                }
                catch (Exception) { }

                sensorResult.MeasurementValues = new MeasurementValues(sensorResultLimit, MeasurementUnit.Percent);

				// Server systems get a Warning here, which also stops the health check below from
				// running.
				if (OsInformation.Instance.IsServer)
				{
					sensorResult.addValue("osNotSupp", new ResultValue(ResultState.Warning));
					sensorResult.State = ResultState.Warning;
					sensorResult.Message = "OS not supported. Only workstations are supported!";
				}
			}
			catch (Exception e)
			{
				sensorResult.State = ResultState.Warning;
				log4.Error("PC Sensor parameter init failed", e);

				sensorResult.Message = "Could not read entered parameters. Are you sure you entered valid settings?";
				sensorResult.addValue("unknownInitErr", new ResultValue(ResultState.Warning));
			}

            // Health data is gathered only while the state is still Ok. The server check and the
            // catch above both set Warning, which skips this step.
            if (sensorResult.State == ResultState.Ok)
			{
				try
				{
                    try
                    {
                        // A failed SensorDB creation is ignored. db then keeps its previous value,
                        // which is null on the first run, and is passed on as it is.
                        db = new SensorDB(GetType().Name, Guid);
                    }
                    catch (Exception){}

                    // The returned Result replaces sensorResult. The partly filled result, with
                    // its MeasurementValues limit, is passed in along with every weight and
                    // setting.
                    sensorResult = pcFuncsV2.getPCHealth(Interval, isPro, proSetts, prioAV, prioCpuTemp, prioHackAlert,
                        prioDriveSpace, prioDriveHealth, prioSmart, prioWU, prioBlue, prioBatt, prioDriveEvents, prioFirewall, sensorResultLimit,
						displayAdditional, Guid, db, sensorResult);
				}
				catch (Exception e)
				{
					log4.Error("PC Sensor execute, fail", e);

					sensorResult.Message = "Could not determine PC Health. Please check SE log files for more information";
					sensorResult.State = ResultState.Warning;
					sensorResult.addValue("unknownInitErr", new ResultValue(ResultState.Warning));
				}
			}

            // Every run that passes the parameter check ends with a summary value carrying the
            // final state, including Warning results.
            var summary = new ResultValue(sensorResult.State);
            sensorResult.addValue("summary", summary);
            log4.Debug("PCAgent Complete RSM: " + sensorResult);
            return sensorResult;
		}

		/// <summary>Checks wether the agent's parameter fields were entered with 'any' values at all.</summary>
		/// <returns>True if any of the required agent parameters has no value.</returns>
		private bool no_args() {
			// prioBlue, prioBat, prioDriveEvents and prioFirewall are not required here, because
			// execute gives them defaults when they are empty.
			return isParameterEmpty("prioAV") || isParameterEmpty("prioTemp") ||
                isParameterEmpty("prioHack") || isParameterEmpty("prioSpace") ||
				isParameterEmpty("prioDriveHealth") ||
				isParameterEmpty("prioSmart") || isParameterEmpty("prioWU") ||
				isParameterEmpty("healthCritical");
		}

        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();

            try
            {
                // Each drive is keyed by the first character of its Name. Its value is the
                // TotalSize in GB, with the label and a dash in front when VolumeLabel is not
                // empty.
                foreach (var drive in new QuaneVex.Agents.DriveSpaceAgent.DriveSpaceFunctions().getDrives())
                {
                    GenericUnit free = new GenericUnit(drive.TotalSize, MeasurementUnit.Byte);
                    string value = drive.VolumeLabel == string.Empty ? free.ToString(MeasurementUnit.GB) : drive.VolumeLabel + " - " + free.ToString(MeasurementUnit.GB);
                    data.addValue(drive.Name[0].ToString(), value);
                }                               
            }
            catch (Exception e) { log4.Debug("PCPro, ignore drives error", e); }
           

            // An error while listing drives is logged at debug level, and the entries added before
            // it are still returned.
            return data;
        }


        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();

            try
            {
                // Server systems get an empty list, so the agent is not offered there. An error is
                // logged and the list is returned as it stands.
                if (OSTools.isServer())
                    return configurations;

                AgentConfiguration rc = new AgentConfiguration(this.AgentType, "PC Gesundheit", 60);
                configurations.Add(rc);
            }
            catch (Exception ex)
            {
                log4.Error("PCSensor isInstallable" + ex);
            }
            return configurations;
        }

        private double setParameterPrio(string prioString)
        {
            // Matching ignores letter case: 'High' becomes 'high' and returns 1.0, while an
            // unknown word such as 'medium' falls to the default of 0.5.
            switch (prioString.ToLower())
            {
                case "low":
                    return PRIO_LOW;
                case "normal":
                    return PRIO_NORMAL;
                case "high":
                    return PRIO_HIGH;
                case "modern":
                    return PRIO_MODERN;
                case "notused":
                    return PRIO_NOUSE;
                default:
                    return 0.5;			//Default is set to "normal" 
            }
        }

    }

    /// <summary>
    /// Exposes publicly the same weight values that PCAgent keeps as private constants.
    /// </summary>
    public class Priority
    {
        public const double PRIO_MODERN = 2.0;	// weighs 200%
        public const double PRIO_HIGH = 1; // weighs 100%
        public const double PRIO_NORMAL = 0.5; // weighs 50%
        public const double PRIO_LOW = 0.25; // weighs 25%
        public const double PRIO_NOUSE = -1; // won't get used at all
    }

    /// <summary>
    /// Holds a point value and a state, which default to -1 and Error until set.
    /// </summary>
    public class SingleResult
    {
        private double points = -1.0; 

        public double Points
        {
            get { return this.points; }
            set { this.points = value; }
        }

        private ResultState state = ResultState.Error;

        public ResultState State
        {
            get { return this.state; }
            set { this.state = value; }
        }
    }
}
