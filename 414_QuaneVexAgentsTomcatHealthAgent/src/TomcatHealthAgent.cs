/*
 * Exposes the Tomcat health check as an agent. It reads host and credentials from its parameters,
 * along with optional port, memory threshold, thread limit, app selection, scheme and manager
 * path. It applies defaults and hands everything to TomcatHealthFuncs, which fills the shared
 * Result. A separate remote-data path reuses the same URL building and text-list parsing to offer
 * the server's applications as a pick list. That list adds a -NONE- entry, which the check later
 * treats as skipping application checks. Both paths refuse to run unless host, username and
 * password are all set.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;

namespace QuaneVex.Agents.TomcatHealthAgent
{
    [Agent("TomcatHealthAgent", "F39FF911-2672-453D-AE4B-CD15259A15F2", false, Author = "Alex Sample", Version = "1.0", CreateDate = "14.09.2017", Category = "Operating System")]
    public class TomcatHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TomcatHealthAgent));

        /// <summary>
        /// Holds no per-call state, so one instance serves both execute and getRemoteData.
        /// </summary>
        private TomcatHealthFuncs funcs = new TomcatHealthFuncs();

        public override Result execute()
        {
            // The result starts under the key main; every later step only adds values to it or
            // changes its state.
            Result result = new QuaneVex.DataTypes.Agents.Result("main", 100, Guid);
            // Missing required parameters yield Unknown rather than Critical, and no network call
            // is made.
            if (no_arguments())
            {
                result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
                return result;
            }
            try
            {
                string host = base.Parameter["host"];
                string username = base.Parameter["username"];
                string password = base.Parameter["password"];
                // Defaults to 8080; a non-numeric port makes int.Parse throw, which lands in the
                // catch below and reports Critical.
                int port = 8080;
                if (!base.isParameterEmpty("port"))
                {
                    port = int.Parse(base.Parameter["port"]);
                }
                // The default means 10 percent: the part before the pipe is the number, and the
                // percent sign selects percentage mode in the check.
                string minMemFree = "10|%";
                if (!base.isParameterEmpty("minMemFree"))
                {
                    minMemFree = base.Parameter["minMemFree"];
                }
                string selectedApps = String.Empty;
                if (!base.isParameterEmpty("selectedApps"))
                {
                    selectedApps = base.Parameter["selectedApps"];
                }
                // -1 disables the busy-thread comparison entirely.
                int busyThreads = -1;
                if (!base.isParameterEmpty("maxBusyThreads"))
                {
                    busyThreads = int.Parse(base.Parameter["maxBusyThreads"]);
                }
                bool useHTTPS = false;
                if (!base.isParameterEmpty("useHTTPS"))
                {
                    // An unparsable value leaves useHTTPS false, because TryParse sets its out
                    // value to false on failure.
                    bool.TryParse(base.Parameter["useHTTPS"], out useHTTPS);
                }
                string managerName = "manager";
                if (!base.isParameterEmpty("managerName"))
                {
                    managerName = base.Parameter["managerName"];
                }
                result = funcs.getApacheTomcatStatus(host, port, username, password, minMemFree,busyThreads ,selectedApps, useHTTPS, managerName, result);
            }
            catch (Exception e)
            {
                // Parameter parsing failures, such as a non-numeric port or thread limit, end up
                // here and mark the whole check Critical.
                log4.Debug("Tomcat, unknown init error,execute", e);
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.Message = "An unknown error has occured during the initialisation of our Apache Tomcat check";
            }
            // Added on both paths so the summary mirrors the final state, whichever branch set it.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// True when any of the three required parameters is empty; shared by both entry points.
        /// </summary>
        private bool no_arguments()
        {
            return (base.isParameterEmpty("host") ||
                     base.isParameterEmpty("username") ||
                     base.isParameterEmpty("password"));
        }

        /// <summary>
        /// Feeds a selection list in which each application name maps to its status text; the
        /// information argument is not used.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData functionResult = new RemoteData();
            try
            {
                if (no_arguments())
                {
                    functionResult.setError("Please fill out the required parameters first!");
                    return functionResult;
                }
                string host = base.Parameter["host"];
                string username = base.Parameter["username"];
                string password = base.Parameter["password"];
                int port = 8080;
                if (!base.isParameterEmpty("port"))
                {
                    port = int.Parse(base.Parameter["port"]);
                }
                bool useHTTPS = false;
                if (!base.isParameterEmpty("useHTTPS"))
                {
                    bool.TryParse(base.Parameter["useHTTPS"], out useHTTPS);
                }
                string managerName = "manager";
                if (!base.isParameterEmpty("managerName"))
                {
                    managerName = base.Parameter["managerName"];
                }
                // Only the app list URL is needed here; the status XML is not fetched.
                string new_url = funcs.BuildUrl(host, port, useHTTPS, managerName, "apps");
                string appRaw = funcs.getAPIResponse(new_url, username, password);
                List<TomcatApplication> apps = funcs.getTomcatApps(appRaw);
                // Zero parsed applications, including an empty response body, is reported as an
                // error rather than as an empty choice.
                if (apps.Count == 0)
                {
                    functionResult.setError("No Apps found!");
                    return functionResult;
                }
                else
                {
                    foreach (TomcatApplication a in apps)
                    {
                        functionResult.addValue(a.Name, a.Status);
                    }
                    // The -NONE- entry is the value the check looks for to skip application checks
                    // altogether.
                    functionResult.addValue("-NONE-", "");
                }
            }
            catch (Exception e)
            {
                // Any failure, including a second failed HTTP attempt inside getAPIResponse, is
                // returned as the error text rather than thrown.
                functionResult.setError(e.Message);
            }
            return functionResult;
        }
    }
}
