/*
 * Runs a RAID health check over SNMP and exposes the same connection settings for listing
 * controllers and drives. execute reads agent parameters, falling back to defaults, and requires
 * all five SNMPv3 credentials when v3 is requested. It then hands everything to the shared
 * FujitsuRaidFuncs instance and adds a summary value mirroring the final result state.
 * getRemoteData uses the same connection parameters to fetch the controller or drive list behind
 * the two ignore selections. getConfigurations offers one default configuration only when
 * detection finds the RAID software installed.
 */
namespace QuaneVex.Agents.FujitsuSiemensRAIDHealthAgent
{
    using log4net;

    using QuaneVex.Agents.Helpers;
    using QuaneVex.Agent;
    using QuaneVex.Agent.Generics;
    using QuaneVex.DataTypes.Agents;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using QuaneVex.Agent.Common.DetectFunctions;

    [Agent("FujitsuSiemensRAIDHealthAgent", "6E77C49C-A83D-48b5-A262-D80F13BF0057", true, Author = "Alex Example",
        Version = "1.0", CreateDate = "24.02.2012", Category = "Operating System")]
    public class FujitsuSiemensRAIDHealthAgent : GenericAgent
    {
        /// <summary>
        /// Static, so one logger is shared by every agent instance.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FujitsuSiemensRAIDHealthAgent));
        /// <summary>
        /// One helper instance per agent, used both by execute for the health check and by
        /// getRemoteData for the controller and drive lists.
        /// </summary>
        private FujitsuRaidFuncs funcs = new FujitsuRaidFuncs();

