/*
 * Checks VSS writer health by running "vssadmin list writers", parsing its text output into
 * WriterInfo records, and judging each writer's state and last error. getVSSHealth turns the
 * records into per-writer result values plus a readable message, skipping writers named in an
 * ignore list. getRemoteWriters reuses the same command and parser to produce a name-to-state map.
 * Both depend on the fixed line layout that getVSSWriters expects inside each writer block.
 */
using log4net;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace QuaneVex.Agents.VSSAdminAgent
{
    public class VSSAdminFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VSSAdminAgent));

        /// <summary>
        /// A writer counts as a success only if both its state check and its last-error check pass.
        /// The whole result becomes Error if any kept writer fails, if no writer was parsed, or if
        /// every writer was ignored.
        /// </summary>
        public Result getVSSHealth(string ignoredWriters, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("VSS Admin Overview");
            message.AppendLine("-----------------------------------");
            List<string> ignoredWriterList = new List<string>();
            // Names are later compared exactly against the parsed writer name after double quotes
            // are removed.
            ignoredWriterList = OCCRemoteListParser.parseRemoteList(ignoredWriters);

            try
            {
                // If the process cannot start, this returns "error", which parses to no writers
                // and so ends in "noWriter".
                string commandOutput = ShellExecute("vssadmin", "list writers");
                List<WriterInfo> wInfos = getVSSWriters(commandOutput);
                List<ResultValue> wInfoList = new List<ResultValue>();

                if (wInfos.Count > 0)
                {
                    int succCnt = 0;
                    message.AppendLine("--Writers");
                    foreach (WriterInfo winfo in wInfos)
                    {
                        if (ignoredWriterList.Contains(winfo.Name) == false)
                        {
                            bool hasSucceeded = true;
                            var wInfoVal = new ResultValue(ResultState.Unknown);
                            wInfoVal.addValue("name", winfo.Name);
                            wInfoVal.addValue("id", winfo.Id);
                            wInfoVal.addValue("lastErr", winfo.LastErr);
                            wInfoVal.addValue("stateStr", winfo.State);
                            message.AppendLine("----Name: " + winfo.Name);
                            message.AppendLine("----ID: " + winfo.Id);
                            // Substring test on the state text: only a state containing "[1] Stab"
                            // is OK.
                            if (winfo.State.Contains("[1] Stab") == false)
                            {
                                hasSucceeded = false;
                                wInfoVal.addValue("stateVSS", ResultState.Error);
                                message.AppendLine("----ERROR: State is  " + winfo.State);
                            }
                            else
                            {
                                wInfoVal.addValue("stateVSS", ResultState.Ok);
                                message.AppendLine("----OK: State is  " + winfo.State);
                            }

                            // Accepts both the German and English no-error text; any other
                            // last-error text marks the writer failed.
                            if (winfo.LastErr.Contains("Kein Fehler") || winfo.LastErr.Contains("No error"))
                            {
                                wInfoVal.addValue("lastErrState", ResultState.Ok);
                                message.AppendLine("----OK: " + winfo.LastErr);
                            }
                            else
                            {
                                hasSucceeded = false;
                                wInfoVal.addValue("lastErrState", ResultState.Error);
                                message.AppendLine("----ERROR: Error is  " + winfo.LastErr);
                            }

                            if (hasSucceeded)
                            {
                                succCnt++;
                            }
                            wInfoList.Add(wInfoVal);
                        }
                    }

                    if (wInfoList.Count > 0)
                    {
                        ResultValue wInfoOOVal;
                        // Example: three writers kept and two passing gives succCnt 2, which is
                        // not 3, so the group and the whole result become Error.
                        if (wInfoList.Count == succCnt)
                        {
                            wInfoOOVal = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            wInfoOOVal = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                        }
                        wInfoOOVal.addValue("succCnt", succCnt);

                        // Each kept writer is added under the same "items" key.
                        wInfoList.ForEach(items => wInfoOOVal.addValue("items", items));

                        result.addValue("writerInfo", wInfoOOVal);
                    }
                    else
                    {
                        // Reached when writers were found but all of them were ignored.
                        result.addValue("noWriter", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
                else
                {
                    result.addValue("noWriter", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }
            }
            catch (Exception e)
            {
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                log4.Debug("--ERROR in get VSS Admin Agent: ", e);
            }

            // Set even after an exception, so the message holds whatever lines were built before
            // the failure.
            result.Message = message.ToString();

            return result;
        }

        /// <summary>
        /// Starts the program without a shell or window and reads its standard output until the
        /// stream closes. Standard error is not redirected.
        /// </summary>
        private static string ShellExecute(string path, string args)
        {
            var output = "";
            try
            {
                Process process = new Process();
                ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(path, args);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                process.StartInfo = info;
                process.Start();
                output = process.StandardOutput.ReadToEnd();
            }
            catch (Exception e)
            {
                output = "error";
                log4.Debug("exception while starting process: ", e);
            }
            return output;
        }

        private List<WriterInfo> getVSSWriters(string commandOutput)
        {
            List<WriterInfo> wInfos = new List<WriterInfo>();
            using (var reader = new StringReader(commandOutput))
            {
                WriterInfo wInfo = null;
                string line = "";
                int idx = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    // A blank line resets the counter, so the next block's first line is read as a
                    // name line.
                    if (line == string.Empty)
                    {
                        idx = 0;
                        continue;
                    }
                    if (idx == 0 && line.Contains("name"))
                    {
                        wInfo = new WriterInfo();
                        // Takes the text two characters past the first colon, skipping the colon
                        // and one space. For example, "Writer name: \"X\"" gives "\"X\"", and the
                        // quotes are stripped below.
                        wInfo.Name = line.Substring(line.IndexOf(":") + 2);
                        if (wInfo.Name.Contains("\""))
                        {
                            wInfo.Name = wInfo.Name.Replace("\"", "");
                        }
                    }
                    if (wInfo != null)
                    {
                        if (idx == 1)
                        {
                            wInfo.Id = line.Substring(line.IndexOf(":") + 2);
                            if (wInfo.Id.Contains("{"))
                            {
                                wInfo.Id = wInfo.Id.Replace("{", "").Replace("}", "");
                            }
                        }
                        else if (idx == 3)
                        {
                            wInfo.State = line.Substring(line.IndexOf(":") + 2);
                        }
                        else if (idx == 4)
                        {
                            wInfo.LastErr = line.Substring(line.IndexOf(":") + 2);
                            // Set to -1 so the increment below brings it to 0, ready for the next
                            // writer's name line.
                            idx = -1;
                            wInfos.Add(wInfo);
                            wInfo = new WriterInfo();
                        }
                    }
                    idx++;
                }
            }
            return wInfos;
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate writer name. The empty catch then returns only the
        /// writers added before the duplicate.
        /// </summary>
        public Dictionary<string, string> getRemoteWriters()
        {
            Dictionary<string, string> writers = new Dictionary<string, string>();
            try
            {
                string commandOutput = ShellExecute("vssadmin", "list writers");

                foreach (var winfo in getVSSWriters(commandOutput))
                {
                    // The key is the quote-stripped name and the value is the raw state text.
                    writers.Add(winfo.Name, winfo.State);
                }
            }
            catch (Exception)
            {
            }
            return writers;
        }
    }
}

/// <summary>
/// Holds the four text fields that getVSSWriters extracts from one writer block. Any field the
/// block did not reach stays null.
/// </summary>
public class WriterInfo
{
    private string name;
    private string id;
    private string lastErr;
    private string state;

    public string Name { get => name; set => name = value; }
    public string Id { get => id; set => id = value; }
    public string LastErr { get => lastErr; set => lastErr = value; }
    public string State { get => state; set => state = value; }
}
