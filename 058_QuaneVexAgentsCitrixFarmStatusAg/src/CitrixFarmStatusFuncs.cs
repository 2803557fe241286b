/*
 * Runs the qfarm command with /load, parses its column output into per-farm load and logon-state
 * values, and grades them against a threshold. getCitrixFarmStatusV2 builds a text report in a
 * StringBuilder, and that report becomes the Result message. The same method adds structured
 * ResultValues and sets the Result state to Error for any failing step or farm. getFarms runs the
 * same command and column parsing to return a name-to-load map without grading. Both methods catch
 * exceptions themselves, log them and return what they have built so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes;
using log4net;
using System.Diagnostics;
using System.IO;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers.OCC;

namespace QuaneVex.Agents.CitrixFarmStatusAgent
{
    class CitrixFarmStatusFuncs
    {
        /// <summary>
        /// Both methods start qfarm with this argument, and the column parsing below depends on the
        /// layout of its output.
        /// </summary>
        private const string CMD_PARAM = @"/load";
        private const string CMD_EXE = "qfarm";

        /// <summary>
        /// The logger is keyed to the agent class, so messages from this helper appear under the
        /// agent's log name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(CitrixFarmStatusAgent));

        #region funcs
        public Result getCitrixFarmStatusV2(int maxUsage, string ignoreFarmsRaw, Result result)
        {
            StringBuilder csv = new StringBuilder();

            try
            {
                csv.AppendLine("Citrix Farm Overview");
                csv.AppendLine("------------------------------------");
                // The threshold is stored as the result's measurement value even when the run
                // later fails.
                result.MeasurementValues = new MeasurementValues(maxUsage, MeasurementUnit.Number);

                // Farms named in this list are left out of grading, matched exactly against the
                // trimmed first column of each row.
                List<String> ignoreFarms = OCCRemoteListParser.parseRemoteList(ignoreFarmsRaw);

                string output = string.Empty;

                try
                {
                    ProcessStartInfo processInfo = new ProcessStartInfo(CMD_EXE, CMD_PARAM);
                    processInfo.CreateNoWindow = true;
                    processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    processInfo.UseShellExecute = false;
                    processInfo.RedirectStandardOutput = true;

                    Process process = new Process();
                    process.StartInfo = processInfo;
                    process.Start();
                    // The output is read while waiting, so a large output cannot fill the pipe.
                    // After 15 seconds the process is killed, so the read ends.
                    var readTask = process.StandardOutput.ReadToEndAsync();
                    if (!process.WaitForExit(15000))
                    {
                        process.Kill();
                    }
                    output = readTask.Result;
                }
                catch (Exception e)
                {
                    // If qfarm cannot be started, Start throws, and the Error state set here makes
                    // the parsing step below skip.
                    log4.Error("CitrixFarm, funcs, qfarm-error", e);
                    csv.AppendLine("An error occured during the execution of our Citrix Farm check - Please check if qfarm is installed");
                    result.addValue("qfarmErr", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }

                // Parsing runs only while the state is still OK, so a failed qfarm run above skips
                // it.
                if (result.State == ResultState.OK)
                {
                    bool withoutTime = false;
                    bool gotMess = false;

                    // Output without a dashed separator line, empty output included, is treated as
                    // having no farm data and goes to the else branch.
                    if (output.Contains(@"-------"))
                    {
                        //parse output

                        csv.AppendLine("--Info: Treshold is: " + maxUsage);
                        List<ResultValue> resposeTimes = new List<ResultValue>();

                        int farmCount = 0;

                        using (StringReader reader = new StringReader(output))
                        {
                            string line = string.Empty;

                            while ((line = reader.ReadLine()) != null)
                            {
                                bool itemOk = true;

                                if (line.Contains(@"----") || line.Trim() == string.Empty)
                                {
                                    continue;
                                }
                                else if (line.Contains(@"Serverlast") || line.Contains(@"Server Load"))
                                {
                                    // A header containing "Last.dross.last" or "Load Throttling
                                    // Load" marks the layout that has a fourth message column. Any
                                    // other header containing "Serverlast" or "Server Load" sets
                                    // withoutTime, so later rows are read without that column.
                                    if (line.Contains(@"Last.dross.last") || line.Contains(@"Load Throttling Load"))
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        withoutTime = true;
                                        continue;
                                    }
                                }

                                // Repeatedly halving runs of four spaces leaves column gaps of two
                                // or three spaces, while single spaces inside a name survive;
                                // "SRV01" followed by eight spaces and "120" becomes "SRV01  120".
                                while (line.Contains("    "))
                                {
                                    line = line.Replace("    ", "  ");
                                }

                                // With StringSplitOptions.None, a three-space gap leaves a leading
                                // space on the next part, which the Trim calls remove.
                                string[] splitString = line.Split(new string[] { "  " }, StringSplitOptions.None);

                                string name = splitString[0].Trim();

                                if (!ignoreFarms.Contains(name))
                                {
                                    string reposeTime = splitString[1].Trim();
                                    // A row whose second column is missing or is not a whole
                                    // number throws here, and the outer catch marks the whole
                                    // check as Error without reading the remaining rows.
                                    int reposeTimeInt = Int32.Parse(reposeTime);

                                    csv.AppendLine();
                                    csv.AppendLine("--Check on " + name);

                                    ResultValue rv;

                                    // Only a load strictly above the threshold fails; with
                                    // maxUsage 500, a load of 500 is OK and 501 is an error.
                                    if (reposeTimeInt > maxUsage)
                                    {
                                        rv = new ResultValue(ResultState.Error);
                                        result.State = ResultState.Error;
                                        csv.AppendLine("--ERROR: Load is too high: " + reposeTimeInt);
                                        itemOk = false;
                                    }
                                    else
                                    {
                                        rv = new ResultValue(ResultState.OK);
                                        csv.AppendLine("--OK: Load is: " + reposeTimeInt);
                                    }

                                    rv.addValue("threshold", maxUsage);
                                    rv.addValue("load", reposeTimeInt);
                                    rv.addValue("name", name);

                                    //message older versions
                                    if (!withoutTime)
                                    {
                                        // In the layout with a message column, the fourth part of
                                        // the split holds the message text.
                                        string message = splitString[3].Trim();

                                        // An empty newVal entry is added to the result only once,
                                        // at the first row that carries a message.
                                        if (!gotMess)
                                        {
                                            result.addValue("newVal", new ResultValue());
                                            gotMess = true;
                                        }

                                        ResultState msgState;

                                        // A farm whose message contains neither the German nor the
                                        // English logon text fails, even when its load is within
                                        // the threshold.
                                        if (message.Contains("Anmeldungen zulassen") || message.Contains("AllowLogons"))
                                        {
                                            msgState = ResultState.OK;
                                            csv.AppendLine("--OK: " + message);

                                        }
                                        else
                                        {
                                            csv.AppendLine("--ERROR: " + message);
                                            msgState = ResultState.Error;
                                            itemOk = false;
                                        }

                                        rv.addValue("conState", msgState);
                                        rv.addValue("conStateStr", message);
                                    }
                                    else
                                    {
                                        // Without a message column the logon state is unknown, so
                                        // it is recorded as Warning with N/A and does not count
                                        // against the farm.
                                        rv.addValue("conState", ResultState.Warning);
                                        rv.addValue("conStateStr", "N/A");
                                    }

                                    // farmCount counts only farms that passed both the load check
                                    // and the message check.
                                    if (itemOk)
                                    {
                                        farmCount++;
                                    }

                                    resposeTimes.Add(rv);
                                }
                            }
                        }

                        if (resposeTimes.Count > 0)
                        {
                            ResultValue perfOOVal = null;

                            // Every graded farm must pass for an OK group. For example, three
                            // farms with one load of 600 against a threshold of 500 give farmCount
                            // 2, so pervVal is Error with succCnt 2.
                            if (resposeTimes.Count == farmCount)
                            {
                                perfOOVal = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                result.State = ResultState.Error;
                                perfOOVal = new ResultValue(ResultState.Error);
                            }

                            perfOOVal.addValue("succCnt", farmCount);

                            // Each farm's ResultValue is added to the group under the same items
                            // key.
                            resposeTimes.ForEach((ResultValue items) => { perfOOVal.addValue("items", items); });

                            result.addValue("pervVal", perfOOVal);
                        }
                    }
                    else
                    {
                        result.State = ResultState.Error;
                        csv.AppendLine("--Error: No farm information available. This could be because the qfarm.exe utility is not installed (but is needed for monitoring)");
                        ResultValue infoVal = new ResultValue(ResultState.Error);
                        result.addValue("noFarmVal", infoVal);
                    }
                }
            }
            catch (Exception e)
            {
                // Parse failures and any other error inside the try end up here; the report text
                // gathered so far is kept and this line is appended to it.
                log4.Error("CitrixFarm, funcs, unknown error", e);

                csv.AppendLine("An unknown error occured during the execution of our Citrix Farm check");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            // The report replaces any earlier message on the result, on the success path and the
            // error paths alike.
            result.Message = csv.ToString();
            return result;
        }

        /// <summary>
        /// Returns farm names mapped to their load as text. Unlike the check above, it applies no
        /// ignore list, no threshold and no message column.
        /// </summary>
        public Dictionary<string, string> getFarms()
        {
            var farms = new Dictionary<string, string>();

            try
            {
                ProcessStartInfo processInfo = new ProcessStartInfo(CMD_EXE, CMD_PARAM);
                processInfo.CreateNoWindow = true;
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processInfo.UseShellExecute = false;
                processInfo.RedirectStandardOutput = true;

                Process process = new Process();
                process.StartInfo = processInfo;
                process.Start();
                var readTask = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(15000))
                {
                    process.Kill();
                }
                string output = readTask.Result;

                if (output.Contains(@"-------"))
                {
                    //parse output
                    using (StringReader reader = new StringReader(output))
                    {
                        string line = string.Empty;

                        while ((line = reader.ReadLine()) != null)
                        {
                            // Header lines in either language and length are skipped here.
                            if (line.Contains(@"----") || line.Contains(@"Last.dross.last") || line.Contains(@"Serverlast") || line.Contains(@"Server Load"))
                            {
                                continue;
                            }
                            else if (line.Trim() == string.Empty)
                            {
                                continue;
                            }

                            while (line.Contains("    "))
                            {
                                line = line.Replace("    ", "  ");
                            }

                            string[] splitString = line.Split(new string[] { "  " }, StringSplitOptions.None);

                            string name = splitString[0].Trim();
                            // Parsing and re-formatting normalize the load text, so "0120" is
                            // stored as "120". A non-numeric load throws and ends the loop,
                            // leaving only the farms read before it in the map.
                            int reposeTime = Int32.Parse(splitString[1].Trim());

                            // The first row for a name wins; later duplicates are dropped, so Add
                            // never throws on a repeated key.
                            if (!farms.ContainsKey(name))
                            {
                                farms.Add(name, reposeTime.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are only logged, so the caller receives an empty or partial dictionary.
                log4.Error("CitrixFarmAgent funcs, get", e);
            }

            return farms;
        }
        #endregion
    }
}
