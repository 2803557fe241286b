/*
 * Reads optional check settings from the agent's parameters, hands them to a shared helper that
 * evaluates storage health into a result, then appends a summary value mirroring that result's
 * state. A second entry point answers remote requests: it acknowledges the message, fetches
 * storage entries through the same helper and copies them into the reply, recording an error when
 * none come back or anything throws.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.WindowsStorageServerAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("WindowsStorageServerAgent", "5FD5518E-6E50-4FE8-8168-A731DB118144", true,
    Author = "Jane Example", Version = "1.0", CreateDate = "07.06.2011", Category = "Operating System")]
    public class WindowsStorageServerAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WindowsStorageServerAgent));

        /// <summary>
        /// One helper instance serves both execute and getRemoteData.
        /// </summary>
        private WinStorageSrvFuncs funcs = new WinStorageSrvFuncs();

        public override Result execute()
        {
            // Created before the try so the catch block and the summary step still have a result
            // to add to.
            Result tmpRSMResult = new Result("main", 101, Guid);
            ResultValue rv;

            try
            {
                //read parameter
                bool checkPrimeordial = false;

                if (!isParameterEmpty("checkPrimeordial"))
                {
                    // TryParse sets the flag to false on unparseable text, so "yes" or "1" leave
                    // the check off.
                    Boolean.TryParse(Parameter["checkPrimeordial"], out checkPrimeordial);
                }

                // An empty string stands for an absent parameter and is passed on to the helper
                // unchanged.
                string usedPools = string.Empty;
                string usedPhysical = string.Empty;
                string usedVirtual = string.Empty;

                if (!isParameterEmpty("usedPools"))
                {
                    usedPools = Parameter["usedPools"];
                }
                if (!isParameterEmpty("usedPhysical"))
                {
                    usedPhysical = Parameter["usedPhysical"];
                }
                if (!isParameterEmpty("usedVirtual"))
                {
                    usedVirtual = Parameter["usedVirtual"];
                }

                bool deactivateStorageCheck = false;
                // Any exception while reading this parameter is swallowed, leaving the flag false
                // so the health check still runs.
                try
                {
                    if (!isParameterEmpty("deactivateStorageCheck"))
                    {
                        Boolean.TryParse(Parameter["deactivateStorageCheck"], out deactivateStorageCheck);
                    }
                }
                catch (Exception)
                { }
                

                // The helper receives the result and returns the one used from here on.
                tmpRSMResult = funcs.getWinStorageSrvHealth(checkPrimeordial, usedPools, usedPhysical, usedVirtual, deactivateStorageCheck, Interval, Guid, ContainerLink, tmpRSMResult);
            }
            catch (Exception ex)
            {
                log4.Error("Windows Storage Server Agent", ex);
                // On failure the result carries an inactive marker and a message instead of health
                // values.
                tmpRSMResult.addValue("unknownErr", new ResultValue(ResultState.inactive));
                tmpRSMResult.Message = "Unknown error occured while initialising Windows Storage Server check";
            }

            // Added after the try/catch, so a summary exists on both the success and the error
            // path.
            rv = new ResultValue(tmpRSMResult.State);
            tmpRSMResult.addValue("summary", rv);

            log4.Debug("RSM: " + tmpRSMResult.ToString());

            return tmpRSMResult;
        }

        public override RemoteData getRemoteData(string information, string messageId)
        {
            RemoteData tmpRemoteData = new RemoteData(600000);

            try
            {
                // Acknowledged before the lookup, so it is sent even if fetching storages later
                // fails.
                ContainerLink.ackMessageProcessing(messageId, Guid, tmpRemoteData);
                Dictionary<string, string> dicStorages = new Dictionary<string, string>();
                dicStorages = funcs.getStorages(information, Guid, ContainerLink);

                // An empty lookup is reported as an error rather than as a reply with no values.
                if (dicStorages.Count <= 0)
                {
                    tmpRemoteData.setError("No entries found");
                }
                else
                {
                    foreach (KeyValuePair<string, string> key in dicStorages)
                    {
                        tmpRemoteData.addValue(key.Key, key.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Exchange Queue getRemoteData", ex);
                tmpRemoteData.setError(ex.Message.ToString());
            }

            // Reached on every path, after either values or an error have been set.
            tmpRemoteData.finished();

            return tmpRemoteData;
        }
    }
}
