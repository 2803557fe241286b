/*
 * Runs a health check against a remote host by reading connection and alerting settings from the
 * agent's parameters and passing them to the shared `funcs` helper, which builds the returned
 * `Result`. The `host`, `clientID` and `clientSecret` parameters are required and are checked by
 * `no_arguments` before either entry point does any work. Every optional setting falls back to a
 * fixed default when it is empty or cannot be parsed. `getRemoteData` uses the same connection
 * settings to ask the helper for a list of hosts and copies them into a `RemoteData` object.
 */
using System;

using log4net;

using Newtonsoft.Json;

using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

using System.Collections.Generic;

namespace QuaneVex.Agents.EnginsightAgentHealthAgent
{
    [Agent("EnginsightAgentHealthAgent", "A78BA8C0-7250-48F9-830F-4E77B2F309F3", true, Author = "Jane Doe", Version = "6.0.5.0", CreateDate = "05.04.2023", Category = "Network")]
    public class EnginsightAgentHealthAgent: GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EnginsightAgentHealthAgent));

        /// <summary>
        /// A single helper instance per agent object, used by both `execute` and `getRemoteData`.
        /// </summary>
        private EnginsightAgentHealthFuncs funcs = new EnginsightAgentHealthFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 102, Guid);
            // If any required connection parameter is empty, the result is returned as Unknown
            // straight away, so no "summary" value is added on this path.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }
            try
            {
                string host = Parameter["host"];
                string clientID = Parameter["clientID"];
                string clientSecret = Parameter["clientSecret"];
                // Defaults to 80. Text such as "abc", or a number outside the int range, makes
                // `int.Parse` throw; the empty catch swallows this and the port stays 80.
                int port = 80;
                try
                {
                    if (!isParameterEmpty("port"))
                    {
                        port = int.Parse(Parameter["port"]);
                    }
                }
                catch (Exception)
                {
                }
                string engineName = string.Empty;
                try
                {
                    if (!isParameterEmpty("selectedHostName"))
                    {
                        engineName = Parameter["selectedHostName"];
                    }
                }
                catch (Exception)
                {
                }
                bool alertVersion = false;
                try
                {
                    if (!isParameterEmpty("alertVersion"))
                    {
                        // `bool.Parse` accepts only "true" or "false", ignoring case. Anything
                        // else, such as "yes", throws and is swallowed, which leaves the value
                        // false.
                        alertVersion = bool.Parse(Parameter["alertVersion"]);
                    }
                }
                catch (Exception)
                {
                }
                string selectedHostStates = string.Empty;
                try
                {
                    if (!isParameterEmpty("selectedAlertingHostStates"))
                    {
                        selectedHostStates = Parameter["selectedAlertingHostStates"];
                    }
                }
                catch (Exception)
                {
                }
                string alertSeverity = string.Empty;
                try
                {
                    if (!isParameterEmpty("alertSeverity"))
                    {
                        alertSeverity = Parameter["alertSeverity"];
                    }
                }
                catch (Exception)
                {
                }
                bool activateShield = false;
                try
                {
                    if (!isParameterEmpty("activateShield"))
                    {
                        // `TryParse` writes false when parsing fails, so invalid text gives the
                        // same result as an empty parameter.
                        bool.TryParse(Parameter["activateShield"], out activateShield);
                    }
                }
                catch (Exception)
                {
                }
                bool ignoreCVE = false;
                try
                {
                    if (!isParameterEmpty("ignoreCVE"))
                    {
                        bool.TryParse(Parameter["ignoreCVE"], out ignoreCVE);
                    }
                }
                catch (Exception)
                {
                }
                // The helper receives the current result and returns the one used from here on.
                // The alert severity and host-state selections are passed on as raw strings
                // without any parsing here.
                result = funcs.getEngineHealth(host, clientID, clientSecret, engineName, alertSeverity, port, alertVersion, selectedHostStates,activateShield, ignoreCVE, result);
            }
            catch (Exception e)
            {
                // Reached when reading a required parameter fails or the helper throws. In either
                // case the check is reported as Critical rather than Unknown.
                log4.Debug("Enginsight On Premises Health - inititialisation failed", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                result.Message = "--Error: An unknown error has occured during the initialisation of our Enginsight On Premises Health check!";
            }

            // Added on both the success and failure paths, so the "summary" value always mirrors
            // the final state chosen above.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("JSON: " + result.ToString());
            return result;
        }

        public bool no_arguments()
        {
            return isParameterEmpty("host") || isParameterEmpty("clientID") || isParameterEmpty("clientSecret");
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();
            try
            {
                if (no_arguments())
                {
                    // Missing parameters are reported through `setError` rather than by throwing,
                    // so callers always get a `RemoteData` back.
                    remoteData.setError("Not all required parameters are set!");
                }
                else
                {
                    string host = Parameter["host"];
                    string clientID = Parameter["clientID"];
                    string clientSecret = Parameter["clientSecret"];

                    int port = 80;
                    try
                    {
                        if (!isParameterEmpty("port"))
                        {
                            // The same port parsing as in `execute`, with the same fallback to 80,
                            // so the two entry points connect the same way.
                            port = int.Parse(Parameter["port"]);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    Dictionary<string, string> hosts = funcs.getAllHosts(host, port, clientID, clientSecret);

                    // Each host entry is copied over as a key/value pair. If the helper returns
                    // null, `foreach` throws and the catch below reports "Could not read remote
                    // Data".
                    foreach (KeyValuePair<string, string> entry in hosts)
                    {
                        remoteData.addValue(entry.Key, entry.Value);
                    }
                }

            }
            catch (Exception e)
            {
                log4.Debug("RemoteData, error", e);
                remoteData.setError("Could not read remote Data");
            }

            return remoteData;
        }
    }
}
