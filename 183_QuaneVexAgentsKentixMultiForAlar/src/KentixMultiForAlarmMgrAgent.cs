/*
 * Runs a check on one named multisensor reached over SNMP, and supplies the list of sensor names
 * for a selection field. execute reads and parses the agent parameters and sets blank optional
 * limits to -1. It then hands them, with a Result, to MultiForAlarmMgrFuncs, which fills in the
 * state, the values and the message. getRemoteData asks the same helper for the names. Both
 * methods default the SNMP community to "public" when none is configured.
 */
using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.KentixMultiForAlarmMgrAgent
{
    #region AgentClass

    [DataTypes.Agents.Agent("KentixMultiForAlarmMgrAgent", "98AEF030-7131-4CB3-953F-62A8B009E0CC", true,
        Author = "Jane Doe", Version = "1.0", CreateDate = "23.06.2015", Category = "Network")]
    public class KentixMultiForAlarmMgrAgent : GenericAgent
    {
        //Init Log4Net
        private static readonly ILog log4 = LogManager.GetLogger(typeof (KentixMultiForAlarmMgrAgent));
        /// <summary>
        /// One helper instance per agent object, used by both execute and getRemoteData; it keeps
        /// no per-call state, so one call cannot affect the next.
        /// </summary>
        private MultiForAlarmMgrFuncs funcs = new MultiForAlarmMgrFuncs();


        public override Result execute()
        {
            // The helper writes into this object and returns the same reference, so it carries
            // every state and value added on any path below.
            var result = new Result("main", 100, Guid);

            // Any blank required parameter ends the check as Unknown before parsing, and in that
            // case no summary value is added.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                string ip = Parameter["ip"];
                string selSens = Parameter["selectSens"];

                // Parsing is unguarded: a non-numeric limit, or a flag other than true or false,
                // throws into the outer catch, which turns the result into Error.
                var minTemp = int.Parse(Parameter["minTemp"]);
                var maxTemp = int.Parse(Parameter["maxTemp"]);
                var minHum = int.Parse(Parameter["minHum"]);
                var maxHum = int.Parse(Parameter["maxHum"]);
                bool alarmCheck = bool.Parse(Parameter["checkAlarmState"]);

                // -1 marks an optional limit as unset; the helper skips the whole CO or motion
                // check when its limit is -1, so a blank maxCo means no coState or CO measurement
                // is reported.
                var minDew = -1;
                var maxCO = -1;
                var maxMotion = -1;

               
                if (!isParameterEmpty("minDew"))
                {
                    minDew = int.Parse(Parameter["minDew"]);
                }
                if (!isParameterEmpty("maxCo"))
                {
                    maxCO = int.Parse(Parameter["maxCo"]);
                }
                if (!isParameterEmpty("maxMotion"))
                {
                    maxMotion = int.Parse(Parameter["maxMotion"]);
                }

                // A failing lookup is swallowed so that the default community stays in effect
                // instead of aborting the check.
                string community = "public";
                try
                {
                    if (!isParameterEmpty("community"))
                    {
                        community = Parameter["community"];
                    }
                }
                catch (Exception)
                {
                }

               

                // All limits, the alarm flag and the community go to the helper in one call; it
                // reads the device and records each finding on the result passed in.
                result = funcs.getMultiStateFromAlarmManager(ip, selSens, minTemp, maxTemp, minHum, maxHum, minDew,
                    maxCO, maxMotion, alarmCheck, community, result);
            }
            catch (Exception e)
            {
                log4.Error("Kentix Sensor for Alarm Manager, init", e);
                result.Message =
                    "An unknown error occured during the execution of our MultiSensor via Alarm Manager check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            // Runs after both the normal path and the catch, so the summary carries the final
            // state, including Error from a parse failure.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        /// <summary>
        /// Answers a selection request with the sensor names found at the configured ip, each used
        /// as both key and display value; the information argument is not read.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            var result = new RemoteData();

            string community = "public";
            try
            {
                if (!isParameterEmpty("community"))
                {
                    community = Parameter["community"];
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Only the ip is required here, unlike execute, which needs every limit parameter
                // as well.
                if (no_args_getList())
                {
                    result.setError("Please fill out the ip first");
                }
                else
                {
                    List<string> allSens = funcs.getMultiSensors(Parameter["ip"], community);
                    if (allSens.Count == 0)
                    {
                        result.setError("No sensors found!");
                    }
                    else
                    {
                        foreach (var sens in allSens)
                        {
                            result.addValue(sens, sens);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Kentix Sensor for Alarm Manager, remote", e);
                // Any exception from the SNMP walk becomes this generic error; the details go only
                // to the log.
                result.setError("No information available");
            }

            return result;
        }

        //Private methods

        private bool no_args_getList()
        {
            return isParameterEmpty("ip");
        }
        /// <summary>
        /// Covers exactly the parameters that execute parses unconditionally; the dewpoint, CO,
        /// motion and community parameters may stay blank.
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("ip") || isParameterEmpty("minTemp") || isParameterEmpty("maxTemp") ||
                   isParameterEmpty("minHum") ||
                   isParameterEmpty("maxHum") || isParameterEmpty("checkAlarmState") ||
                   isParameterEmpty("selectSens");
        }
    }

    #endregion
}
