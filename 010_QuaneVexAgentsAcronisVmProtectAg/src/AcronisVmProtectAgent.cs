/*
 * Implements a monitoring agent for an Acronis VM protection server. execute reads the connection
 * parameters, an age limit for backups, a list of ignored jobs and a warning switch. It passes
 * them, along with a fresh result, to the shared funcs helper, which returns the checked result.
 * getRemoteData first requires that every connection parameter is present. It then asks the same
 * helper for the server's jobs and returns them as key/value pairs.
 */
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using log4net;

namespace QuaneVex.Agents.AcronisVmProtectAgent
{
    [AgentAttribute("AcronisVmProtectAgent", "ACB34E2E-344E-410e-9D4C-70A39944F474", true, Author = "John Doe", Version = "1.0", CreateDate = "13.06.2013", Category = "Operating System")]
    public class AcronisVmProtectAgent : GenericAgent
    {
        /// <summary>
        /// One helper instance shared by execute and getRemoteData; both route all server work
        /// through it.
        /// </summary>
        private AcronisVmProtectFuncs funcs = new AcronisVmProtectFuncs();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(AcronisVmProtectFuncs));

        public override Result execute()
        {
            // Handed to getAcronisVmProtectResult and replaced by the result it returns.
            Result res = new Result("main", 100, Guid);   
            
            try
            {
               

                string ipOrHost = Parameter["ip"];
                string username = Parameter["username"];
                string pass = Parameter["password"];
                string version = Parameter["productVersion"];
                // Default kept when the parameter is empty or unparsable, e.g. "abc" makes
                // Double.Parse throw, the catch swallows it and the limit stays 8 days.
                double maxDaysWithoutABackup = 8;
                string ignoredJobs = String.Empty;

                try
                {
                    if (!isParameterEmpty("maxDaysWithoutABackup"))
                    {
                        maxDaysWithoutABackup = Double.Parse(Parameter["maxDaysWithoutABackup"]);
                    }
                }
                catch (Exception ex)
                {
                }



                // Passed on as one raw string; absent means an empty string, not null.
                if (!isParameterEmpty("ignoredJobs"))
                {
                    ignoredJobs = Parameter["ignoredJobs"];
                }

                bool ignoreWarnings = false;
                try
                {
                    if (!isParameterEmpty("ignoreAllWarnings"))
                    {
                        // TryParse sets false on text it cannot read, so "yes" leaves warnings not
                        // ignored.
                        Boolean.TryParse(Parameter["ignoreAllWarnings"],out ignoreWarnings);
                    }
                }
                catch (Exception ex)
                {
                }

                
                res =  funcs.getAcronisVmProtectResult(ipOrHost, version, username, pass, maxDaysWithoutABackup,ignoredJobs,ignoreWarnings,res);
            }
            catch (Exception ex)
            {
                // Any failure while reading parameters or running the check lands here and becomes
                // an error state with an unknownErr value.
                log4.Error("AcronisVmProtect action()", ex);
                res.State = ResultState.Error;
                res.Message = "Unknown error occured, please contact support under support@vendor-support.example and provide us with the QuaneVex log files";
                res.addValue("unknownErr",new ResultValue(ResultState.Error));                
            }

            // Added on both the success and the error path, so summary always mirrors the final
            // state.
            ResultValue rv = new ResultValue(res.State);
            res.addValue("summary",rv);           
            return res;
        }

        private bool no_args()
        {
            // True if any of the four parameters needed to reach the server is empty.
            return (isParameterEmpty("ip")) || (isParameterEmpty("username")) || (isParameterEmpty("password")) || (isParameterEmpty("productVersion"));
        }


        public override RemoteData getRemoteData(string information)
        {
            RemoteData res = new RemoteData();         
            try
            {
                if (no_args())
                {
                    res.setError("Arguments missing, we need ip, auth-data and productVersion");
                }
                else
                {

                    string ipOrHost = Parameter["ip"];
                    string username = Parameter["username"];
                    string pass = Parameter["password"];
                    string version = Parameter["productVersion"];

                    try
                    {
                        if (ipOrHost.StartsWith("https://"))
                        {
                            ipOrHost = ipOrHost.Replace("https://", "");
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                    Dictionary<string, string> jobs = funcs.getAcronisJobs(ipOrHost, version, username, pass);

                    // An empty job list is reported as an error, not as an empty result.
                    if (jobs.Count == 0)
                    {
                        res.setError("No jobs found!");
                    }
                    else
                    {

                        foreach (var job in jobs)
                        {
                            // Each job's key and value are copied unchanged into the remote data.
                            res.addValue(job.Key, job.Value);
                        }
                            
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from getAcronisJobs, is reduced to its message.
                res.setError(ex.Message);               
            }

            return res;
        }
    }
}
