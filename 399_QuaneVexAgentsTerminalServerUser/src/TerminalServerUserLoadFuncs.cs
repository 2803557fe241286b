/*
 * Runs an embedded PowerShell script through the container link, waits for it, and turns its JSON
 * output into a session load check for one selected Remote Desktop collection.
 * getTerminalServerUserLoadInfo builds TerminalServerFarm and TerminalServer objects from the
 * script's user list, compares each server's session count with the farm average, and writes
 * states, measurement values and a text report into the Result it is given. getTerminalCollections
 * runs a second embedded script directly and returns collection names mapped to user counts,
 * throwing when the script fails. The emptyCount field keeps state between calls, so empty output
 * is tolerated twice in a row before processing goes on.
 */
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using System;
using System.Text;
using System.Threading;
using log4net;
using System.Reflection;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.TerminalServerUserLoadAgent
{
    /// <summary>
    /// This class is used to work with the data retrieved by the Terminal Server User Load of a specific RD collection in general.
    /// </summary>
    public class TerminalServerUserLoadFuncs
    {
        /// <summary>
        /// Counts the retried if nothing came from powershell
        /// </summary>
        private int emptyCount = 0;

        /// <summary>
        /// The logger is keyed to the agent type, so entries from these helpers show up under the
        /// agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerminalServerUserLoadAgent));

        /// <summary>
        /// Fills the given Result with states, values, per-server measurement values and a report
        /// message, and returns it. The early returns for a queue error or tolerated empty output
        /// leave State at unknown and do not set Message.
        /// </summary>
        public Result getTerminalServerUserLoadInfo(string selectedFarm, int minUserCnt, int maxDeviationInPerc, string agentGUID, IContainerLink link, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Terminal Server Farm Overview");
            sb.AppendLine("-------------------------------------------------------");
            // The count unit fits the per-server session counts set further down. A farm with zero
            // sessions gets no measurement values.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.cnt);
            try
            {
                // The script is read from a resource embedded in this assembly. An empty argument
                // dictionary is passed, so the script gets no named arguments.
                byte[] script = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.TerminalServerUserLoadAgent.RDPCollectionUserInfo.ps1"));
                Dictionary<string, object> namedArgs = new Dictionary<string, object>();
                QuaneVex.DataTypes.PowerShell.PSInitArgs psinit = new DataTypes.PowerShell.PSInitArgs();
                PSResult psResult = new PSResult();
                // The wait event has to exist before the script is queued, because the code waits
                // on it below when the returned state is Queued.
                psResult.WaitEvent = new ManualResetEvent(false);
                psResult.TimeoutInMinutes = 5;
                // Processing continues on the PSResult returned here, not on the one that was
                // passed in.
                psResult = link.EnqueuePowerShell(agentGUID, script, namedArgs, psinit, ShellType.CORE_5_1, psResult);
                if (psResult.CurrentState == QueueStatus.ERROR)
                {
                    result.State = ResultState.unknown;
                    return result;
                }
                // Any returned state other than ERROR or Queued goes to the final else branch and
                // is reported as missing PowerShell data.
                if (psResult.CurrentState == QueueStatus.Queued)
                {
                    // The wait is 20 * 60 * 1000 = 1,200,000 ms, which is 20 minutes, well above
                    // the 5-minute script timeout set above. A timed-out wait is recorded as
                    // TIMEOUT so that it is handled by the check below.
                    if (WaitHandle.WaitAny(new WaitHandle[] { psResult.WaitEvent }, 20 * 60 * 1000) == WaitHandle.WaitTimeout)
                    {
                        log4.Debug(" Timeout waitOne");
                        psResult.CurrentState = QueueStatus.TIMEOUT;
                    }

                    // if timeoutSchedule has elapsed
                    if (psResult.CurrentState == QueueStatus.TIMEOUT)
                    {
                        result.State = ResultState.error;
                        sb.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                        result.addValue("timeOutScript", new ResultValue(ResultState.error));
                    }
                    else
                    {
                        string jsonResult = psResult.Result;
                        if (string.IsNullOrEmpty(jsonResult))
                        {
                            // emptyCount is kept across calls on the same instance. The first two
                            // empty results in a row return unknown, and a third goes on to error
                            // checking with the empty text. Any non-empty result resets the
                            // counter.
                            if (emptyCount <= 1)
                            {
                                emptyCount++;
                                result.State = ResultState.unknown;
                                return result;
                            }
                        }
                        else
                        {
                            emptyCount = 0;
                        }
                        // getErrorMsg hands back the Result at index 0 and the StringBuilder at
                        // index 1. Both are reassigned, so the rest of the method works on
                        // whatever objects it returned.
                        object[] errorState = PScriptFuncs.getErrorMsg(jsonResult, result, sb);
                        result = (Result)errorState[0];
                        sb = (StringBuilder)errorState[1];

                        // Parsing runs only if the error check left the state at ok. Otherwise the
                        // Result and message from getErrorMsg are returned as they are.
                        if (result.State == ResultState.ok)
                        {
                            try
                            {
                                var simpleObject = PowerShellAPI.convertJSONToSimpleObject(jsonResult);

                                if (simpleObject == null)
                                {
                                    result.State = ResultState.error;
                                    result.addValue("exPSError", new ResultValue(ResultState.error));
                                    sb.AppendLine("--No information via powershell available!!");
                                }
                                else
                                {
                                    // The script output is expected to hold an "rdpSessColl"
                                    // array. Each entry carries a "Name" and a "users" array, and
                                    // each user carries "ts" (server) and "username". A missing or
                                    // differently typed key makes a cast fail, which the
                                    // psProcessErr catch below turns into an error.
                                    var jsonDecode = JObject.Parse(simpleObject.extraData.ToJsonString());

                                    var tsSessColl = (JArray)jsonDecode["rdpSessColl"];

                                    TerminalServerFarm sessFullColl = null;

                                    // Only the first collection whose name matches selectedFarm is
                                    // used, because the loop breaks after building it.
                                    // Non-matching collections are skipped without being read
                                    // further.
                                    foreach (JToken item in tsSessColl)
                                    {
                                        JObject tsObj = (JObject)item;
                                        string collName = ((JValue)tsObj["Name"]).Value.ToString();

                                        if (collName != selectedFarm)
                                        {
                                            continue;
                                        }
                                        sessFullColl = new TerminalServerFarm();
                                        sessFullColl.Name = collName;
                                        var users = (JArray)tsObj["users"];
                                        // The total is the number of user entries, so it always
                                        // equals the sum of the per-server session list lengths
                                        // built below.
                                        sessFullColl.TotalSessionCnt = users.Count;
                                        foreach (JToken user in users)
                                        {
                                            JObject userObj = (JObject)user;

                                            string serverName = ((JValue)userObj["ts"]).Value.ToString();
                                            string username = ((JValue)userObj["username"]).Value.ToString();

                                            // Users are grouped by their server name. A server
                                            // enters the dictionary only when it has at least one
                                            // user, so no server is ever listed with zero
                                            // sessions.
                                            if (sessFullColl.Servers.ContainsKey(serverName))
                                            {
                                                sessFullColl.Servers[serverName].UserSessions.Add(username);
                                            }
                                            else
                                            {
                                                TerminalServer terminalServer = new TerminalServer();
                                                terminalServer.Name = serverName;
                                                // A fresh list is set with the first user, replacing
                                                // the default empty list.
                                                terminalServer.UserSessions = new List<string> { username };

                                                sessFullColl.Servers.Add(serverName, terminalServer);
                                            }
                                        }

                                        break;
                                    }

                                    // A null farm means no collection in the output matched the
                                    // configured name.
                                    if (sessFullColl == null)
                                    {
                                        result.State = ResultState.error;

                                        result.addValue("selFarmNotFnd", new ResultValue(ResultState.error));
                                        sb.AppendLine("--ERROR: The selected terminal server farm could not be found! Please validate your settings!");
                                    }
                                    else
                                    {
                                        sb.AppendLine("--Selected farm: " + sessFullColl.Name);


                                        int succCnt = 0;
                                        ResultValue farmOv = null;
                                        double avgSessCnt = 0;
                                        // With zero sessions the farm is only marked with a
                                        // notice. The result state stays as it is, and no farmOV
                                        // value or measurement values are added.
                                        if (sessFullColl.TotalSessionCnt == 0)
                                        {
                                            sb.AppendLine("-----INFO: No user sessions found!!");
                                            result.addValue("noSess", new ResultValue(DataTypes.Agents.ResultState.notice));
                                        }
                                        else
                                        {
                                            // Math.Round to 0 digits uses round-half-to-even. For
                                            // example, 10 sessions on 4 servers gives 2.5, which
                                            // becomes 2. Every listed server has at least one
                                            // user, so the average is at least 1 and the division
                                            // below never divides by zero.
                                            avgSessCnt = Math.Round((double)sessFullColl.TotalSessionCnt / (double)sessFullColl.Servers.Count, 0);

                                            var items = new List<ResultValue>();
                                            foreach (var tsSession in sessFullColl.Servers)
                                            {
                                                ResultValue ts = null;
                                                int data = tsSession.Value.UserSessions.Count;
                                                // The deviation is an absolute percentage to one
                                                // decimal place, so overloaded and underloaded
                                                // servers are treated alike. For example, with an
                                                // average of 4, a server with 6 sessions gives
                                                // |(6-4)/4*100| = 50.0, and one with 2 sessions also
                                                // gives 50.0.
                                                double deviation = Math.Abs(Math.Round(((data - avgSessCnt) / avgSessCnt) * 100, 1));

                                                // Only servers with more sessions than minUserCnt
                                                // are judged. For example, with minUserCnt 5, a
                                                // server with 6 sessions at 50.0% deviation and a
                                                // limit of 40 becomes an error, while a server with
                                                // 5 sessions is always a notice and counts as a
                                                // success.
                                                if (data > minUserCnt)
                                                {
                                                    if (deviation > maxDeviationInPerc)
                                                    {
                                                        ts = new ResultValue(ResultState.error);
                                                        // One server outside the limit marks the whole
                                                        // result as error, even if every other server
                                                        // passes.
                                                        result.State = ResultState.error;
                                                        sb.AppendLine("-----ERROR: TS " + tsSession.Key + " has a deviation of " + deviation.ToString() + " % to the average!");
                                                    }
                                                    else
                                                    {
                                                        succCnt++;
                                                        ts = new ResultValue(DataTypes.Agents.ResultState.ok);
                                                        sb.AppendLine("-----OK: TS " + tsSession.Key + " has a deviation of " + deviation.ToString() + " % to the average!");
                                                    }
                                                }
                                                else
                                                {
                                                    succCnt++;
                                                    ts = new ResultValue(DataTypes.Agents.ResultState.notice);
                                                    sb.AppendLine("-----INFO: TS " + tsSession.Key + " has a deviation of " + deviation.ToString() + " % to the average!");
                                                }
                                                sb.AppendLine("---------Session count: " + tsSession.Value.UserSessions.Count.ToString());
                                                ts.addValue("name", tsSession.Key);
                                                ts.addValue("sessCnt", tsSession.Value.UserSessions.Count);
                                                ts.addValue("deviation", deviation);
                                                items.Add(ts);
                                                sb.AppendLine();
                                                result.MeasurementValues.setValue(tsSession.Key, tsSession.Value.UserSessions.Count);
                                            }

                                            // The farm is ok only if every server was either
                                            // within the deviation limit or at or below the
                                            // minimum user count.
                                            if (succCnt == sessFullColl.Servers.Count)
                                            {
                                                farmOv = new ResultValue(ResultState.ok);
                                            }
                                            else
                                            {
                                                result.State = ResultState.error;
                                                farmOv = new ResultValue(ResultState.error);
                                            }

                                            farmOv.addValue("succCnt", succCnt);
                                            farmOv.addValue("avgSessCnt", avgSessCnt);
                                            // Each server's value is added under the same "items"
                                            // key on the farm overview, in dictionary iteration
                                            // order.
                                            items.ForEach(x => {
                                                farmOv.addValue("items", x);

                                            });
                                            result.addValue("farmOV", farmOv);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Catches failures while parsing or evaluating the JSON, such as
                                // missing keys or wrong token types, and reports them as
                                // psProcessErr instead of exPSError.
                                log4.Error("Terminal Server User load  powershell handle api results", ex);
                                sb.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.error;
                                result.addValue("psProcessErr", new ResultValue(ResultState.error));
                            }
                        }
                    }
                }
                else
                {
                    log4.Debug("Queue State is: " + psResult.CurrentState.ToString());
                    result.State = ResultState.error;
                    result.addValue("exPSError", new ResultValue(ResultState.error));
                    sb.AppendLine("--No information via powershell available!!");
                }
            }
            catch (Exception ex)
            {
                log4.Error("Terminal Server User Load in powerShell funcs", ex);
                result.State = ResultState.error;
                result.addValue("exPSError", new ResultValue(ResultState.error));
                sb.AppendLine("--No information via powershell available!!");
            }
            // The report built so far becomes the message on every path that reaches the end,
            // including timeouts and errors.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Returns each collection name mapped to its user count as text. Unlike the load check,
        /// this method throws when the script fails, which leaves the calling agent to turn that
        /// into a remote-data error.
        /// </summary>
        public Dictionary<string, string> getTerminalCollections(IContainerLink link, string agentGUID)
        {
            Dictionary<string, string> results = new Dictionary<string, string>();

            byte[] scriptBytes =
                StreamTools.convertStreamToByteArray(
                    Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.TerminalServerUserLoadAgent.RDPCollectionUserInfo_getList.ps1"));

            PSResult psResult = new PSResult();
            // DirectPowerShell is used here without a wait event, and only the FINISHED state
            // counts as success afterwards.
            psResult = link.DirectPowerShell(agentGUID, scriptBytes, new Dictionary<string, object>(), psResult);
            if (psResult.CurrentState != DataTypes.PowerShell.QueueStatus.FINISHED)
            {
                log4.Error("TerminalServerUserLoad getRemoteData failed PSResult, " + psResult.Result);
                throw new Exception("Could not read information from powershell");
            }
            else
            {
                // A throwaway Result is passed only so that getErrorMsg can run. Its state is
                // ignored, and only the text it appends is checked.
                var emptyRes = new Result("", -1, "");

                StringBuilder _sb = new StringBuilder();
                object[] errorState = PScriptFuncs.getErrorMsg(psResult.Result, emptyRes, _sb);
                emptyRes = (Result)errorState[0];
                _sb = (StringBuilder)errorState[1];

                var errorStr = _sb.ToString();
                // Any text written by getErrorMsg is treated as a failure and thrown as the
                // exception message.
                if(errorStr != string.Empty)
                {
                    throw new Exception(errorStr);
                }


                var simpleObject = PowerShellAPI.convertJSONToSimpleObject(psResult.Result);
                // A null parsed object yields an empty dictionary, which the agent reports as no
                // farms found.
                if (simpleObject != null)
                {
                    var jsonDecode = JObject.Parse(simpleObject.extraData.ToJsonString());
                    var tsSessColl = (JArray)jsonDecode["rdpSessColl"];

                    foreach (JToken item in tsSessColl)
                    {
                        JObject tsObj = (JObject)item;
                        string collName = ((JValue)tsObj["Name"]).Value.ToString();
                        string userCnt = ((JValue)tsObj["UserCnt"]).Value.ToString();
                        // If a collection name appears more than once, only its first user count
                        // is kept.
                        if (!results.ContainsKey(collName)){
                            results.Add(collName, userCnt);
                        }                       
                    }
                }

            }
            return results;
        }
    }
}
