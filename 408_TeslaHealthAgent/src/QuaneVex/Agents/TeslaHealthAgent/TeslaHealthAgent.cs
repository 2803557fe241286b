/*
 * Agent entry point that reads its settings from Parameter, runs the health check through
 * TeslaFuncs and offers the account's vehicle list as remote data. execute checks and converts the
 * parameters, hands its Result to getTeslaStatusInfo, and then appends a "summary" value that
 * mirrors the final state. getRemoteData needs only email and password.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;


namespace QuaneVex.Agents.TeslaHealthAgent
{
    [AgentAttribute("TeslaHealthAgent", "7296787E-7DEC-425F-9C08-56B56FD0C0F7", true, Author = "Alex Example", Version = "1.0", CreateDate = "16.12.2020", Category = "Network")]
    public class TeslaHealthAgent : GenericAgent
    {
        /// <summary>
        /// One instance per agent, used by both execute and getRemoteData.
        /// </summary>
        TeslaFuncs funcs = new TeslaFuncs();

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(TeslaHealthAgent));

        public override Result execute()
        {
            Result result = new Result("main", 101, this.Guid);
            // If email, password or minBatteryLevel is missing, the result returns UNKNOWN with no
            // "summary".
            if (no_arguments())
            {
                result.State = ResultState.UNKNOWN;
                return result;
            }

            try
            {
                String email = this.Parameter["email"];
                String password = this.Parameter["password"];
                // Int32.Parse throws on non-numeric text; the catch below turns that into ERROR.
                int minBatteryLevel = Int32.Parse(this.Parameter["minBatteryLevel"]);
                String selectedVehicles = string.Empty;
                if (!isParameterEmpty("selectedVehicles"))
                {
                    selectedVehicles = this.Parameter["selectedVehicles"];
                }

                // -1 tells the check to skip speed grading; it is replaced only when maxSpeed is
                // given.
                int maxSpeedLimit = -1;
                if (!isParameterEmpty("maxSpeed"))
                {
                    maxSpeedLimit = Int32.Parse(this.Parameter["maxSpeed"]);
                }

                bool showLocation = true;
                if (!isParameterEmpty("showLocation"))
                {
                    // TryParse sets showLocation to false on unparsable text, so a value like
                    // "yes" turns the location off.
                    Boolean.TryParse(this.Parameter["showLocation"], out showLocation);
                }


                result = funcs.getTeslaStatusInfo(email, password, selectedVehicles, minBatteryLevel, maxSpeedLimit, showLocation, result);

            }
            catch (Exception ex)
            {
                log4.Debug("TeslaAgent, execute", ex);
                result.State = ResultState.ERROR;
                // This replaces Message, so no partial report survives this path.
                result.Message = "An unknown error has occured during the initialisation of our Tesla Health check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }

            // Added on every path except the early UNKNOWN return.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        public bool no_arguments()
        {
            return isParameterEmpty("email") || isParameterEmpty("password") ||
                isParameterEmpty("minBatteryLevel");
        }

        /// <summary>
        /// Listing vehicles needs no battery threshold, so only credentials are required.
        /// </summary>
        public bool no_arguments_remote()
        {
            return isParameterEmpty("email") || isParameterEmpty("password");
        }

        /// <summary>
        /// Returns the available vehicles of the given account as remote data.
        /// </summary>
        /// <param name="information">Requested information.</param>
        /// <returns>Remote data.</returns>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();

            try
            {


                if (no_arguments_remote())
                {
                    data.setError("Not all parameters are filled out!");
                }
                else
                {

                    String email = this.Parameter["email"];
                    String password = this.Parameter["password"];

                    // Get available data via api
                    Dictionary<string, string> availVehicles = funcs.getAllVehicles(email, password);

                    // An empty dictionary covers login failure, an API exception and an account
                    // without vehicles, and all of them give the same message.
                    if (availVehicles.Count == 0)
                    {
                        data.setError("No vehicles found!");
                    }
                    else
                    {

                        // Show availability as values in occ
                        foreach (KeyValuePair<string, string> item in availVehicles)
                        {
                            // Each key is "DisplayName|-|Id", the same format the selection uses,
                            // and each value is the vehicle's state string.
                            data.addValue(item.Key, item.Value);
                        }


                    }
                }


            }
            catch (Exception ex)
            {
                log4.Debug("Tesla remote vehicles", ex);
                data.setError("No vehicles found!");
            }

            return data;
        }

    }

}
