/*
 * Runs a SharePoint health check as a monitoring agent and answers list lookups for remote
 * callers, handing both jobs to one SharepointFuncs helper. execute gathers three optional text
 * parameters, passes them with the agent's Guid, ContainerLink and a starting Result to
 * getSharePointHealth, then adds a summary value. getRemoteData copies the key/value pairs from
 * getListInformation into a RemoteData, or records an error instead.
 */
using Newtonsoft.Json;
using QuaneVex.Agents;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.ServiceProcess;

namespace QuaneVex.Agents.SharePointHealthAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("SharePointHealthAgent", "A6FBE109-38F6-4A8B-8CEE-D47534135AB0", false,
    Author = "Jane Doe", Version = "1.0", CreateDate = "24.03.2014", Category = "Operating System")]
    public class SharePointHealthAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SharePointHealthAgent));
        /// <summary>
        /// A single helper per agent instance, used by both execute and getRemoteData.
        /// </summary>
        SharepointFuncs funcs = new SharepointFuncs();

        public override Result execute()
        {
            // The helper receives this Result and returns the one to use, so if it throws, the
            // catch block marks this original Result as failed.
            Result r = new Result("main", 100, this.Guid);
            try
            {
                // Missing or empty parameters are passed on as empty strings, not null.
                string selectedInstances = string.Empty;
                string selectedServers = string.Empty; ;
                string ignoredDatabases = string.Empty;

                if (!isParameterEmpty("selectedInstances"))
                {
                    selectedInstances = this.Parameter["selectedInstances"];
                }
                if (!isParameterEmpty("selectedServers"))
                {
                    selectedServers = this.Parameter["selectedServers"];
                }
                if (!isParameterEmpty("ignoredDatabases"))
                {
                    ignoredDatabases = this.Parameter["ignoredDatabases"];
                }

                r = funcs.getSharePointHealth(selectedInstances,selectedServers, ignoredDatabases, this.Guid, ContainerLink, r);
            }
            catch (Exception ex)
            {
                log4.Error("SharePoint Health main", ex);
                r.State = ResultState.Error;
                r.addValue("unknownErr", new ResultValue(ResultState.Error));
                r.Message = "Unknown error, Please contact our support under support@helpdesk.example";
            }
            // Added after the try/catch so the summary exists on both paths and mirrors the final
            // state, including Error after an exception.
            ResultValue summary = new ResultValue(r.State);
            r.addValue("summary", summary);
            log4.Debug("RSM:" + r.ToString());
            return r;
        }
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();
            try
            {
                var data = funcs.getListInformation(information,this.Guid,ContainerLink);
                // Setting the error does not return early; the loop below just adds nothing when
                // data is empty.
                if(data.Count == 0)
                {
                    if (information == "servers")
                    {
                        remoteData.setError("No Sharepoint servers found in PowerShell!");
                    }else if (information == "database")
                    {
                        remoteData.setError("No Sharepoint databases found in PowerShell!");
                    }
                    else
                    {
                        // Any information key other than "servers" or "database" falls to this
                        // message.
                        remoteData.setError("No Sharepoint service point instances found in PowerShell!");
                    }
                    
                }
                foreach (var kvp in data)
                {
                    remoteData.addValue(kvp.Key, kvp.Value);
                }               
            }
            catch (Exception ex)
            {
                // Any exception, including one from the lookup itself, becomes the reply's error
                // text.
                remoteData.setError(ex.Message.ToString());
            }
            return remoteData;
        }
    }
}
