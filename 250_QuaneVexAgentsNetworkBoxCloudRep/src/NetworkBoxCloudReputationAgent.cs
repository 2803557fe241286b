/*
 * Agent entry point that reads its configured credentials and ignore list and passes them to
 * NetworkBoxCloudRepFuncs. execute builds the check Result, maps a missing username or password to
 * NOT_CONFIGURED, and stamps a summary value with the final state. getRemoteData fetches the same
 * alerts without the ignore list and returns them as keyed remote data.
 */
namespace QuaneVex.Agents.NetworkBoxCloudReputationAgent {
    using QuaneVex.DataTypes.Agents;
    using QuaneVex.Agent.Generics;
    using QuaneVex.DataTypes.Enums;
    using System;

    using log4net;

    [global::QuaneVex.DataTypes.Agents.AgentAttribute("NetworkBoxCloudReputationAgent", "F0D3A23D-492C-4E79-9CEE-71A5639D64C5", true, Author ="Alex Example", Version = "6.0.0.0", CreateDate = "25.08.2021", Category = "network")]
    public class NetworkBoxCloudReputationAgent : GenericAgent {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetworkBoxCloudReputationAgent));

        /// <summary>
        /// One instance per agent, so the loginError flag inside it is shared by the execute and
        /// getRemoteData calls.
        /// </summary>
        private NetworkBoxCloudRepFuncs funcs = new NetworkBoxCloudRepFuncs();

        /** Executes the agent and all its logic.
               *
               ** @returns result as datatype Result
               *
               */
        public override Result execute() {

            var result = new Result("main", 100, Guid);
            
            // An unconfigured agent returns here, before the summary value is added.
            if (this.no_arguments()) {
                result.State = ResultState.NOT_CONFIGURED;
                return result;
            }
            try {
                // get alle params
                var username = Parameter["username"];
                var password = Parameter["password"];
                // The optional second-account credentials default to empty, and the funcs skip the
                // second query unless both are set.
                var userDarkWeb = "";
                var passDarkWeb = "";
                if (!isParameterEmpty("userDarkWeb")) {
                    userDarkWeb = Parameter["userDarkWeb"];
                }
                if (!isParameterEmpty("passDarkWeb")) {
                    passDarkWeb = Parameter["passDarkWeb"];
                }
                string ignoredIDs = "";
                if (!isParameterEmpty("ignoredIDs")) {
                    ignoredIDs = Parameter["ignoredIDs"];
                }
                result = funcs.getNetworkBoxCloudReputationInfo(username, password, userDarkWeb, passDarkWeb, ignoredIDs, result);
            } catch (Exception e) {
                log4.Error("NetworkBox Cloud Reputation, execute", e);
                result.Message = "--ERROR: An unknown error occured while initalising our NetworkBox Cloud Reputation check!";
                result.State = ResultState.CRITICAL;
                result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
            }

            // Added after both the normal path and the error path, so every configured run carries
            // a summary equal to the final State.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /**
         * Test logic too check if all params are there
         */
        public bool no_arguments() {
            // Only username and password are required; the second account and the ignore list are
            // optional.
            if (isParameterEmpty("username") ||
               isParameterEmpty("password")) {
                return true;
            }
            return false;
        }

        public override RemoteData getRemoteData(string information) {
            RemoteData result = new RemoteData();

            try {
                // get alle params
                var username = Parameter["username"];
                var password = Parameter["password"];
                var userDarkWeb = "";
                var passDarkWeb = "";
                if (!isParameterEmpty("userDarkWeb")) {
                    userDarkWeb = Parameter["userDarkWeb"];
                }
                if (!isParameterEmpty("passDarkWeb")) {
                    passDarkWeb = Parameter["passDarkWeb"];
                }
                // Unlike execute, this path applies no ignore list and never checks the login
                // flag, so an access denial yields an empty list and the "No alerts found!" error.
                var alerts = funcs.getBoxAlerts(username, password);
                if (!String.IsNullOrEmpty(userDarkWeb) && !String.IsNullOrEmpty(passDarkWeb)) {
                    var alertsDarkWeb = funcs.getBoxAlerts(userDarkWeb, passDarkWeb);
                    alerts.AddRange(alertsDarkWeb);
                }
                if (alerts.Count == 0) {
                    result.setError("No alerts found!");
                } else {
                    foreach (var a in alerts) {
                        // Each key is BoxId, then "|-|", then the update time, with the ticket
                        // status as the value; two alerts from the same box with the same update
                        // time share one key.
                        result.addValue(a.BoxId + "|-|" + a.Updated.ToString(), a.Status);
                    }
                }
            } catch(Exception e) {
                log4.Debug("NetworkBox , cloud reputation, getRemoteData", e);
                // Any exception is logged only at debug level and reported with the same text as
                // an empty result.
                result.setError("No alerts found!");
            }



            return result;
        }
    }
}
