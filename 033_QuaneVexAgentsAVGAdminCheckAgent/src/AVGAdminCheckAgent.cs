/*
 * Runs the admin-server health check as an agent. execute reads four optional parameters, keeps a
 * default for each one that is missing, and hands them with a fresh Result to
 * AVGFuncs.getAVGHealth, which fills in that result's values, state and message. Any exception
 * escaping this path is logged and recorded as a critical init error. In both outcomes a summary
 * value carrying the final state is appended before the result is returned.
 */
using System;
using System.Collections.Generic;

using log4net;

using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;

using System.Net.NetworkInformation;
using QuaneVex.Agent.Common.Database;


namespace QuaneVex.Agents.AVGAdminCheckAgent
{
    [AgentAttribute("AVGAdminCheckAgent", "B70CF667-4ED6-49aa-ACFE-F60BF3B09D59", false, Author = "Alex Sample", 
        Version = "1.0.417.0", CreateDate = "23.07.2013", Category = "Operating System")]
    public class AVGAdminCheckAgent : GenericAgent             
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AVGAdminCheckAgent));

        AVGFuncs funcs = new AVGFuncs();

        public override QuaneVex.DataTypes.Agents.Result execute()
        {

            Result result = new Result("main",100,Guid);

            
            try
            {
                // Defaults used when a parameter is absent: server signatures may be 2 days old,
                // client signatures 4 days, and up to 20 percent of clients may be out of date.
                int daysServer = 2, daysClient = 4,failedClients = 20;
                
                try
                {
                    if (!isParameterEmpty("daysClient"))
                    {
                        // A value that is present but not numeric makes TryParse write 0. For
                        // example, daysClient="abc" yields 0, and then every client whose
                        // signature date lies before now counts as out of date.
                        int.TryParse(Parameter["daysClient"], out daysClient);
                    }
                    else
                    {
                        daysClient = 4;
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    if (!isParameterEmpty("daysServer"))
                    {
                        int.TryParse(Parameter["daysServer"], out daysServer);
                    }
                    else
                    {
                        daysServer = 2;
                    }                  
                }
                catch (Exception)
                {
                }

                try
                {
                    if (!isParameterEmpty("failedClients"))
                    {
                        int.TryParse(Parameter["failedClients"], out failedClients);
                    }
                    else
                    {
                        failedClients = 20;
                    }

                }
                catch (Exception)
                {
                }
                
                // Chooses which server timestamp the check reads: true uses the last update check,
                // false the last call. An unparsable value makes TryParse set it to false.
                bool isUpdateProxy = true;

                try
                {
                    if (!isParameterEmpty("isUpdateProxy"))
                    {
                        bool.TryParse(Parameter["isUpdateProxy"], out isUpdateProxy);
                    }

                }
                catch (Exception)
                {
                }
                
                // The returned Result replaces the local one and carries the values and report
                // text built by the health check.
                result = funcs.getAVGHealth(daysServer,daysClient,failedClients,isUpdateProxy,result);
            }
            catch (Exception ex)
            {
                log4.Error("AVG ADMIN Server Agent execute", ex);
                ResultValue resValue = new ResultValue(ResultState.CRITICAL);
                result.addValue("unknownInitError", resValue);
                result.Message = "Unknown error occured during the initialisation of our AVG Admin Server check";
               
            }


            // Added last so that the summary reflects every state change made above, including the
            // error branch.
            ResultValue rvSum = new ResultValue(result.State);
            result.addValue("summary", rvSum);

            return result;

        }

        #region Agent Basics

        public AVGAdminCheckAgent() : base()
        {

        }

        public override string getList(string information)
        {
            // This agent offers no list lookup, so every call throws NotSupportedException.
            throw new NotSupportedException();
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            
            // No configurable sub-checks are offered; an empty list is returned.
            return new List<QuaneVex.Agent.AgentConfiguration>();
        }

        #endregion


    }
}
