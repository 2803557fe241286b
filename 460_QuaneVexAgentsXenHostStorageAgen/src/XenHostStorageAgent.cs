using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using XenAPI;

namespace QuaneVex.Agents.XenHostStorageAgent
{
    [Agent("XenHostStorageAgent", "EA162D1F-2412-4b20-A30F-5B4D0C0C5512", true,
      Author = "Jane Example",
      Version = "1.0",
      CreateDate = "12.08.2011",
      Category = "Operating System")]
    public class XenHostStorageAgent : GenericXenServerAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(XenHostStorageAgent));

        /// <summary>
        /// Requires hostname, username, password and host; without any of them the result is
        /// Unknown and no connection is attempted. The "summary" value always mirrors the final
        /// result state.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            XenAPI.Session session = null;
            // Defaults to port 80 and a 90 percent limit. A port that fails to parse leaves 0
            // here, because int.TryParse zeroes its out argument on failure; the limit stays 90.
            int port = 80;
            int maxUsage = 90;

            if (!isParameterEmpty("port"))
                int.TryParse(Parameter["port"], out port);

            if (!isParameterEmpty("maxStorageUsage"))
                if (!int.TryParse(Parameter["maxStorageUsage"], out maxUsage)) maxUsage = 90;

            string host = string.Empty;
            if (!isParameterEmpty("host"))
                host = Parameter["host"];

            // If the session cannot be created, the state is set to Error but execution continues.
            // getXenHostInfo then runs with a null session, its own catch adds "unknownErr", and
            // destroySession also receives null.
            try
            {
                session = createSession(Parameter["hostname"], port, Parameter["username"], Parameter["password"]);
            }
            catch (Exception e)
            {
                log4.Error("XenHostStorage  session", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }
            XenHostStorageFunctions xenFunc = new XenHostStorageFunctions();

            // getXenHostInfo replaces the result and sets its Message to the per-store report.
            result = xenFunc.getXenHostInfo(session, host, port, maxUsage, result);
            destroySession(session);
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);
            return result;
        }

        /// <summary>
        /// Returns a JSON array of selectable hosts. Every failure is turned into a single entry
        /// with an empty key and the error text as label, so callers always get an array.
        /// </summary>
        public override string getList(string information)
        {
            if (isParameterEmpty("hostname") || isParameterEmpty("username") || isParameterEmpty("password"))
                return "[" +
                    keyLabelToJson("", "Enter url, username and password first")
                    + "]";

            XenAPI.Session session = null;
            int port = 80;

            if (!isParameterEmpty("port"))
                int.TryParse(Parameter["port"], out port);

            try
            {
                session = createSession(Parameter["hostname"], port, Parameter["username"], Parameter["password"]);
            }
            catch (Exception e)
            {
                log4.Error("XenHostStorage getList session", e);
                return "[" +
                    keyLabelToJson("", e.Message) 
                    + "]";
            }

            // The finally block destroys the session only after getListHost succeeds or fails. The
            // early return for a failed login skips it, since no session exists then.
            try
            {
                    return getListHost(session);
            }
            catch (Exception e)
            {
                log4.Error("XenHostStorage getList hosts", e);
                return "[" +
                    keyLabelToJson("", e.Message) 
                    + "]";
            }
            finally
            {
                destroySession(session);
            }
        }

        /// <summary>
        /// Offers one configuration only where the console is detected. A detection exception is
        /// logged and yields an empty list.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> agentList = new List<AgentConfiguration>();
            try
            {
                if (DetectFunctions.isXenCenterInstalled())
                {
                    AgentConfiguration cxs = new AgentConfiguration(this.AgentType, "XenCenter Host Storage", 5);
                    agentList.Add(cxs);
                }
            }
            catch (Exception e)
            {
                log4.Error("XenCenter Host Storage, isInstallable", e);
            }
            return agentList;
        }

        /// <summary>
        /// The "host" parameter is the name_label of the host to inspect.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("hostname") || isParameterEmpty("username") || isParameterEmpty("password") || (isParameterEmpty("host")))
                return true;
            return false;
        }
    }
}
