using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Xml.Serialization;

namespace QuaneVex.Agents.BitLockerStatusAgent
{
    /// <summary>
    /// This agent checks if all volumes in your windows environment are encrypted with bitlocker and if passwords are set. 
    /// </summary>
    [Agent("BitLockerStatusAgent", "19267F59-E0F0-44B4-BFB7-B4C8316C9AFE", true, Author = "John Doe", Version = "6.0.0.0", CreateDate = "08.09.2021", Category = "Operating System")]
    public class BitLockerStatusAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(BitLockerStatusAgent));

        private BitLockerFuncs funcs = new BitLockerFuncs();

        /// <summary>
        /// Executes the main function of this agent which is the check for a status of BitLocker in Windows
        /// </summary>
        /// <returns>
        /// A result object.
        /// </returns>
        public override Result execute()
        {
            // The result starts at state 100 under this agent's Guid; only failures below move it
            // to Critical, so a run with no faults keeps whatever state 100 maps to.
            Result result = new Result("main", 100, this.Guid);

            string ignoredVolumes = string.Empty;
            int minCrypthMethod = -1;
            bool ignUSB = false;

            if (!isParameterEmpty("ignoredVolumes"))
            {
                ignoredVolumes = this.Parameter["ignoredVolumes"];
            }
            if (!isParameterEmpty("minCrypthMethod"))
            {
                // A non-numeric value throws here, outside the try below, so a bad minCrypthMethod
                // fails the whole run instead of producing a Critical result.
                minCrypthMethod = int.Parse(this.Parameter["minCrypthMethod"]);
            }
            if (!isParameterEmpty("ignUSB"))
            {
                // bool.Parse accepts only "true" or "false" (any case); anything else throws
                // before the health check runs.
                ignUSB = bool.Parse(this.Parameter["ignUSB"]);
            }


            //Trying to do the heavy lifting with WMI queries
            try
            {
                // The helper catches its own errors, so this catch only sees failures raised
                // before its inner try, such as parsing the ignored list.
                result = this.funcs.getBitLockerHealth(ignoredVolumes, minCrypthMethod, ignUSB, result);
            }
            catch (Exception e)
            {
                log4.Debug("BitLocker Health - inititialisation failed", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                result.Message = "--Error: An unknown error has occured during the initialisation of our BitLocker Health check!";
            }

            // The summary entry is added after the state is final, so it mirrors the overall state
            // including the catch above.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("JSON: " + result.ToString());
            return result;
        }

        /// <summary>
        /// Gets the remote data.
        /// </summary>
        /// <returns>
        /// A Dictionary containing Key Value pairs of volumes and there current crypting status
        /// </returns>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();
            try
            {
                Dictionary<string, string> allVolumes = new Dictionary<string, string>();
                // getVolumes swallows its own exceptions and returns an empty dictionary, so a
                // failed query surfaces here as "No entries found!" rather than the catch below.
                allVolumes = this.funcs.getVolumes();

                if (allVolumes.Count == 0)
                {
                    data.setError("No entries found!");
                    return data;
                }
                else
                {
                    foreach (KeyValuePair<string, string> kvp in allVolumes)
                    {
                        // Keys are volume names; the helper adds them with Dictionary.Add, so two
                        // volumes with the same name end the listing early.
                        data.addValue(kvp.Key, kvp.Value);
                    }
                    return data;
                }


            }
            catch (Exception e)
            {
                log4.Debug("BitLocker Health Remote Data error", e);
                data.setError(e.Message);
                return data;
            }
        }

        /// <summary>
        /// This method returns no configurations.
        /// </summary>
        /// <returns></returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            return new List<AgentConfiguration>();
        }
    }
}
