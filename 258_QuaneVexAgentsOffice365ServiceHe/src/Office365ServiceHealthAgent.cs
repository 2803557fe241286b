/*
 * Exposes the Office 365 health check as an agent. execute reads the tenant, app and secret
 * parameters, hands them together with the optional ignore list to Office365ServiceFuncs, then
 * adds a summary value. getRemoteData returns the map of service id to status. Both share one
 * Office365ServiceFuncs instance, so its cached token carries over between calls.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.Office365ServiceHealthAgent {
    [Agent("Office365ServiceHealthAgent", "12F15612-741F-4144-931A-4280054FD3C5", true, Author = "Alex Sample", Version = "1.0", CreateDate = "19.03.2021", Category = "Operating System")]
    public class Office365ServiceHealthAgent : GenericAgent {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Office365ServiceHealthAgent));

        private Office365ServiceFuncs funcs = new Office365ServiceFuncs();

        public override QuaneVex.DataTypes.Agents.Result execute() {
            Result output = new Result("main", 100, this.Guid);

            // If any of the three login parameters is missing, the result returns at once with
            // state Unkown, no message and no summary value.
            if (no_arguments()) {
                output.State = ResultState.Unkown;

                return output;
            }
            try {
                var tenantID = this.Parameter["tenantID"];
                var appID = this.Parameter["appID"];
                var clientSecret = this.Parameter["clientSecret"];

                // An absent ignoredServices parameter is passed on as an empty string.
                var ignoredServicesRAW = string.Empty;

                if (!isParameterEmpty("ignoredServices")) {
                    ignoredServicesRAW = this.Parameter["ignoredServices"];
                }

                output = funcs.getOffice365HealthInformation(tenantID, appID, clientSecret, ignoredServicesRAW, output);
            } catch (Exception ex) {
                // Anything thrown while reading parameters or running the check replaces the
                // message and marks the result Critical.
                log4.Debug("Office365ServiceHealthAgent - inititialisation failed", ex);

                output.addValue("unknownInitErr", new ResultValue(ResultState.Critical));

                output.State = ResultState.Critical;
                output.Message = "--Error: An unknown error has occured during the initialisation of our Office365 service check!";
            }

            // The summary mirrors the final state on every path that reaches this line.
            output.addValue("summary", new ResultValue(output.State));

            return output;
        }

        /// <summary>
        /// True when any of the three required login parameters is reported empty.
        /// </summary>
        public bool no_arguments() {
            return isParameterEmpty("tenantID") || isParameterEmpty("appID") || isParameterEmpty("clientSecret");
        }

        public override QuaneVex.DataTypes.Agents.RemoteData getRemoteData(string information) {
            RemoteData output = new RemoteData();
            try {
                if (no_arguments()) {
                    output.setError("Not all required parameters are set!!");
                } else {
                    var tenantID = this.Parameter["tenantID"];
                    var appID = this.Parameter["appID"];
                    var clientSecret = this.Parameter["clientSecret"];


                    Dictionary<string, string> services = funcs.getServicesRemoteData(tenantID, appID, clientSecret);

                    // An empty map covers both a failed login and a Graph call that returned no
                    // services, and both get the same error text.
                    if (services.Count == 0) {
                        output.setError("No services found!");
                    } else {
                        foreach (KeyValuePair<string, string> svc in services) {
                            output.addValue(svc.Key, svc.Value);
                        }
                    }
                }

            } catch (Exception ex) {

                // Exceptions from the token refresh or anywhere else are reported with a generic
                // text and logged at debug level.
                output.setError("Failed to receive service list!");
                log4.Debug("Office365Service Status, remoteData", ex);

            }


            return output;
        }
    }
}