        public override Result execute()
        {
            // Initial result that is passed into the helper; it is also what execute returns if an
            // exception is thrown before the helper's result replaces it.
            Result r = new Result("main", 101, Guid);

            try
            {
                string community = "public";
                // Fixed at high; unlike the other settings it is never read from a parameter.
                string sensitivity = "high";
                int deviceErrorCount = 1;
                int snmpVers = 2; //default is v2
                bool ignoreNoLogical = false;
                bool checkBBU = true;
                int minSSDEnduranceRemain = -1;
                int minSSDDaysRemain = 30;
                string ip = "127.0.0.1";

                string snmpUser = String.Empty;
                string authentication = String.Empty;
                string authPhrase = String.Empty;
                string encryption = String.Empty;
                string privPhrase = String.Empty;
                bool isV3 = false;

                string ignoredBBUOnController = String.Empty;
                string ignoredHardDrives = String.Empty;

                //read program parameters into the temporary variables
                //set default if parameter is empty
                try { if (!isParameterEmpty("community")) community = Parameter["community"]; } catch (Exception e) { }
                // Each parameter is read in its own try block, so a malformed value resets only
                // that setting: a deviceErrorCount of "abc" fails int.Parse and stays 1, while
                // later parameters are still read.
                try { if (!isParameterEmpty("deviceErrorCount")) deviceErrorCount = int.Parse(Parameter["deviceErrorCount"]); } catch (Exception e) { }
                try { if (!isParameterEmpty("snmpVers")) snmpVers = int.Parse(Parameter["snmpVers"]); } catch (Exception e) { }
                try { if (!isParameterEmpty("ignoreNoLogical")) ignoreNoLogical = bool.Parse(Parameter["ignoreNoLogical"]); } catch (Exception e) { }
                try { if (!isParameterEmpty("checkBBU")) checkBBU = bool.Parse(Parameter["checkBBU"]); } catch (Exception e) { }
                try { if (!isParameterEmpty("minSSDEnduranceRemain")) minSSDEnduranceRemain = int.Parse(Parameter["minSSDEnduranceRemain"]); } catch (Exception e) { }
                try { if (!isParameterEmpty("minSSDDaysRemain")) minSSDDaysRemain = int.Parse(Parameter["minSSDDaysRemain"]); } catch (Exception e) { }
                try { if (!isParameterEmpty("ignoredBBUOnController")) ignoredBBUOnController = Parameter["ignoredBBUOnController"]; } catch (Exception e) { }
                try { if (!isParameterEmpty("ignoredHardDrives")) ignoredHardDrives = Parameter["ignoredHardDrives"]; } catch (Exception e) { }
                try { if (!isParameterEmpty("ip")) ip = Parameter["ip"]; } catch (Exception e) { }
                // Any non-empty value switches to SNMPv3, except a value that parses as "false".
                bool parsedV3;
                try { if (!isParameterEmpty("isV3")) isV3 = !Boolean.TryParse(Parameter["isV3"], out parsedV3) || parsedV3; } catch (Exception e) { }

                //read snmpv3 parameters, only set if isV3 is set
                if (isV3)
                {
                    // When SNMPv3 is requested, all five credentials must be present; the early
                    // return skips both the helper call and the summary value added below.
                    if (no_argumentsV3())
                    {
                        r.State = ResultState.ConfigurationError;
                        return r;
                    }
                    else
                    {
                        snmpUser = Parameter["snmpUser"];
                        authentication = Parameter["authentication"];
                        authPhrase = Parameter["authPhrase"];
                        encryption = Parameter["encryption"];
                        privPhrase = Parameter["privPhrase"];
                    }
                }

                // tell Debug log the ignored controllers selection
                log4.Debug("ignored controllers selected " + ignoredBBUOnController);

                // The helper receives r and its return value replaces r, so the summary added
                // afterwards reports the State the helper set.
                r = funcs.getFujitsuRaidInformation(sensitivity, community, deviceErrorCount, ignoreNoLogical, checkBBU, snmpVers, minSSDEnduranceRemain, minSSDDaysRemain, ip, isV3, snmpUser, authentication, authPhrase, encryption, privPhrase, ignoredBBUOnController, ignoredHardDrives, r);
            }
            catch (Exception e)
            {
                // Reached for any exception from parameter handling or from the helper; r then
                // still holds the object from before the call, and the summary mirrors its current
                // State.
                log4.Error("Fujitsu Raid Health,  init", e);
                r.Message = "An unknown error occured during the initialisation of our Fujitsu Raid Health check";
                r.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            //Summary for the dashboard
            r.addValue("summary", new ResultValue(r.State));

            //Log the RAW Result Object with its RAW Result Values
            log4.Debug("RAW Fujitsu Raid: " + r.ToString());


            return r;
        }

        /// <summary>
        /// Supplies selectable values for the configuration field named by information, using the
        /// same connection parameters as execute but without the SNMPv3 completeness check.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData dummyValues = new RemoteData();

            //Connect Settings
            //get the informations used to connect to the device
            string community = "public";
            int snmpVers = 2;
            string ip = "127.0.0.1";

            string snmpUser = String.Empty;
            string authentication = String.Empty;
            string authPhrase = String.Empty;
            string encryption = String.Empty;
            string privPhrase = String.Empty;
            bool isV3 = false;

            // community and ip are taken as stored, without the empty check and defaults that
            // execute applies.
            community = Parameter["community"];
            // As in execute, snmpVers falls back to its default when the value is missing or
            // malformed.
            try { if (!isParameterEmpty("snmpVers")) snmpVers = int.Parse(Parameter["snmpVers"]); } catch (Exception e) { }
            ip = Parameter["ip"];
            bool parsedV3;
            // A value of "yes" fails TryParse and enables v3, while "False" parses and leaves it
            // off.
            if (!isParameterEmpty("isV3")) isV3 = !Boolean.TryParse(Parameter["isV3"], out parsedV3) || parsedV3;
            if (isV3)
            {
                snmpUser = Parameter["snmpUser"];
                authentication = Parameter["authentication"];
                authPhrase = Parameter["authPhrase"];
                encryption = Parameter["encryption"];
                privPhrase = Parameter["privPhrase"];
            }

            // read all controller
            try
            {
                // Any other value of information matches no case, so an empty RemoteData is
                // returned without an error.
                switch (information)
                {
                    case "ignoredBBUOnController":
                        // Each dictionary entry becomes one key-value pair of the result, in the
                        // order the dictionary enumerates them.
                        Dictionary<string, string> controller = funcs.getAllController(community, snmpVers, ip, isV3, snmpUser, authentication, authPhrase, encryption, privPhrase);
                        foreach (KeyValuePair<string, string> dic in controller)
                        {
                            dummyValues.addValue(dic.Key, dic.Value);
                        }
                        break;
                    case "ignoredHardDrives":
                        // read all devices
                        Dictionary<string, string> devices = funcs.getAllDevices(community, snmpVers, ip, isV3, snmpUser, authentication, authPhrase, encryption, privPhrase);
                        // return list of devices
                        foreach (KeyValuePair<string, string> dic in devices)
                        {
                            dummyValues.addValue(dic.Key, dic.Value);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Failures are reported through setError on the returned object rather than thrown
                // to the caller.
                log4.Debug("RemoteData, error", e);
                dummyValues.setError("Could not read remote Data");
            }
            return dummyValues;

        }

      
        //the following validator function checks, if all SNMPv3 flags are set
        public bool no_argumentsV3()
        {
            // All five checks run without short-circuiting, and the method returns true when at
            // least one SNMPv3 parameter is empty, so true means the configuration is incomplete.
            Boolean error = false;

            if (isParameterEmpty("snmpUser")) error = true;
            if (isParameterEmpty("authentication")) error = true;
            if (isParameterEmpty("authPhrase")) error = true;
            if (isParameterEmpty("encryption")) error = true;
            if (isParameterEmpty("privPhrase")) error = true;

            return (error);
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> retVal = new List<AgentConfiguration>();
            try
            {
                // Offers one default configuration only when detection reports the RAID software
                // as installed; otherwise the list stays empty.
                if (DetectFunctions.hasFujitsuServerViewRaidInstalled())
                {
                    AgentConfiguration configuration = new AgentConfiguration(AgentType, "Fujitsu Raid Status", 5);
                    retVal.Add(configuration);
                }
            }
            catch (Exception ex)
            {
                // A detection failure is logged and the empty list is returned, so no
                // configuration is offered.
                log4.Error("FujitsuSiemensRaidAgent isInstallable" + ex);
            }

            return retVal;
        }
    }
}
