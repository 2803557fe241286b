/*
 * Checks a remote storage server's health over SSH and reports it as an agent Result.
 * FreeNasStatusAgent reads the connection and ignore-list parameters and hands them to
 * FreeNasFuncs.getFreeNasHealth. That method pings the host, opens an SSH session, and parses two
 * command replies with getPoolStatus and getNasDisks into ZpoolStatus and NasDisk objects. It then
 * writes a text report and nested ResultValues, and any failing check sets the shared result to
 * Error. getRemoteData goes through getDiskList instead and returns each mount point with its
 * usage percentage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using QuaneVex.Agents.Helpers.SSHWrapper;
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.Agents.Helpers.OCC;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.FreeNasStatusAgent
{
    #region ResultClasses

    /// <summary>
    /// One parsed pool block: its name, its state, the rows of its device table and the text of its
    /// errors line.
    /// </summary>
    class ZpoolStatus
    {
        private string poolName = string.Empty;

        public string PoolName
        {
            get { return poolName; }
            set { poolName = value; }
        }

        private string poolState = string.Empty;

        public string PoolState
        {
            get { return poolState; }
            set { poolState = value; }
        }

        /// <summary>
        /// Filled in the order the table rows appear in the reply, and empty if the reply has no
        /// table header for this pool.
        /// </summary>
        private List<ZpoolConfig> configs = new List<ZpoolConfig>();

        public List<ZpoolConfig> Configs
        {
            get { return configs; }
            set { configs = value; }
        }

        /// <summary>
        /// Null until the errors line is parsed. Every pool that getPoolStatus returns has this
        /// set, because a pool is only added to the list when its errors line is read.
        /// </summary>
        private string errors;

        public string Errors
        {
            get { return errors; }
            set { errors = value; }
        }
    }

    /// <summary>
    /// One row of a pool's device table, holding the first two columns of that row.
    /// </summary>
    public class ZpoolConfig
    {
        private string name;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        private string state;

        public string State
        {
            get { return state; }
            set { state = value; }
        }
        /// <summary>
        /// Both values are taken as they are. For a row "mirror-0 ONLINE 0 0 0", name is "mirror-0"
        /// and state is "ONLINE".
        /// </summary>
        public ZpoolConfig(string name, string state)
        {
            this.name = name;
            this.state = state;
        }
    }

    /// <summary>
    /// One filesystem line of the disk listing. Sizes keep the unit text of the output, and only
    /// the usage percentage is numeric.
    /// </summary>
    public class NasDisk
    {
        private string mountedOn = string.Empty;

        public string MountedOn
        {
            get { return mountedOn; }
            set { mountedOn = value; }
        }

        private string availSpace = "";

        public string AvailSpace
        {
            get { return availSpace; }
            set { availSpace = value; }
        }

        private string size = string.Empty;

        public string Size
        {
            get { return size; }
            set { size = value; }
        }

        private string usedSpace = "";

        public string UsedSpace
        {
            get { return usedSpace; }
            set { usedSpace = value; }
        }

        /// <summary>
        /// A number of percent with the % sign removed: "85%" is stored as 85.
        /// </summary>
        private double percentUsed = 0;

        public double PercentUsed
        {
            get { return percentUsed; }
            set { percentUsed = value; }
        }
    }

    #endregion

    /// <summary>
    /// Holds the SSH-based checks and the text parsers used by both agent entry points. It has no
    /// state of its own besides the logger, so one instance can serve repeated calls.
    /// </summary>
    public class FreeNasFuncs
    {
        /// <summary>
        /// Logs under the agent class's type, so messages from these helpers appear with the
        /// agent's own log output.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(FreeNasStatusAgent));

        /// <summary>
        /// Runs the reachability, pool and disk checks in turn and adds their findings to the
        /// passed-in result, which it also returns. ignoreDisks lists mount points and ignorePools
        /// lists pool names to exclude. Any failure sets result.State to Error and is never reset.
        /// The text report is always written to result.Message at the end, even after an exception.
        /// </summary>
        public Result getFreeNasHealth(string ip, string username, string password, int port, string ignoreDisks, string ignorePools, Result result)
        {
            StringBuilder stringBuilder = new StringBuilder();
            SSH sSHWrapper = null;
            string rsp = string.Empty;
            // Both ignore lists are parsed once and then matched exactly against pool names and
            // mount points.
            List<string> ignoredPools = OCCRemoteListParser.parseRemoteList(ignorePools);
            List<string> ignoredDisks = OCCRemoteListParser.parseRemoteList(ignoreDisks);
            // When the ping fails, only a pingFail value with times = 3 is added and no SSH
            // connection is tried.
            try
            {
                //Check if host can be reached
                if (!Network.pingDevice(ip, 3, 5000))
                {
                    log4.Debug("Device seems to be offline: ip " + ip);
                    stringBuilder.AppendLine("Device seems to be offline ( ping failed " + 3 + " times )");
                    result.State = ResultState.Error;
                    // The same count of 3 is used in the report text and in the pingFail value.
                    ResultValue pingVal = new ResultValue(ResultState.Error);
                    pingVal.addValue("times", 3);
                    result.addValue("pingFail", pingVal);
                }
                else
                {
                    //Establish connection to freenas server
                    try
                    {
                        // A failed first connect is retried once with a fresh SSH object after a
                        // 10 second sleep. Only a failure of the retry is reported as sshConErr.
                        sSHWrapper = new SSH(ip, username, password, string.Empty, port, true, true);
                        sSHWrapper.connect();
                    }
                    catch
                    {
                        try
                        {
                            // The wait gives a busy or briefly unreachable SSH service time to
                            // accept the second attempt.
                            Thread.Sleep(10000);
                            sSHWrapper = new SSH(ip, username, password, string.Empty, port, true, true);
                            sSHWrapper.connect();
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("FreeNAS Agent, ssh connection error: " + ex?.ToString());
                            stringBuilder.AppendLine("--Error: ssh connection error. Please check your Parameters.");
                            result.State = ResultState.Error;
                            result.addValue("sshConErr", new ResultValue(ResultState.Error));
                        }
                    }

                    // The pool and disk checks only run while the state is still OK. A failed
                    // connect sets Error, so this skips them and never uses sSHWrapper in that
                    // case.
                    if (result.State == ResultState.OK)
                    {

                        //Check pools
                        stringBuilder.AppendLine("ZFD POOL Information");
                        stringBuilder.AppendLine("------------------------------------");
                        int succCntPool = 0;
                        try
                        {
                            // The reply is kept in rsp so that the catch below can log it if
                            // parsing fails.
                            rsp = sSHWrapper.runCommand(string.Empty, 7000);
                            // Either an empty reply or one containing "no pools" is treated as
                            // having no pools configured, and pool parsing is skipped.
                            if (rsp.Contains("no pools") || string.IsNullOrEmpty(rsp))
                            {
                                stringBuilder.AppendLine("--Error: No pools configured");
                                log4.Debug("No pools configured, rsp: " + rsp);
                                result.State = ResultState.Error;
                                result.addValue("noPoolsErr", new ResultValue(ResultState.Error));
                            }
                            else
                            {
                                // Each parsed pool becomes one poolInfo item. Its summaryState is
                                // OK only if the pool state, every table row and the errors line
                                // all pass.
                                List<ZpoolStatus> zpStatusList = getPoolStatus(rsp);
                                List<ResultValue> poolInfoItems = new List<ResultValue>();
                                foreach (ZpoolStatus zpoolStatus in zpStatusList)
                                {
                                    ResultValue poolInfo = new ResultValue(ResultState.Info);
                                    bool poolInfoOK = true;
                                    stringBuilder.AppendLine("Pool: " + zpoolStatus.PoolName);

                                    // An ignored pool has its state reported as Info whatever it
                                    // is. Its rows are all counted as successes and its errors
                                    // line is skipped, so it always adds to succCntPool.
                                    if (ignoredPools.Contains(zpoolStatus.PoolName))
                                    {
                                        stringBuilder.AppendLine("--" + ResultState.Info.ToString() + ": Pool state is " + zpoolStatus.PoolState);
                                        poolInfo.addValue("poolState", ResultState.Info);
                                    }
                                    else
                                    {
                                        // Only the exact string ONLINE passes. DEGRADED, FAULTED
                                        // or any other text marks both the pool and the whole
                                        // result as Error.
                                        if (zpoolStatus.PoolState != "ONLINE")
                                        {
                                            poolInfoOK = false;
                                            result.State = ResultState.Error;
                                            stringBuilder.AppendLine("--" + ResultState.Error.ToString() + ": Pool state is " + zpoolStatus.PoolState);
                                            poolInfo.addValue("poolState", ResultState.Error);
                                        }
                                        else
                                        {
                                            stringBuilder.AppendLine("--" + ResultState.OK.ToString() + ": Pool state is " + zpoolStatus.PoolState);
                                            poolInfo.addValue("poolState", ResultState.OK);
                                        }
                                    }

                                    poolInfo.addValue("poolName", zpoolStatus.PoolName);
                                    poolInfo.addValue("poolStateStr", zpoolStatus.PoolState);
                                    stringBuilder.AppendLine("");

                                    List<ResultValue> confItems = new List<ResultValue>();
                                    // Counts the rows that passed or were ignored. Comparing it
                                    // with confItems.Count below decides the config summary.
                                    int confCnt = 0;
                                    foreach (ZpoolConfig config in zpoolStatus.Configs)
                                    {
                                        ResultValue confInfo = new ResultValue(ResultState.Info);
                                        // For ignored pools every row is reported as online with
                                        // Info state, even if its real state says otherwise.
                                        if (ignoredPools.Contains(zpoolStatus.PoolName))
                                        {
                                            stringBuilder.AppendLine("Name: " + config.Name + " is online!");
                                            confInfo.addValue("configState", ResultState.Info);
                                            confCnt++;
                                        }
                                        else if (config.State != "ONLINE")
                                        {
                                            result.State = ResultState.Error;
                                            stringBuilder.AppendLine("Name: " + config.Name + " has a bad state: " + config.State);
                                            poolInfoOK = false;
                                            confInfo.addValue("configState", ResultState.Error);
                                        }
                                        else
                                        {
                                            stringBuilder.AppendLine("Name: " + config.Name + " is online!");
                                            confInfo.addValue("configState", ResultState.OK);
                                            confCnt++;
                                        }

                                        confInfo.addValue("configName", config.Name);
                                        confInfo.addValue("configStateStr", config.State);
                                        confInfo.addValue("pool", zpoolStatus.PoolName);

                                        confItems.Add(confInfo);
                                    }
                                    // No config value is added for a pool without table rows.
                                    // Example: three rows with one DEGRADED gives confCnt 2 of 3,
                                    // so confOOVal is Error and the pool fails.
                                    if (confItems.Count > 0)
                                    {
                                        ResultValue confOOVal = null;
                                        // Success means every row passed. One failed row makes the
                                        // whole config group Error.
                                        if (confItems.Count == confCnt)
                                            confOOVal = new ResultValue(ResultState.OK);
                                        else
                                        {
                                            confOOVal = new ResultValue(ResultState.Error);
                                            poolInfoOK = false;
                                        }
                                           
                                        confItems.ForEach(delegate (ResultValue items)
                                        {
                                            confOOVal.addValue("items", items);
                                        });
                                        confOOVal.addValue("succCnt", confCnt);
                                        poolInfo.addValue("config", confOOVal);
                                    }

                                    // The errors line is only judged for pools that are not
                                    // ignored.
                                    if (!ignoredPools.Contains(zpoolStatus.PoolName))
                                    {
                                        // Any errors text without the phrase "No known data
                                        // errors" counts as a failure, and the raw text is stored
                                        // as poolErrors.
                                        if (!zpoolStatus.Errors.Contains("No known data errors"))
                                        {
                                            result.State = ResultState.Error;
                                            poolInfoOK = false;
                                            stringBuilder.AppendLine("--Errors found: " + zpoolStatus.Errors);
                                            poolInfo.addValue("poolErrors", zpoolStatus.Errors);
                                        }
                                        else
                                            stringBuilder.AppendLine("--OK: No errors found");
                                    }
                                    stringBuilder.AppendLine();
                                    // succCntPool counts pools whose summary stayed OK. Below, it
                                    // is compared with the number of pools to give the poolInfo
                                    // state.
                                    if (poolInfoOK)
                                    {
                                        poolInfo.addValue("summaryState", ResultState.OK);
                                        succCntPool++;
                                    }
                                    else
                                        poolInfo.addValue("summaryState", ResultState.Error);

                                    poolInfoItems.Add(poolInfo);
                                }
                                // When no pool block was parsed, no poolInfo value is added and no
                                // error is raised here.
                                if (poolInfoItems.Count > 0)
                                {
                                    ResultValue poolOOVal = null;
                                    // Example: two pools with one degraded gives succCntPool 1 of
                                    // 2, so poolInfo is Error.
                                    if (poolInfoItems.Count == succCntPool)
                                        poolOOVal = new ResultValue(ResultState.OK);
                                    else
                                        poolOOVal = new ResultValue(ResultState.Error);

                                    poolInfoItems.ForEach(delegate (ResultValue items)
                                    {
                                        poolOOVal.addValue("items", items);
                                    });
                                    poolOOVal.addValue("succCnt", succCntPool);
                                    result.addValue("poolInfo", poolOOVal);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("FreeNAS Agent, pool information error: " + ex?.ToString());
                            log4.Debug("Response from ssh: " + rsp);
                            stringBuilder.AppendLine("--Error: Could not get pool informationen.");
                            result.State = ResultState.Error;
                            result.addValue("poolInfoErr", new ResultValue(ResultState.Error));
                        }

                        stringBuilder.AppendLine();
                        //Check mount points / disk space
                        stringBuilder.AppendLine("Disk Information");
                        stringBuilder.AppendLine("------------------------------------");
                        try
                        {
                            // The second reply replaces rsp and is parsed with getNasDisks as a
                            // disk listing, one line per filesystem.
                            rsp = sSHWrapper.runCommand(string.Empty, 7000);
                            log4.Debug("DF Output: " + rsp);
                            List<NasDisk> disks = getNasDisks(rsp);
                            List<ResultValue> diskInfoItems = new List<ResultValue>();
                            int succCnt = 0;
                            foreach (NasDisk disk in disks)
                            {
                                // The value starts as OK and is replaced by an Error value if
                                // usage is too high. It is only kept for disks that are not
                                // ignored.
                                ResultValue diskinfo = new ResultValue(ResultState.OK); ;
                                // Ignored mount points are left out completely: they get no item
                                // and are not counted in succCnt or diskInfoItems.
                                if (!ignoredDisks.Contains(disk.MountedOn))
                                {
                                    // The limit is strict: 90% passes and 90.5% fails.
                                    if (Convert.ToDouble(disk.PercentUsed) > 90)
                                    {
                                        diskinfo = new ResultValue(ResultState.Error);
                                        result.State = ResultState.Error;
                                        stringBuilder.AppendLine("--" + ResultState.Error.ToString() + ": disk " + disk.MountedOn +
                                            ", Usage is too high: " + disk.PercentUsed.ToString()
                                        + "% ( " + disk.UsedSpace + " in use )");
                                    }
                                    else
                                    {
                                        stringBuilder.AppendLine("--" + ResultState.OK.ToString() + ": disk " + disk.MountedOn +
                                            ", Usage is OK: " + disk.PercentUsed.ToString()
                                        + "% ( " + disk.UsedSpace + " in use )");
                                        succCnt++;
                                    }

                                    diskinfo.addValue("mountedOn", disk.MountedOn);
                                    diskinfo.addValue("size", disk.Size);
                                    diskinfo.addValue("freeSpace", disk.AvailSpace);
                                    diskinfo.addValue("percentUsed", disk.PercentUsed);
                                    diskinfo.addValue("usedSpace", disk.UsedSpace);

                                    diskInfoItems.Add(diskinfo);
                                }
                            }

                            // If every disk is ignored, the list is empty and no diskInfo value is
                            // added. This is not reported as an error, because disks.Count is
                            // still above zero.
                            if (diskInfoItems.Count > 0)
                            {
                                ResultValue diskOOVal = null;
                                // Example: four counted disks with one at 95% gives succCnt 3 of
                                // 4, so diskInfo is Error.
                                if (diskInfoItems.Count == succCnt)
                                    diskOOVal = new ResultValue(ResultState.OK);
                                else
                                {
                                    diskOOVal = new ResultValue(ResultState.Error);
                                    result.State = ResultState.Error;
                                }
                                    

                                diskOOVal.addValue("succCnt", succCnt);

                                diskInfoItems.ForEach(delegate (ResultValue items)
                                {
                                    diskOOVal.addValue("items", items);
                                });
                                
                                result.addValue("diskInfo", diskOOVal);

                            }
                            // A reply with no parseable filesystem line is reported as
                            // diskInfoErr, the same way as an exception during the disk check.
                            if (disks.Count < 1)
                            {
                                log4.Debug("FreeNAS Agent, disk information error: ");
                                stringBuilder.AppendLine("--Error: Could not get disk informationen.");
                                result.State = ResultState.Error;
                                result.addValue("diskInfoErr", new ResultValue(ResultState.Error));
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("FreeNAS Agent, disk information error: " + ex?.ToString());
                            stringBuilder.AppendLine("--Error: Could not get disk informationen.");
                            result.State = ResultState.Error;
                            result.addValue("diskInfoErr", new ResultValue(ResultState.Error));
                        }
                    }
                }
               
            }
            catch (Exception ex)
            {
                // Catches anything the inner handlers did not, such as an exception from the ping,
                // and records it as unknownErr.
                log4.Error("FreeNasStatusAgent, funcs, unknown error", ex);
                stringBuilder.AppendLine("An unknown error occured during the execution of our FreeNas Status check");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }
            finally
            {
                try
                {
                    // The session is only closed if it was created and is still connected. A
                    // failure while closing is logged and does not change the result.
                    if (sSHWrapper != null && sSHWrapper.isConnected())
                    {
                        sSHWrapper.DisconnectAndDispose();
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("Could not close ssh connection: ", ex);
                }
            }
            // Set after the finally block, so every path returns the report text built so far.
            result.Message = stringBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Returns mount point to usage percent for the remote data request. Unlike
        /// getFreeNasHealth, it reports failures by throwing an Exception with a short message, not
        /// through a Result.
        /// </summary>
        public Dictionary<string, double> getDiskList(string ip, string username, string password, int port)
        {
            Dictionary<string, double> disks = new Dictionary<string, double>();
            // The same SSH object is reused for the retry after the 10 second wait.
            SSH sSHWrapper = new SSH(ip, username, password, string.Empty, port, true);
            try
            {
                sSHWrapper.connect();
            }
            catch
            {
                try
                {
                    // Only a failure of this second attempt ends the call, by throwing a
                    // connection error to the caller.
                    Thread.Sleep(10000);
                    sSHWrapper.connect();
                }
                catch (Exception ex)
                {
                    log4.Debug("FreeNAS Agent, ssh connection error on method getDiskList: " + ex?.ToString());
                    throw new Exception("Could not connect to SSH server. Please check your entered parameters");
                }
            }
            try
            {
               
                string rsp = sSHWrapper.runCommand(string.Empty, 7000);

                List<NasDisk> nasdisks = getNasDisks(rsp);
                // Mount points are used as dictionary keys, so a repeated mount point makes Add
                // throw. That exception is caught below and rethrown as "No disk information was
                // available".
                foreach (NasDisk disk in nasdisks)
                    disks.Add(disk.MountedOn, disk.PercentUsed);

            }
            catch (Exception ex)
            {
                // The original exception is only logged. The caller sees just the generic message.
                log4.Error("FreeNas getDiskList", ex);
                throw new Exception("No disk information was available");
            }
            finally
            {
                try
                {
                    if (sSHWrapper.isConnected())
                    {
                        sSHWrapper.DisconnectAndDispose();
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("Could not close ssh connection: ", ex);
                }
            }
            return disks;
        }

        #region Zpool

        /// <summary>
        /// Parses pool status text line by line with a small state machine. A "pool:" line starts a
        /// new ZpoolStatus, and "state:" sets its state. A table header starts reading rows until
        /// the next blank line. An "errors:" line finishes the pool and adds it to the list, so a
        /// pool block without an errors line is dropped.
        /// </summary>
        private List<ZpoolStatus> getPoolStatus(string rsp)
        {
            var zpoolStatusList = new List<ZpoolStatus>();
            ZpoolStatus zpoolStatus = null;
            using (StringReader reader = new StringReader(rsp))
            {
                string line = string.Empty;
                do
                {
                    line = reader.ReadLine();
                    if (line != null)
                    {
                        // Matching is by substring, so the labels can have any leading whitespace.
                        if (line.Contains("pool:"))
                        {
                            zpoolStatus = new ZpoolStatus();
                            zpoolStatus.PoolName = line.Replace("pool:", "").Trim();
                        }

                        // This sets the state on the pool started by the most recent pool line.
                        if (line.Contains("state:"))
                        {
                            zpoolStatus.PoolState = line.Replace("state:", "").Trim();
                        }

                        // The device table is found by its header, a line that contains NAME, READ
                        // and CKSUM.
                        if (line.Contains("NAME") && line.Contains("CKSUM") && line.Contains("READ"))
                        {
                            do
                            {
                                // Rows are read until the first blank line. The break below leaves
                                // line as empty, so the errors check after this loop finds no
                                // match on that line.
                                line = reader.ReadLine().Trim();
                                if (line != string.Empty)
                                {
                                    string parseLine = line;
                                    // Tabs are removed and runs of spaces are collapsed to one, so
                                    // the columns can be split on a single space.
                                    parseLine = parseLine.Replace("\t", "").Trim();
                                    while (parseLine.Contains("  "))
                                    {
                                        parseLine = parseLine.Replace("  ", " ");
                                    }

                                    //Skip headings
                                    if (line != "cache")
                                    {
                                        // The first token is taken as the name and the second as
                                        // the state. Lines named "cache" are skipped before this
                                        // point.
                                        string[] lineItems = parseLine.Split(new string[] { " " }, StringSplitOptions.None);
                                        // A line with one token, such as a group label with no
                                        // state column, is logged and skipped instead of becoming
                                        // a config.
                                        if (lineItems.Length > 1)
                                        {
                                            try
                                            {
                                                string name = lineItems[0].Trim();
                                                string state = lineItems[1].Trim();
                                                ZpoolConfig zpoolConfig = new ZpoolConfig(name, state);
                                                zpoolStatus.Configs.Add(zpoolConfig);
                                            }
                                            catch (Exception ex)
                                            {
                                                log4.Debug("Error in parsing pool lines, step over", ex);
                                                log4.Debug("Problem occured in line:");
                                                log4.Debug(parseLine);
                                            }
                                        }
                                        else
                                            log4.Debug("Subheading in response, step over");
                                    }
                                }
                                else
                                    break;
                            } while (line.Trim() != string.Empty);
                        }

                        // Closing the block here means one ZpoolStatus is added for each errors
                        // line that follows a pool line.
                        if (line.Contains("errors:"))
                        {
                            // Keeps only the text after the label, for example "No known data
                            // errors".
                            zpoolStatus.Errors = line.Replace("errors:", "").Trim();
                            zpoolStatusList.Add(zpoolStatus);
                        }

                    }

                } while (line != null);
            }
            return zpoolStatusList;
        }

        #endregion

        #region DF -h
        /// <summary>
        /// Converts a df -h output into a list of NasDisks
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public List<NasDisk> getNasDisks(string rsp)
        {
            // Returns one NasDisk for each line that has at least six space-separated fields.
            // Header lines, prompt lines and lines that fail to parse are skipped.
            var nasDisklist = new List<NasDisk>();
            
            // Collapsing all repeated spaces first makes the column positions fixed, since
            // df-style output pads its columns with spaces.
            rsp = rsp.Replace("\t", "").Trim();
            while (rsp.Contains("  "))
            {
                rsp = rsp.Replace("  ", " ");
            }

            // Splitting on \n leaves \r at the end of the last field on CRLF output. The mount
            // point trim below removes it.
            string[] lines = rsp.Split(new string[] { "\n" }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                try
                {
                    // Skips the column header, an echoed command line, shell prompt lines that
                    // contain [, @ and ], and empty lines.
                    if (line.Contains("Filesystem") || line.Contains("df -h") 
                        || (line.Contains("[") && line.Contains("@") && line.Contains("]"))
                        || string.IsNullOrEmpty(line))
                        continue;

                    // Columns are read by position: 1 size, 2 used, 3 available, 4 percent, 5
                    // mount point. Example: "tank 1.8T 900G 900G 50% /mnt/tank" gives MountedOn
                    // "/mnt/tank" and PercentUsed 50.
                    string[] lineItems = line.Split(new string[] { " " }, StringSplitOptions.None);
                    NasDisk nasDisk = new NasDisk();
                    // A line with fewer than six fields throws here. The catch below logs it and
                    // moves on to the next line.
                    nasDisk.MountedOn = lineItems[5].Trim('\r');
                    nasDisk.Size = lineItems[1];
                    nasDisk.UsedSpace = splitDFUnit(lineItems[2]);
                    nasDisk.AvailSpace = splitDFUnit(lineItems[3]);
                    // A percent field that is not numeric after removing % makes double.Parse
                    // throw, and that line is skipped.
                    nasDisk.PercentUsed = double.Parse(splitDFUnit(lineItems[4]));

                    nasDisklist.Add(nasDisk);
                }
                catch
                {
                    log4.Debug("errorline: " + line);
                }
            }
            return nasDisklist;
        }
        #endregion

        /// <summary>
        /// Removes % and whitespaces
        /// </summary>
        /// <param name="raw"></param>
        /// <returns></returns>
        private string splitDFUnit(string raw)
        {
            // Only removes % signs and trims whitespace. Unit suffixes such as G or M are kept.
            if (raw.Contains("%"))
                raw = raw.Replace("%", "");
            return raw.Trim();
        }

    }

    /// <summary>
    /// Agent entry point registered through the Agent attribute. It reads the connection parameters
    /// and delegates the checks to FreeNasFuncs. execute returns the health Result, and
    /// getRemoteData returns per-disk usage.
    /// </summary>
    [Agent("FreeNasStatusAgent", "884FC7D1-2D24-47a3-8D30-F8DE8B664476", true,
        Author = "Alex Sample",
        Version = "1.0",
        CreateDate = "13.08.2013",
        Category = "Network")]
    public class FreeNasStatusAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(FreeNasStatusAgent));

        /// <summary>
        /// One shared helper instance, used by both execute and getRemoteData.
        /// </summary>
        FreeNasFuncs funcs = new FreeNasFuncs();
      
        /// <summary>
        /// Builds a Result and lets getFreeNasHealth fill it in. A summary value that mirrors the
        /// final state is always added, except when required parameters are missing.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            Result result = new Result("main", 100, Guid);

			// If ip, user or password is missing, the result is returned with state Unknown, no
			// message and no summary value.
			if(no_arguments())
			{
				result.State = QuaneVex.DataTypes.Agents.ResultState.Unknown;
				return result;
			}

            try
            {
                // Connection
                String Ip = Parameter["ip"];
                String Username = Parameter["user"];
                String Password = Parameter["password"];
                // The port defaults to 22. A non-numeric port makes int.Parse throw, which is
                // reported as unknownInitErr.
                int Port = (isParameterEmpty("port") == false) ? int.Parse(Parameter["port"]) : 22 ;
                string ignoreDisks = string.Empty;
                if (isParameterEmpty("ignoreDisks") == false)
                    ignoreDisks = Parameter["ignoreDisks"];

                string ignorePools = string.Empty;
                if (isParameterEmpty("ignorePools") == false)
                    ignorePools = Parameter["ignorePools"];


                // The returned result is the same object that was passed in, now filled with
                // values and a message.
                result = funcs.getFreeNasHealth(Ip, Username, Password, Port, ignoreDisks, ignorePools, result);

            }
            catch (Exception e)
            {
                log4.Error("Could not initialize: ", e);
                result.Message = "An unknown error has occured during the initialisation of our FreeNAS Status check!" +
                    " Please zip the QuaneVex log files and send them to our support" + System.Environment.NewLine;
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }

            // Added after both the success and the error paths, so the summary always matches
            // whatever state the result ended with.
            ResultValue summaryVal = new ResultValue(result.State);
            result.addValue("summary", summaryVal);

            return result;
        }

        /// <summary>
        /// True when any of the three connection parameters is empty. The port is optional and not
        /// checked here.
        /// </summary>
        private bool no_arguments()
        {			
            return (isParameterEmpty("ip") == true 
                || isParameterEmpty("user") == true
                || isParameterEmpty("password") == true);
        }

        /// <summary>
        /// Returns each mount point as a key with its usage percent as text, for example
        /// "/mnt/tank" with "50". Any exception from getDiskList becomes the data's error message.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();

			// Execution does not return here, so the try block below still runs after the error is
			// set.
			if(no_arguments()) 
			{
				log4.Error("Parameters are empty!");
				data.setError("Please make sure you set all parameters.");
			}

			try
            {
                #region Get Parameters
                string ip = Parameter["ip"];
                string username = Parameter["user"];
                string password = Parameter["password"];
                // The port defaults to 22, the same as in execute.
                int port = 22;
                if (isParameterEmpty("port") == false)
                    port = int.Parse(Parameter["port"]);
                #endregion

                // Connection and parsing failures arrive as exceptions with a short message, which
                // the catch below passes on through setError.
                Dictionary<string, double> disks = funcs.getDiskList(ip, username, password, port);
                if (disks != null)
                {
                    foreach (KeyValuePair<string, double> disk in disks)
                        data.addValue(disk.Key, disk.Value.ToString());
                }
                else
                    data.setError("no interfaces available");
            }
            catch (Exception e)
            {
                log4.Debug("getRemoteData() error: ", e);
                data.setError(e.Message);
            }

            return data;
        }
    }
}
