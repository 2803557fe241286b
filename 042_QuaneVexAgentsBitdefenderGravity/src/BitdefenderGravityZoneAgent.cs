/*
 * Runs an account health check as a pluggable agent. execute reads the API key plus optional
 * threshold and domain parameters, falls back to defaults for the missing ones, and passes them
 * with a result object to a helper that does the query and fills in that result. Without an API
 * key the check reports NotImplemented and stops. Any exception during setup or the query marks
 * the result Critical. Each run past the key check ends with a summary value that carries the
 * final state.
 */
using System;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using log4net;
using RestSharp;
using RestSharp.Authenticators;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.BitdefenderGravityZoneAgent
{
    [QuaneVex.DataTypes.Agents.Agent("BitdefenderGravityZoneAgent", "C3155053-1E6E-4C9F-8B2B-141369D38A8F",
                true, Author = "Jane Doe, John Roe", Version = "1.0", CreateDate = "21.08.2008", Category = "Network")]
    public class BitdefenderGravityZoneAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(BitdefenderGravityZoneAgent));
        /// <summary>
        /// Helper whose getBitdefenderGravityData call receives every setting and returns the
        /// filled result.
        /// </summary>
        private BitdefenderGravityZoneFuncs funcs = new BitdefenderGravityZoneFuncs();

        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            QuaneVex.DataTypes.Agents.Result result = new QuaneVex.DataTypes.Agents.Result("main", 100, base.Guid);

            // Define default values
            int daysAllowedBehindClient = 4;
            int    daysAllowedBehindServer = 2;            
            int percentFailed = 25;
            int maxDaysLicense = 5;
            string domain = "cloudgz.gravityzone.bitdefender.com";      
            if (no_arguments())
            {
                result.State = ResultState.NotImplemented;
                return result;
            }
            try
            {
                if (!isParameterEmpty("maxDaysLicense"))
                {
                    // int.TryParse sets the out variable to 0 when the text is not a whole number,
                    // so a value such as "abc" yields 0 rather than the default of 5. The same
                    // applies to the other numeric parameters.
                    int.TryParse(Parameter["maxDaysLicense"], out maxDaysLicense);
                }
                if (!isParameterEmpty("percentFailed"))
                {
                    int.TryParse(Parameter["percentFailed"], out percentFailed);
                }                            
                if (!isParameterEmpty("daysClient"))
                {
                    int.TryParse(Parameter["daysClient"], out daysAllowedBehindClient);
                }
                else
                {
                    daysAllowedBehindClient = 4;
                }
                if (!isParameterEmpty("daysServer"))
                {
                    int.TryParse(Parameter["daysServer"], out daysAllowedBehindServer);
                }
                else
                {
                    daysAllowedBehindServer = 2;
                }
                // A failure while reading the domain parameter is swallowed here, so the default
                // host stays in use and the check still runs.
                try
                {
                    if (!isParameterEmpty("domain"))
                    {
                        domain = Parameter["domain"];
                    }
                }
                catch { }
                // The key is non-empty here because no_arguments already returned early otherwise.
                string Key = Parameter["apiKey"];
                // The helper's return value replaces result, so the state it sets flows into the
                // summary below.
                result = funcs.getBitdefenderGravityData(Key, daysAllowedBehindServer, daysAllowedBehindClient, percentFailed, maxDaysLicense,domain, result);
            }
            catch (Exception ex)
            {
                // Any failure in parsing or in the helper lands here. It overrides the outcome
                // with a Critical state and an unknownInitErr marker.
                log4.Error("Bitdefender Gravity Zone Agent action", ex);
                result.Message = "An unknown error occured during the initialisation of our Bitdefender Gravity Zone check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }
            // Reached on both the normal and the error path, so the summary always mirrors the
            // final result.State. The early NotImplemented return skips it.
            ResultValue resultValue = new ResultValue(result.State);
            result.addValue("summary", resultValue);
            return result;
        }

        /// <summary>
        /// Only the API key is mandatory; every other parameter has a default.
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("apiKey") ;
        }

        public override RemoteData getRemoteData(string information)
        {
            // Returns an empty RemoteData whatever the information argument holds.
            RemoteData remote = new RemoteData();
            return remote;
        }

    }
}
