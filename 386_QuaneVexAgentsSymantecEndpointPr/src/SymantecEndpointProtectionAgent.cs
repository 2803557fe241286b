using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.SymantecEndpointProtectionAgent
{
    [QuaneVex.DataTypes.Agents.Agent("SymantecEndpointProtection", "3C1279D9-8868-4a1f-8B94-A98399506149", true, Author = "Jordan Sample", Version = "1.0.417.0", CreateDate = "20.09.2010", Category = "Database")]
    public class SymantecEndpointProtectionAgent : GenericAgent
    {
        // init logger class
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SymantecEndpointProtectionAgent));
        // init function class
        private SymantecEndpointFuncs funcs = new SymantecEndpointFuncs();

        #region Main-Agent Part

        /// <summary>
        /// Builds one result from the password and optional thresholds. A missing password or a
        /// failing check is reported in the result and never thrown, and the "summary" value always
        /// mirrors the final state.
        /// </summary>
        public override Result execute()
        {
            // create empty result object
            Result res = new Result("main", 100, base.Guid);
            
            // check for arguments
            if (!this.no_arguments())
            {
                // no_arguments returns true when a password is present, so this branch runs only
                // when it is missing, and the result goes back without a summary value.
                res.State = ResultState.Critical;
                return res;
            }
            
            try
            {
                // we first get the parameter
                string pw = base.Parameter["password"];

                // the two following values are for the active/inactive-state
                int daysServer = 2;
                // TryParse writes 0 on failure, so a non-numeric daysServer, daysClient or
                // maxDaysLicense sets that threshold to 0 instead of keeping the default.
                int daysClient = 4;

                // default percent for failed scans
                int percentLog = 25;

                // Kept as the raw parameter text and handed on unparsed; an empty string passes on
                // when the parameter is absent.
                string ignoreClients = String.Empty;
                // A value bool.TryParse cannot read leaves this false.
                bool ignoreLeftAlone = false;

                // maxLicense-Days (per default 10)
                int maxLicenseDays = 10;

                // Any exception while reading parameters keeps the values set so far, so a failure
                // partway through leaves a mix of parsed values and defaults.
                try
                {
                    if (!base.isParameterEmpty("daysServer"))
                        Int32.TryParse(base.Parameter["daysServer"], out daysServer);

                    if (!base.isParameterEmpty("daysClient"))
                        Int32.TryParse(base.Parameter["daysClient"], out daysClient);

                    if (!base.isParameterEmpty("maxDaysLicense"))
                        Int32.TryParse(base.Parameter["maxDaysLicense"], out maxLicenseDays);

                    // default percent for failed scans is 100% (for compatibility reasons with older value from before)
                    if (!base.isParameterEmpty("percentFailed"))
                        Int32.TryParse(base.Parameter["percentFailed"], out percentLog);
                    else
                        percentLog = 100;

                    // try to get ignoreClients if present --> don't parse it right now but at getInfo-Time
                    try
                    {
                        if (!base.isParameterEmpty("ignoreClients"))
                            ignoreClients = base.Parameter["ignoreClients"];
                    }
                    catch
                    {
                        // leave it empty
                    }

                    // try to get ignoreLeftAlone if present
                    if (!base.isParameterEmpty("ignoreLeftAlone"))
                        bool.TryParse(base.Parameter["ignoreLeftAlone"], out ignoreLeftAlone);
                }
                catch
                {
                    // leave the defaults if someone wants it to be this way :)
                }

                // main call for activation - try to retrieve day-informations
                res = funcs.getSymantecEndpointInfo(pw, daysServer, daysClient, maxLicenseDays, percentLog, ignoreClients, ignoreLeftAlone, base.Guid, res);
            }
            catch (Exception ex)
            {
                // log that we have a problem
                log4.Error("Symantec Endpoint Protection init", ex);

                // set values to tell QuaneVex that something is not right
                res.Message = "An unknown error has occured in during the initialisation of our Symantec Endpoint check!";
                // Error is used here, not Critical, so a failure during setup can be told apart
                // from a missing password.
                res.State = ResultState.Error;
                res.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            
            // return the result
            log4.Debug("JSON: " + res.toJson());
            // Added after the debug log, so the logged JSON lacks the summary value.
            res.addValue("summary", new ResultValue(res.State));
            return res;
        }

        /// <summary>
        /// Despite its name, this returns true when the password parameter is filled.
        /// </summary>
        public bool no_arguments()
        {
            // checks for emptyness
            return (!base.isParameterEmpty("password"));
        }

        #endregion

        #region Configuration Agent Part
        /// <summary>
        /// Lists managed clients with their online state for configuration. Every failure ends in
        /// an error message on the returned object and never in an exception.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            // fill it with informaiton of installed clients
            RemoteData rd = new RemoteData();

            // first check - by searching the registry to be sure SEP is installed
            bool isInstalled = funcs.isSEPInstalled();

            try
            {
                // only check further if SEP is installed
                if (!isInstalled)
                    rd.setError("No Symantec Endpoint Protection found! Please make sure the product is installed properly!");
                else
                {
                    // The inner catch logs only at Debug and gives the user a hint about
                    // parameters, since a bad password is the expected cause here.
                    try
                    {
                        // we first get the parameter
                        string pw = base.Parameter["password"];

                        // add items to Remote Data object
                        Dictionary<string, OnlineStatus> clients = funcs.getClients(pw);
                        foreach (KeyValuePair<string, OnlineStatus> client in clients)
                            rd.addValue(client.Key, client.Value.ToString());
                    }
                    catch (Exception ex)
                    {
                        // only log because of direct method call!
                        log4.Debug("Could not get Client Information: ", ex);
                        rd.setError("Could not get Client Information. Please check your parameters and try again.");
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("An unknown Error has occured" + ex);
                rd.setError("unknown Error");
            }

            return rd;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Offers the single status configuration only when the product's registry key exists, and
        /// returns an empty list otherwise or on error.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> ac = new List<AgentConfiguration>();

            Microsoft.Win32.RegistryKey key = null;
            Microsoft.Win32.RegistryKey tryreg = null;
            try
            {
                key = Microsoft.Win32.Registry.LocalMachine;

                // On 64-bit systems the key is read under Wow6432Node, the registry view for
                // 32-bit software.
                if (OSTools.getArchitecture() == 64)
                    tryreg = key.OpenSubKey("Software\\Wow6432Node\\Symantec\\Symantec Endpoint Protection");
                else
                    tryreg = key.OpenSubKey("Software\\Symantec\\Symantec Endpoint Protection");

                // only add the Config if it's installed
                if (tryreg != null)
                {
                    AgentConfiguration config = new AgentConfiguration(base.AgentType, "Symantec Endpoint Protection Status", 5);
                    ac.Add(config);
                }
            }
            catch (Exception e)
            {
                log4.Error("SymantecEndpointProtection isInstallable" + e);
                return ac;
            }
            finally
            {
                // try to close Registry-Keys
                try
                {
                    // Closing is best-effort; an exception while closing is swallowed so it cannot
                    // hide the result already built.
                    if (key != null)
                        key.Close();

                    if (tryreg != null)
                        tryreg.Close();
                }
                catch (Exception) { }
            }

            return ac;
        }
        #endregion
    }
}
