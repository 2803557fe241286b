/*
 * Agent entry point that reads connection settings from its parameters, applies defaults to the
 * optional ones and hands the check to an EnginsightOnPremisesFuncs instance. When host, clientID
 * or clientSecret is empty, execute returns Unknown without contacting the server. Otherwise it
 * appends a "summary" value that mirrors the final state.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;

namespace QuaneVex.Agents.EnginsightOnPremisesvcStatusAgent {
    [Agent("EnginsightOnPremisesvcStatusAgent", "9E8508F6-A821-49C8-8A19-47D98AFCBDCE", true, Version = "6.0.0.0", CreateDate = "04.05.2022", Category = "Network", Author = "Jane Example")]
    public class EnginsightOnPremisesvcStatusAgent : GenericAgent {

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(EnginsightOnPremisesvcStatusAgent));

        public override Result execute() {
            Result result = new Result("main", 101, Guid);

            if (no_arguments()) {
                result.State = ResultState.Unknown;
                return result;
            }

            try {
                string host = Parameter["host"];
                string clientID = Parameter["clientID"];
                string clientSecret = Parameter["clientSecret"];
                // Defaults to 3 days. A value that fails to parse is silently ignored and the
                // default is kept, and -1 disables the age check.
                int alertLastContactInDays = 3;
                try {
                    if (!isParameterEmpty("alertLastContactInDays")) {
                        alertLastContactInDays = Int32.Parse(Parameter["alertLastContactInDays"]);
                    }
                } catch (Exception) { }

                // The default of 80 means the URL is built without a port segment.
                int port = 80;
                try {
                    if (!isParameterEmpty("port")) {
                        port = Int32.Parse(Parameter["port"]);
                    }
                } catch (Exception) { }

                // The Result created above is passed in, filled and returned, so its name and Guid
                // are kept.
                result = funcs.getEngineHealth(host, clientID, clientSecret, alertLastContactInDays, port, result);
            } catch (Exception ex) {
                // Reached, for example, when a parameter lookup throws. The message set here
                // replaces any report text.
                log4.Debug("Enginsight On Premises Health - inititialisation failed",ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                result.Message = "--Error: An unknown error has occured during the initialisation of our Enginsight On Premises Health check!";
            }

            // Added on every path past the early return, so it reflects errors from the check as
            // well as from the catch above.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("JSON: " + result.ToString());
            return result;
        }

        /// <summary>
        /// One helper per agent instance, reused by every execute call along with its report
        /// buffer.
        /// </summary>
        private EnginsightOnPremisesFuncs funcs = new EnginsightOnPremisesFuncs();

        /// <summary>
        /// True as soon as any one of the three required parameters is empty.
        /// </summary>
        public bool no_arguments() {
            return isParameterEmpty("host") || isParameterEmpty("clientID") || isParameterEmpty("clientSecret");
        }

        /// <summary>
        /// Only validates the parameters: it sets an error when they are missing or unreadable, and
        /// otherwise returns the RemoteData as created.
        /// </summary>
        public override RemoteData getRemoteData(string information) {
            RemoteData result = new RemoteData();
            try {
                if (no_arguments()) {
                    result.setError("Not all required parameters are set!");
                } else {
                    var host = Parameter["host"];
                    var clientId = Parameter["clientId"];
                    var clientSecret = Parameter["clientSecret"];
                }
            } catch (Exception ex) {
                log4.Debug("RemoteData, error", ex);
                result.setError("Could not read remote Data");
            }
            return result;
        }
    }
}
