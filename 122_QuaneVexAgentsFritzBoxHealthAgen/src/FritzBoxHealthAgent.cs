/*
 * Runs a health check against a Fritzbox router and, on request, lists its WLAN or VoIP entries.
 * execute reads the agent parameters, picks one of two check routines on a shared FritzFuncs
 * instance depending on whether credentials were given, and lets that routine fill in the Result
 * it is handed. Any exception during setup or the check makes the result critical. A "summary"
 * value copying the final state is added at the end. getRemoteData copies the entries it is asked
 * for into a RemoteData object, or sets an error when none are found or the call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.FritzBoxHealthAgent
{
    /// <summary>
    ///  The agent which checks the DSL connection of a Fritzbox router
    /// </summary>
    [Agent("FritzBoxHealthAgent", "F1DA5ACD-0624-44B2-A61B-3978BFFC5E16", true, Author = "Alex Example", Version = "1.0", CreateDate = "30.08.2014", Category = "Network")]
    public class FritzBoxHealthAgent : GenericAgent
    {
        /// <summary>
        /// Shared by execute and getRemoteData; both pass the connection data in on each call.
        /// </summary>
        private FritzFuncs funcs = new FritzFuncs();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(FritzBoxHealthAgent));

        /// <summary>
        /// Returns an INFORMATION result with no values when the ip parameter is missing; otherwise
        /// the helper's returned Result replaces the local one, so whatever state it sets is the
        /// state summarized below.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 101, Guid);
            if (no_args())
            {
                result.State = ResultState.INFORMATION;
                return result;
            }
            try
            {
                string ip = Parameter["ip"];
                string username = string.Empty;
                string password = string.Empty;
                string selectedVoips = string.Empty;
                string selectedWLANs = string.Empty;
                string addChecks = string.Empty;
                bool ignoreDSLState = false;
                bool alertOfflinePhones = false;
                // Defaults to true, unlike the DSL flag, so LTE state is ignored unless the
                // parameter says otherwise.
                bool ignoreLTEState = true;
                try
                {
                    if (!isParameterEmpty("ignoreDSLState"))
                    {
                        // TryParse writes false into the out variable when the text is not a valid
                        // boolean, so a value like "yes" ends up false rather than keeping the
                        // default.
                        Boolean.TryParse(Parameter["ignoreDSLState"], out ignoreDSLState);
                    }
                }
                catch { }
                try
                {
                    if (!isParameterEmpty("ignoreLTEState"))
                    {
                        // Same rule as above: an unparseable value such as "1" turns the default
                        // true into false.
                        Boolean.TryParse(Parameter["ignoreLTEState"], out ignoreLTEState);
                    }
                }
                catch { }
                try
                {
                    if (!isParameterEmpty("username"))
                    {
                        username = Parameter["username"];
                    }
                    if (!isParameterEmpty("password"))
                    {
                        password = Parameter["password"];
                    }
                    if (!isParameterEmpty("selectedVoips"))
                    {
                        selectedVoips = Parameter["selectedVoips"];
                    }
                    if (!isParameterEmpty("selectedWLANs"))
                    {
                        selectedWLANs = Parameter["selectedWLANs"];
                    }
                    if (!isParameterEmpty("additionalChecks"))
                    {
                        addChecks = Parameter["additionalChecks"];
                    }
                    if (!isParameterEmpty("alertOfflinePhones"))
                    {
                        // Parse throws on invalid text; as the last step of this block, the
                        // exception is swallowed after the string parameters above are already
                        // read, leaving the flag false.
                        alertOfflinePhones = Boolean.Parse(Parameter["alertOfflinePhones"]);
                    }
                }
                catch (Exception) { }
                // Without both username and password only the ip and DSL flag are passed on; the
                // WLAN, VoIP, extra-check, offline-phone and LTE settings are used only by the
                // credentialed call.
                if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
                {
                    log4.Debug("Using UPnP");
                    result = funcs.getFritzHealth(ip, ignoreDSLState, result);
                }
                else
                {
                    log4.Debug("Using WebRequests");
                    result = funcs.getFritzBoxStatus(ip, username, password, selectedVoips, selectedWLANs, addChecks, ignoreDSLState, alertOfflinePhones, ignoreLTEState, result);
                }
                
                
            }
            catch (Exception ex)
            {
                //set error result
                log4.Error("Fritz V2 Agent action", ex);
                result.State = ResultState.CRITICAL;
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
                result.Message = "Initialisation of FritzBox Check failed!";
            }
            // Added on every path after the no-ip return, including the failure path, where it
            // carries CRITICAL.
            ResultValue healthStatus = new ResultValue(result.State);
            result.addValue("summary", healthStatus);
            log4.Debug("And this is the output-result: " + result.ToString());
            return result;
        }

        /// <summary>
        /// information selects which list is fetched; only "WLAN" and "VOIP" are handled.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();
            try
            {
                if (no_args_new())
                {
                    data.setError("Not all required params are entered!");
                    return data;
                }


                string ip = Parameter["ip"];
                string username = Parameter["username"];
                string password = Parameter["password"];

                Dictionary<string, string> elements = new Dictionary<string, string>();
                // Any other value leaves the dictionary empty, which is then reported as "No
                // elements found!".
                switch(information)
                {
                    case "WLAN":
                        elements = funcs.getWLANs(ip, username, password);
                        break;
                    case "VOIP":
                        elements = funcs.getVOIPClients(ip, username, password);
                        break;
                }

                if (elements.Count == 0)
                {
                    data.setError("No elements found!");
                }
                else
                {
                    foreach (KeyValuePair<string, string> wlan in elements)
                    {
                        data.addValue(wlan.Key, wlan.Value);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("FritzBox health, getRemoteData", e);
                data.setError("Could not receive data from FritzBox. Please make sure that UPnP is enabled and the authentication data is correct!");
            }
            return data;
        }


        /// <summary>
        /// Only ip is required for execute; credentials are optional and decide which check runs.
        /// </summary>
        private bool no_args()
        {
            return isParameterEmpty("ip");
        }
        /// <summary>
        /// getRemoteData needs all three, since both list lookups take credentials.
        /// </summary>
        private bool no_args_new()
        {
            return isParameterEmpty("ip") || isParameterEmpty("username") || isParameterEmpty("password");
        }
    }
}
