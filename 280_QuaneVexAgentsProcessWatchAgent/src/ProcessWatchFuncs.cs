/*
 * Performs the process inspection behind the watch agent. getProcessInformation looks up every
 * instance of one process name and, when a username is given, resolves their owners. It then runs
 * either an absence check or a count comparison and writes the outcome into the caller's Result as
 * measurement values, nested result values, an Error state where needed and a text report in
 * Message. getProcesses groups running processes by name for remote queries. getUsername is a
 * separate WMI owner lookup that quotes the name through escapeWqlString.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Text;
using QuaneVex.Agents.Helpers.Windows.ProcessInfo;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using log4net;

namespace QuaneVex.Agents.ProcessWatchAgent
{
    class ProcessWatchFuncs
    {
        /// <summary>
        /// Logs under the agent class's type, so entries from both classes share one logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProcessWatchAgent));

        /// <summary>
        /// searches the process by name and counts instances
        /// </summary>
        /// <param name="procName">Process name</param>
        /// <param name="procCount">Expected number of process instances</param>
        /// <param name="op">Comparison operator</param>
        /// <param name="reverseCheck">Return true if process is missing</param>
        /// <param name="username">Username, that should run process</param>
        /// <param name="exclusiveUsage">flag, if more than one owner is allowed</param>
        /// <param name="result">agent result, that later is send to portal</param>
        /// <returns>filled agent result</returns>
        public Result getProcessInformation(string procName, int procCount, string op, bool reverseCheck, string username, bool exclusiveUsage, Result result)
        {
            // The report text accumulates here on every path, including the catch, and becomes
            // Message at the end.
            var sb = new StringBuilder();
            sb.AppendLine("Process Overview");
            sb.AppendLine("----------------------------------------------");
            Process[] procs = null;
            try
            {
                // The name is given without the file extension; an empty array means no instance
                // is running.
                procs = System.Diagnostics.Process.GetProcessesByName(procName);

                if (result.MeasurementValues == null)
                {
                    // Created only if the caller supplied none, with pieces as the unit for the
                    // instance count.
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.pieces);
                }

                List<ResultValue> rvList = new List<ResultValue>();
                ResultValue rv = null;
                ResultValue main = null;

                var userStateOk = false;
                // Turns false once an account mismatch is reported, which later forces the
                // top-level entry to Error even though rv itself stays Ok.
                var searchingForOtherUser = true;

                // Keyed by process id but deduplicated by owner, so it keeps the first id seen for
                // each distinct lower-cased owner and Count equals the number of distinct owners.
                Dictionary<int, string> owners = new Dictionary<int, string>();

                // Owners are resolved only when a username is requested; otherwise the dictionary
                // stays empty and no owner lines appear, even in the reverse check.
                if (!string.IsNullOrEmpty(username))
                {
                    foreach (var p in procs)
                    {
                        // Instances that exited after enumeration are skipped, since their owner
                        // can no longer be read.
                        if (!p.HasExited)
                        {
                            var owner = ProcessHelper.getOwner(p.Id);
                            owner = owner.ToLower();
                            if (!owners.ContainsValue(owner))
                            {
                                owners.Add(p.Id, owner);
                            }
                        }
                    }

                    if (owners.ContainsValue(username.ToLower()))
                    {
                        // Exclusive usage demands that the requested user is the only owner;
                        // otherwise any owner set containing them passes. Example: owners {svc,
                        // admin} with username SVC pass when exclusiveUsage is false and fail when
                        // it is true.
                        if (((owners.Count == 1) && (exclusiveUsage)) || ((owners.Count >= 1) && (!exclusiveUsage)))
                        {
                            userStateOk = true;
                        }
                    }
                }

                // Reverse mode ignores procCount, op and the account result; any running instance
                // is an error.
                if (reverseCheck)
                {
                    /*-----------------------------------------
                     * Reverse Process Check
                     * 
                     * -> Checks if the process is NOT running
                     * ----------------------------------------
                     */

                    if (procs.Length == 0)
                    {
                        sb.AppendLine("--OK: Process " + procName + " is not running!");
                        rv = new ResultValue(ResultState.Ok);
                        rv.addValue("notRun", 1);
                    }
                    else
                    {
                        sb.AppendLine("--ERROR: Process " + procName + " is running!");
                        rv = new ResultValue(ResultState.Error);
                        result.State = ResultState.Error;
                        rv.addValue("run", 1);
                    }

                    sb.AppendLine();
                    sb.AppendLine("Process Owners found");
                    sb.AppendLine("------------------------------------------");

                    // In reverse mode the owners are listed only for information, one
                    // procOwnerInfo entry per distinct owner.
                    foreach (var keyValuePair in owners)
                    {
                        sb.AppendLine("--ID: " + keyValuePair.Key + ", Owner: " + keyValuePair.Value);
                        var pV1 = new ResultValue(ResultState.Info);
                        pV1.addValue("id", keyValuePair.Key);
                        pV1.addValue("name", keyValuePair.Value);

                        result.addValue("procOwnerInfo", pV1);
                    }
                }
                else
                {
                    /*----------------------------------------
                     * Normal Process Check 
                     * 
                     * -> Checks if Process runs n-times
                     * ----------------------------------------
                     */

                    if (procCount == -1)
                    {
                        // A missing count means "at least one instance" and overrides any operator
                        // that was supplied.
                        procCount = 1;
                        op = ">=";
                    }

                    bool error = false;

                    // Each case flags an error when "procs.Length op procCount" is false. Example:
                    // op "<" with procCount 3 and three instances gives 3 >= 3, so an error;
                    // unknown operators fall to the equality check.
                    switch (op)
                    {
                        case ">":
                            if (procs.Length <= procCount)
                            {
                                error = true;
                            }
                            break;
                        case "<":
                            if (procs.Length >= procCount)
                            {
                                error = true;
                            }
                            break;
                        case "<=":
                            if (procs.Length > procCount)
                            {
                                error = true;
                            }
                            break;
                        case ">=":
                            if (procs.Length < procCount)
                            {
                                error = true;
                            }
                            break;
                        default:
                            if (procCount != procs.Length)
                            {
                                error = true;
                            }
                            break;
                    }

                    if (error)
                    {
                        rv = new ResultValue(ResultState.Error);
                        result.State = ResultState.Error;

                        // notRun marks the case where the failed check found no instance at all.
                        if (procs.Length == 0)
                        {
                            rv.addValue("notRun", 1);
                        }

                        sb.AppendLine("--ERROR: Process " + procName + " is running " + procs.Length + " times");
                    }
                    else
                    {
                        rv = new ResultValue(ResultState.Ok);
                        sb.AppendLine("--OK: Process " + procName + " is running " + procs.Length + " times");
                    }

                    rv.addValue("count", procs.Length);
                    // Stored as text such as ">=1", built after any defaulting above.
                    rv.addValue("condition", op + procCount);

                    if (!string.IsNullOrEmpty(username))
                    {
                        // A mismatch sets the overall State to Error but leaves rv's own state as
                        // the count check decided it.
                        if (!userStateOk)
                        {
                            sb.AppendLine("--ERROR: Process(es) running under different account!");
                            result.State = ResultState.Error;
                            rv.addValue("userState", ResultState.Error);
                            searchingForOtherUser = false;
                            rv.addValue("isDiffUser", 1);

                            sb.AppendLine();
                            sb.AppendLine("Process Owners found");
                            sb.AppendLine("------------------------------------------");

                            foreach (var keyValuePair in owners)
                            {
                                sb.AppendLine("--ID: " + keyValuePair.Key + ", Owner: " + keyValuePair.Value);
                                var pV2 = new ResultValue(ResultState.Info);
                                pV2.addValue("id", keyValuePair.Key);
                                pV2.addValue("name", keyValuePair.Value);
                                result.addValue("procOwnerInfo", pV2);
                            }
                        }
                        else
                        {
                            rv.addValue("userState", ResultState.Ok);
                            sb.AppendLine("--OK: Process(es) running under '" + username + "' account!");
                        }

                        rv.addValue("user", username);
                    }
                    else
                    {
                        rv.addValue("userState", ResultState.Info);
                    }
                }

                // Records the raw instance count under a key built from the name, in both modes.
                result.MeasurementValues.setValue("Process " + procName, procs.Length);
                rv.addValue("name", procName);

                rvList.Add(rv);
                // The top-level entry wraps rv and is Error if either the count check or the
                // account check failed.
                if ((rv.State == ResultState.Error) || (!searchingForOtherUser))
                {
                    main = new ResultValue(ResultState.Error);
                }
                else
                {
                    main = new ResultValue(ResultState.Ok);
                }

                main.addValue("value", rv);
                result.addValue("procInfo", main);
            }
            catch (Exception e)
            {
                // Reached on failures in the process lookup or owner resolution; the partial
                // report is kept and ends with an error line.
                log4.Error("ProcessWatch, in execute", e);
                result.State = ResultState.Error;
                sb.AppendLine("Could not execute process watch check");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }
            // Set on every path, replacing any message already on the Result.
            result.Message = sb.ToString();

            return result;
        }

        /// <summary>
        /// list all running processes and their instances
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, int> getProcesses()
        {
            Dictionary<string, int> procs = new Dictionary<string, int>();
            try
            {
                var p = System.Diagnostics.Process.GetProcesses();
                foreach (var pro in p)
                {
                    // Processes are grouped by ProcessName, so three instances of one name end as
                    // a single key with value 3.
                    if (!procs.ContainsKey(pro.ProcessName))
                    {
                        procs.Add(pro.ProcessName, 1);
                    }
                    else
                    {
                        var value = procs[pro.ProcessName];
                        value++;
                        procs[pro.ProcessName] = value;
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are only logged; the caller gets whatever was counted before the
                // exception, possibly an empty dictionary.
                log4.Error("ProcWatch, getProcs", e);
            }

            return procs;
        }

        /// <summary>
        /// Returns the username who started the process. Running as admin is required to retrieve other users process username
        /// </summary>
        /// <param name="processName">Name of the process</param>
        /// <returns>Domain\Username</returns>        
        public string getUsername(string processName)
        {
            try
            {
                // Win32_Process Name includes the file extension; escaping keeps embedded quotes
                // and backslashes inside the query's string literal.
                ObjectQuery sq = new ObjectQuery("Select * from Win32_Process Where Name = \"" + escapeWqlString(processName) + "\"");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(sq);
                foreach (ManagementObject oReturn in searcher.Get())
                {
                    string[] OwnerInfo = new string[] { string.Empty, string.Empty };
                    if (Convert.ToInt32(oReturn.InvokeMethod("GetOwner", OwnerInfo)) == 0)
                    {
                        return OwnerInfo[1] + "\\" + OwnerInfo[0];
                    }
                }

                // Returned when no process matches or no owner could be read for any match.
                return "NO OWNER";
            }
            catch (Exception e)
            {
                log4.Debug("Username not available!",e);
                // Query or WMI failures yield a distinct marker and are logged only at debug
                // level.
                return "NOT FOUND";
            }
        }

        private static string escapeWqlString(string value)
        {
            if (value == null)
            {
                return null;
            }
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again: a\b becomes a\\b and a"b becomes a\"b.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
