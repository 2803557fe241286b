/*
 * Launches a notifier program in the sessions of the listed users to tell them about an upgrade.
 * It passes two quoted arguments: a company name and a contact string, both read from a
 * customer-configuration REST response. doExecute fetches the response first. getCompanyName and
 * getHotline then read fields through getFromResponse and fall back to fixed values, so both
 * arguments are never empty. escapeArgument prepares each value for quoting. A forced run first
 * kills any notifier processes that are already running. Errors are logged, and doExecute returns
 * true whether or not the launch worked.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaneVex.Agents.Patchmanagement2Agent
{
    public class UpgradeTask
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UpgradeTask));

        private string url = "https://config.monitoring.example/2/customer";

        /// <summary>
        /// Reads the key from the "distributor" object when the body has one, and from "customer"
        /// otherwise. It returns empty for a non-OK result or a missing key. If neither object
        /// exists, cust is null, ContainsKey throws, and the catch logs the raw body and falls
        /// through to empty.
        /// </summary>
        private string getFromResponse(IRestResult res, string key)
        {
            if (!res.IsOK)
            {
                return string.Empty;
            }

            try
            {
                JObject body = res.Json;
                JObject cust;
                if (body.ContainsKey("distributor"))
                {
                    cust = (JObject)body["distributor"];
                }
                else
                {
                    cust = (JObject)body["customer"];
                }

                if (cust.ContainsKey(key))
                {
                    return (string)cust[key];
                }
            }
            catch (Exception e)
            {
                log4.Debug("invalid customer information", e);
                log4.Debug(res.Body);
            }

            return string.Empty;
        }

        private string getCompanyName(IRestResult res)
        {
            string companyName = getFromResponse(res, "companyName");

            if (string.IsNullOrEmpty(companyName))
            {
                companyName = "QuaneVex";
            }

            return companyName;
        }

        /// <summary>
        /// Fallback order is phone, then email, then the fixed support address.
        /// </summary>
        private string getHotline(IRestResult res)
        {
            string hotline = getFromResponse(res, "phone");

            if (string.IsNullOrEmpty(hotline))
            {
                hotline = getFromResponse(res, "email");
            }

            if (string.IsNullOrEmpty(hotline))
            {
                hotline = "support@monitoring.example";
            }

            return hotline;
        }

        /// <summary>
        /// Makes the value safe to wrap in double quotes under the usual Windows argument-splitting
        /// rules. The first pass doubles any backslashes before a quote and escapes the quote. The
        /// second pass doubles trailing backslashes so they don't escape the closing quote.
        /// Example: a\"b becomes a\\\"b, which parses back to a\"b; x\ becomes x\\.
        /// </summary>
        private static string escapeArgument(string value)
        {
            string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            return Regex.Replace(escaped, "(\\\\+)$", "$1$1");
        }

        public bool doExecute(IContainerLink link, bool force)
        {
            try
            {
                // The user list is gathered before the REST call. The same list receives the
                // notifier launch.
                List<string> userList = UserByProcess.ListUsers(Environment.MachineName);
                IRestResult res = link.restGet(url, new Dictionary<string, object>());

                var companyName = getCompanyName(res);
                var hotline = getHotline(res);

                StringBuilder sb = new StringBuilder();

                sb.Append(Path.Combine(PathTools.getServicePath(), "QuaneVex.Notifier.exe"));
                sb.Append(" ");

                // Killing open notifiers before a forced run keeps an earlier notice from staying
                // on screen next to the new one.
                if (force)
                {
                    killOpenedNotifierProcs();
                    sb.Append("forceupgrade");
                }
                else
                {
                    sb.Append("upgrade");
                }

                sb.Append(" ");
                sb.AppendFormat("\"{0}\"", escapeArgument(companyName));

                sb.Append(" ");
                sb.AppendFormat("\"{0}\"", escapeArgument(hotline));

                string cmd = sb.ToString();
                log4.DebugFormat("will try to launch cmd command: {0}", cmd);

                ProcessAsUser.Launch(cmd, userList);
            }
            catch (Exception e)
            {
                log4.Error("Could not notify user about reboot", e);
            }

            return true;
        }

        private void killOpenedNotifierProcs()
        {
            try
            {
                // GetProcessesByName matches the process name without the ".exe" extension.
                Process[] procs = Process.GetProcessesByName("QuaneVex.Notifier");
                log4.Debug("--Found notifier procs: " + procs.Length);

                foreach (var p in procs)
                {
                    // Each Kill is caught separately, so one process that can't be ended doesn't
                    // stop the loop over the others.
                    try
                    {
                        p.Kill();
                    }
                    catch (Exception)
                    {
                        //wanted
                    }
                }
            }
            catch (Exception)
            {
                //non issue
            }
        }
    }
}
