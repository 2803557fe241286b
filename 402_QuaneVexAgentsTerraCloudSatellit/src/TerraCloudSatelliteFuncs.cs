/*
 * Checks a backup satellite's replication status and fills a Result with per-job, service, storage
 * and system values plus a readable summary. getSatelliteReplikationInfo pings the host and
 * fetches the status XML through getXMLRespsonse, which retries over several transports before
 * throwing. A successful response is cached in the SensorDB under "apiData"; when no XML arrives,
 * the check falls back to that cached copy via doesSaveGameExists and loadCurrentResult. The
 * parsed customers, agents, jobs and safesets are then compared against the caller's thresholds
 * and against a published version file. The db field is shared state that must be assigned before
 * the cache helpers run, or they quietly do nothing.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace QuaneVex.Agents.TerraCloudSatelliteAgent
{
    /// <summary>
    /// Holds the check logic and one shared db reference, so the cache helpers act on whichever
    /// database the most recent check supplied.
    /// </summary>
    class TerraCloudSatelliteFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent type, so entries from here appear under the agent's
        /// logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraCloudSatelliteAgent));
        /// <summary>
        /// Status endpoint template whose {0} placeholder getXMLRespsonse fills with the host
        /// through string.Format, inserting whatever host text the caller passes, including any
        /// port suffix.
        /// </summary>
        private string URL = "http://{0}/Replication/Backupstatus";
        /// <summary>
        /// Published version file, fetched without a host, so no placeholder substitution happens
        /// for it.
        /// </summary>
        private string ONLINE_VERS = "https://backup.terracloud.de/satellite_version.xml";

        /// <summary>
        /// Assigned by getSatelliteReplikationInfo and read by the cache helpers; while it is null,
        /// nothing is cached or restored.
        /// </summary>
        private SensorDB db;

        /// <summary>
        /// Runs the full check and returns the same Result it received, with State, values and
        /// Message filled in. A negative maxDaysWithoutAReplication or maxDaysReplicantDone
        /// disables that check, a maxStorageUsage of -1 skips the storage section, and
        /// ignoreListRaw lists agent|-|job keys to leave out. The state is only ever lowered to
        /// Error here and never set back to OK.
        /// </summary>
        public Result getSatelliteReplikationInfo(string host, double maxDaysWithoutAReplication, int maxDaysSinceLastHeartbeat,
            int maxStorageUsage, string ignoreListRaw, int amountReplicantMinDone, int maxDaysReplicantDone,
            IContainerLink link, SensorDB db, Result result)
        {

            // The summary grows through every branch and is written to result.Message at the end,
            // even when an exception aborts the check.
            var sysSummary = new StringBuilder();
            sysSummary.AppendLine("Terra Cloud Satellite Replication Overview");
            sysSummary.AppendLine("----------------------------------------------------");

            try
            {
                string xmlRes = string.Empty;
                // Stays empty when no raw list is given, which turns the ignore test below into a
                // no-op.
                List<string> ignoreList = new List<string>();
                if (!string.IsNullOrEmpty(ignoreListRaw))
                {
                    ignoreList = OCCRemoteListParser.parseRemoteList(ignoreListRaw);
                }

                // Must happen before doesSaveGameExists, saveCurrentResult and loadCurrentResult
                // are reached, because all three read this field.
                this.db = db;
                // Stays null when the host does not answer the ping, which later skips the API-age
                // check.
                TerraAPIResult terraApiResult = null;

                // A failed ping marks the result as Error without any HTTP attempt, so the parsing
                // block below is skipped.
                if (!Network.pingDevice(host, 3, 1000))
                {
                    sysSummary.AppendLine("Device seems to be offline (ping failed twice)");
                    result.addValue("pingFail", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }
                else
                {
                    try
                    {
                        // getXMLRespsonse throws once all its attempts come back empty; the
                        // exception is only logged here, so the cache fallback can take over.
                        xmlRes = getXMLRespsonse(URL, host, link);
                    }
                    catch (Exception e)
                    {
                        //Backup satellite returned empty xml...but has not downed down the web app
                        log4.Debug("No response or empty response from terra api. ", e);
                    }

                    // An empty string is handled the same way as an exception: both lead to the
                    // cached copy, if there is one.
                    if (string.IsNullOrEmpty(xmlRes))
                    {
                        bool throwerr = false;
                        //API is down, try to read savegame instead
                        if (doesSaveGameExists())
                        {
                            // The cached result keeps the timestamp of its original fetch, so the
                            // 12-hour age check below flags stale data restored from it.
                            terraApiResult = loadCurrentResult();
                            xmlRes = terraApiResult.ApiXML;
                        }
                        else
                        {
                            //Can't reach api and no savegame found
                            throwerr = true;
                        }

                        // Without live or cached XML the result turns to Error, which skips all
                        // parsing and evaluation.
                        if (throwerr)
                        {
                            result.State = ResultState.Error;
                            result.addValue("noValidXml", new ResultValue(ResultState.Error));
                            sysSummary.AppendLine("--ERROR: No valid result could be obtained from the API-Request! Are you sure you entered the correct host?");
                        }
                    }
                    else
                    {
                        //Can reach api and valid xml was recieved
                        terraApiResult = new TerraAPIResult();
                        terraApiResult.ApiXML = xmlRes;
                        // A fresh fetch is stamped with the local time, so its age in the later
                        // check is close to zero.
                        terraApiResult.Timestamp = System.DateTime.Now;
                        // Overwrites the cached copy, so the next run can fall back to the newest
                        // successful response.
                        saveCurrentResult(terraApiResult);
                    }
                }

                // Everything below depends on the state still being OK at this point; any error
                // set above leaves only the summary text and that error value in the result.
                if (result.State == ResultState.OK)
                {
                    var doc = new XmlDocument();
                    string currentSatelliteVersion = string.Empty;
                    string remoteSatelliteVersion = string.Empty;
                    string remoteSatelliteDate = string.Empty;
                    // MinValue and TimeSpan.MinValue serve as "not found" markers; the heartbeat
                    // and uptime sections are skipped when these variables keep them.
                    DateTime lastHeartBeat = DateTime.MinValue;
                    TimeSpan uptime = TimeSpan.MinValue;
                    var services = new List<Customer>();
                    var serviceInfos = new Dictionary<string, string>();
                    var storage = new Dictionary<string, StorageItem>();
                    // Counts replicated newest safesets that are recent enough; the total is
                    // compared later with amountReplicantMinDone.
                    int replicantDoneCounter = 0;
                    try
                    {
                        // Any failure in this try, such as bad XML, a missing element or
                        // attribute, or an unparsable number or bool, jumps to the catch. The
                        // evaluation afterwards still runs on whatever was collected before the
                        // failure.
                        doc.LoadXml(xmlRes);
                        // A missing satellitestatus root yields null here and throws, which the
                        // catch reports as incompatible XML.
                        foreach (XmlNode node in doc["satellitestatus"].ChildNodes)
                        {
                            switch (node.Name)
                            {
                                case "customer":
                                    var customer = new Customer();
                                    customer.Name = node.Attributes["name"].Value;
                                    string customerName = node.Attributes["name"].Value;
                                    foreach (XmlNode nodeAgent in node.ChildNodes)
                                    {
                                        var agent = new TerraAgent();
                                        agent.Name = nodeAgent.Attributes["name"].Value;
                                        string agentName = nodeAgent.Attributes["name"].Value;
                                        foreach (XmlNode job in nodeAgent.ChildNodes)
                                        {
                                            var aJob = new AgentJob();
                                            aJob.Name = job.Attributes["name"].Value;
                                            string jobName = job.Attributes["name"].Value;
                                            // Ignore keys join the agent name and the job name
                                            // with |-| as the separator; getJobs builds its keys
                                            // in the same form.
                                            string checkStr = agentName + "|-|" + jobName;
                                            // An ignored job is never added to agent.Jobs, so it
                                            // takes no part in any later count or check.
                                            if (ignoreList.Count > 0 && ignoreList.Contains(checkStr))
                                            {
                                                log4.Debug("Ignoring Job: " + checkStr);
                                                continue;
                                            }

                                            foreach (XmlNode safeSet in job.ChildNodes)
                                            {
                                                var aSafeSet = new JobSafeSet();

                                                // Each safeset node needs last_backup, replication
                                                // and used_storage_gb elements and an id attribute;
                                                // a missing one throws and aborts the parse.
                                                string lbStr = safeSet["last_backup"].InnerText;
                                                try
                                                {
                                                    // First tries the fixed en-US form, month/day/year
                                                    // with a 12-hour clock and an AM/PM marker, so the
                                                    // host machine's culture does not matter here.
                                                    aSafeSet.LastBackup = DateTime.ParseExact(lbStr,
                                                        "M/d/yyyy h:mm:ss tt",
                                                        System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
                                                }
                                                catch (Exception e)
                                                {
                                                    try
                                                    {
                                                        // Falls back to the machine's current culture; if
                                                        // that also fails, the date becomes MinValue, so an
                                                        // unreadable date counts as a very old backup rather
                                                        // than aborting the parse.
                                                        aSafeSet.LastBackup = DateTime.Parse(lbStr);
                                                    }
                                                    catch (Exception fe)
                                                    {
                                                        log4.Debug("Can not parse datetime for set.LastBackup ("
                                                            + lbStr + "), using datetime.minvalue.", fe);
                                                        aSafeSet.LastBackup = DateTime.MinValue;
                                                    }
                                                }

                                                // int.Parse needs a plain integer and bool.Parse
                                                // needs true or false in any letter case; anything
                                                // else aborts the whole parse.
                                                aSafeSet.Id = int.Parse(safeSet.Attributes["id"].Value);
                                                aSafeSet.IsReplicated = bool.Parse(safeSet["replication"].InnerText);

                                                string s = safeSet["used_storage_gb"].InnerText;
                                                // Thousands separators are stripped before parsing,
                                                // so 1,234.5 becomes 1234.5.
                                                s = s.Replace(",", "");
                                                aSafeSet.UsedStorageGB = DoubleParser.parseDouble(s);

                                                //Terra uses original size not usedstoragegb for replica
                                                if (aSafeSet.UsedStorageGB == 0)
                                                {
                                                    // original_size_gb is read only when used storage is
                                                    // zero, so that element may be absent whenever used
                                                    // storage is non-zero.
                                                    string oz = safeSet["original_size_gb"].InnerText;
                                                    oz = oz.Replace(",", "");
                                                    aSafeSet.UsedStorageGB = DoubleParser.parseDouble(oz);
                                                }


                                                // A duplicate safeset id keeps the first entry, and
                                                // later safesets with the same id are dropped.
                                                if (!aJob.Safesets.ContainsKey(aSafeSet.Id))
                                                {
                                                    aJob.Safesets.Add(aSafeSet.Id, aSafeSet);
                                                }
                                            }

                                            agent.Jobs.Add(aJob);
                                        }
                                        customer.Agents.Add(agent);
                                    }
                                    services.Add(customer);
                                    break;
                                case "last_heartbeat":
                                    string hb = node.InnerText;
                                    try
                                    {
                                        // Uses the same two-step parse as last_backup; when both
                                        // attempts fail, lastHeartBeat stays MinValue and the
                                        // heartbeat check is skipped entirely.
                                        lastHeartBeat = DateTime.ParseExact(hb,
                                            "M/d/yyyy h:mm:ss tt",
                                            System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
                                    }
                                    catch (Exception e)
                                    {
                                        try
                                        {
                                            lastHeartBeat = DateTime.Parse(hb);
                                        }
                                        catch (Exception fe)
                                        {
                                            log4.Debug("Can not parse datetime for last_heartbeat ("
                                                + hb + "), using datetime.minvalue.", fe);
                                            lastHeartBeat = DateTime.MinValue;
                                        }
                                    }
                                    break;
                                case "system":
                                    foreach (XmlNode sysNode in node.ChildNodes)
                                    {
                                        switch (sysNode.Name)
                                        {
                                            case "uptime":
                                                string os = sysNode.InnerText;
                                                // Uptime text is four colon-separated integers read
                                                // as days, hours, minutes and seconds, so 2:3:4:5
                                                // gives 2 days, 3 hours, 4 minutes and 5 seconds;
                                                // fewer than four parts throws and aborts the parse.
                                                string[] split = os.Split(':');
                                                uptime = new TimeSpan(int.Parse(split[0]), int.Parse(split[1]),
                                                    int.Parse(split[2]), int.Parse(split[3]));
                                                break;
                                            case "version":
                                                currentSatelliteVersion = sysNode.InnerText;
                                                break;
                                            case "services":
                                                foreach (XmlNode service in sysNode.ChildNodes)
                                                {
                                                    string ind = service.Name;
                                                    string state = service.InnerText;
                                                    // Only the first state reported for a given service
                                                    // name is kept.
                                                    if (!serviceInfos.ContainsKey(ind))
                                                    {
                                                        serviceInfos.Add(ind, state);
                                                    }
                                                }
                                                break;
                                            case "storage":
                                                foreach (XmlNode storNode in sysNode.ChildNodes)
                                                {
                                                    string a = storNode.Attributes["letter"].Value;
                                                    // The first child is read as total size and the last
                                                    // child as free space, both in bytes; a node with a
                                                    // single child gives the same value for both, and so
                                                    // zero used.
                                                    long csize = long.Parse(storNode.FirstChild.InnerText);
                                                    long cfree = long.Parse(storNode.LastChild.InnerText);
                                                    StorageItem sItem = new StorageItem();
                                                    sItem.Name = a;

                                                    // Integer division truncates to whole GiB:
                                                    // 500,000,000,000 bytes gives 465 and
                                                    // 100,000,000,000 gives 93, so used becomes 372
                                                    // rather than about 372.5.
                                                    var y = csize / 1024 / 1024 / 1024;
                                                    var z = cfree / 1024 / 1024 / 1024;
                                                    var diff = y - z;

                                                    log4.Debug($"Storage {a}: sizeGiB={y}, freeGiB={z}, usedGiB={diff}");

                                                    sItem.Size = y;
                                                    sItem.Free = z;
                                                    sItem.Used = diff;

                                                    // Drive letters are unique keys, so a repeated
                                                    // letter keeps its first reading.
                                                    if (!storage.ContainsKey(a))
                                                    {
                                                        storage.Add(a, sItem);
                                                    }
                                                }
                                                break;
                                            default:

                                                break;
                                        }
                                    }
                                    break;
                                default:

                                    break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Only marks the error and logs the raw response; execution continues, so
                        // noValidXml can appear alongside values computed from partial data.
                        result.State = ResultState.Error;
                        result.addValue("noValidXml", new ResultValue(ResultState.Error));
                        sysSummary.AppendLine("--ERROR: Result is not compatible with sensor/XML. ");
                        log4.Debug("Output not compatible with XML: " + xmlRes, e);
                    }

                    //Current online available version---------
                    string onlineRes = string.Empty;
                    // A failure to read the published version is only logged; both version strings
                    // then stay empty, and the version section is left out of the result.
                    try
                    {
                        onlineRes = getXMLRespsonse(ONLINE_VERS, link);
                        var doc2 = new XmlDocument();
                        // Whitespace is trimmed first because XmlDocument.LoadXml rejects any
                        // content that comes before an XML declaration.
                        doc2.LoadXml(onlineRes.Trim());

                        foreach (XmlNode node in doc2["satellite"].ChildNodes)
                        {
                            switch (node.Name)
                            {
                                case "version":
                                    remoteSatelliteVersion = node.InnerText;
                                    break;
                                case "date":
                                    remoteSatelliteDate = node.InnerText;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    catch (Exception e)
                    {

                        log4.Debug("Could not read version. Raw version info:  ");
                        log4.Debug(onlineRes);
                        log4.Debug("Terra Cloud Sat Rep, online check failed", e);
                    }

                    //Sys Info Value
                    var sysInfoValue = new ResultValue(ResultState.Info);

                    var sysErr = false;
                    // Versions are compared as plain text, so any difference, including formatting
                    // alone, is reported as outdated. Outdated is Info only and does not change
                    // the overall state.
                    if (!string.IsNullOrEmpty(currentSatelliteVersion) && !string.IsNullOrEmpty(remoteSatelliteVersion))
                    {
                        if (currentSatelliteVersion == remoteSatelliteVersion)
                        {
                            sysSummary.AppendLine("---OK: Current version is up to date! ( " + currentSatelliteVersion + " )");
                            sysInfoValue.addValue("versState", ResultState.OK);
                        }
                        else
                        {
                            sysSummary.AppendLine("---INFO: Current version is outdated! ( " + currentSatelliteVersion + " )");
                            sysSummary.AppendLine("---------Online version is " + remoteSatelliteVersion + " (" + remoteSatelliteDate + ")");
                            sysInfoValue.addValue("versState", ResultState.Info);
                        }

                        sysInfoValue.addValue("versLocal", currentSatelliteVersion);
                        sysInfoValue.addValue("versOnline", remoteSatelliteVersion);
                        sysInfoValue.addValue("versDate", remoteSatelliteDate);
                        sysSummary.AppendLine();
                    }
                    // Days are not rolled into larger units, so an uptime of 40 days prints as 40
                    // days.
                    if (uptime != TimeSpan.MinValue)
                    {
                        string us = string.Format("{0} days, {1} hours , {2} minutes , {3} seconds",
                            uptime.Days, uptime.Hours, uptime.Minutes, uptime.Seconds);
                        sysSummary.AppendLine("---INFO: Uptime since " + us);
                        sysInfoValue.addValue("uptime", us);
                    }

                    if (lastHeartBeat != DateTime.MinValue)
                    {
                        // A heartbeat older than the limit fails: with maxDaysSinceLastHeartbeat
                        // set to 2, a heartbeat three days back lies before now minus two days and
                        // sets Error.
                        if (lastHeartBeat < DateTime.Now.AddDays(-maxDaysSinceLastHeartbeat))
                        {
                            sysInfoValue.addValue("beatState", ResultState.Error);
                            result.State = ResultState.Error;
                            sysSummary.AppendLine("---ERROR: Last heartbeat was at " + lastHeartBeat.ToString());
                            sysErr = true;
                        }
                        else
                        {
                            sysSummary.AppendLine("---OK: Last heartbeat was at " + lastHeartBeat.ToString());
                            sysInfoValue.addValue("beatState", ResultState.OK);
                        }

                        sysSummary.AppendLine();
                        sysInfoValue.addValue("date", lastHeartBeat.ToString());
                    }

                    //Test if API-Result is old
                    if (terraApiResult != null)
                    {
                        // In practice only a cached result can exceed the limit: a copy saved 13
                        // hours ago gives a TotalHours of 13, which is over 12 and fails the
                        // check.
                        var restTime = DateTime.Now - terraApiResult.Timestamp;
                        if (restTime.TotalHours > 12)
                        {
                            sysInfoValue.addValue("apiDateState", ResultState.Error);
                            result.State = ResultState.Error;
                            sysSummary.AppendLine("---ERROR: Last API result is from " + terraApiResult.Timestamp.ToString());
                            sysErr = true;
                        }
                        else
                        {
                            sysInfoValue.addValue("apiDateState", ResultState.OK);
                            sysSummary.AppendLine("---OK: Last API result is from " + terraApiResult.Timestamp.ToString());
                        }

                        sysInfoValue.addValue("apiDate", terraApiResult.Timestamp);
                    }

                    // summaryState reflects only the heartbeat and API-age checks, because the
                    // version comparison never sets sysErr.
                    if (sysErr)
                    {
                        sysInfoValue.addValue("summaryState", ResultState.Error);
                    }
                    else
                    {
                        sysInfoValue.addValue("summaryState", ResultState.OK);
                    }


                    result.addValue("sysInfo", sysInfoValue);

                    //Job Overview Value
                    var jobsReplicated = false;
                    // Collects one value for each job that has a newest safeset; jobs without one
                    // are left out of every count.
                    var jobs = new List<ResultValue>();
                    // Counts jobs whose replication age check passed or was disabled.
                    var successJobiesCount = 0;

                    foreach (var customer in services)
                    {
                        foreach (var ag in customer.Agents)
                        {
                            foreach (var aJob in ag.Jobs)
                            {
                                JobSafeSet newest = null;

                                if (newest == null)
                                {
                                    // getNewestSafeSet picks the safeset that the job is judged
                                    // by; when it returns null, the job is skipped.
                                    newest = aJob.getNewestSafeSet();
                                }

                                if (newest != null)
                                {
                                    // Set for every evaluated job, whether or not its newest
                                    // safeset is replicated; it only records that at least one job
                                    // was checked.
                                    jobsReplicated = true;
                                    ResultValue item = null;

                                    sysSummary.AppendLine("---Job/Agent/Customer: " + aJob.Name + "/" + ag.Name + "/" + customer.Name);
                                    sysSummary.AppendLine("------INFO: ID of safeset is " + newest.Id);
                                    bool itemErr = false;
                                    // A negative limit disables the age check, and the job counts
                                    // as OK. With a limit of 1.5, a newest backup older than 36
                                    // hours is an error.
                                    if (maxDaysWithoutAReplication >= 0)
                                    {
                                        if (newest.LastBackup < DateTime.Now.AddDays(-maxDaysWithoutAReplication))
                                        {
                                            item = new ResultValue(ResultState.Error);
                                            item.addValue("sfSetState", ResultState.Error);
                                            result.State = ResultState.Error;
                                            itemErr = true;
                                            sysSummary.AppendLine("------ERROR: Last replication date is " + newest.LastBackup.ToString());
                                        }
                                        else
                                        {
                                            item = new ResultValue(ResultState.OK);
                                            item.addValue("sfSetState", ResultState.OK);

                                            sysSummary.AppendLine("------OK: Last replication date is " + newest.LastBackup.ToString());
                                        }
                                    }
                                    else
                                    {
                                        item = new ResultValue(ResultState.OK);
                                        item.addValue("sfSetState", ResultState.OK);
                                        sysSummary.AppendLine("------OK: Last replication date is " + newest.LastBackup.ToString());
                                    }

                                    // Replication is reported as Info and does not by itself fail
                                    // the job.
                                    if (newest.IsReplicated)
                                    {
                                        sysSummary.AppendLine("------INFO: Replicated!");
                                        item.addValue("replicated", 1);
                                        item.addValue("replicatedState", ResultState.Info);

                                        //Okay we gotta replicant but is it sufficent?
                                        //(Override error for this agent thats okay)
                                        if (maxDaysReplicantDone >= 0)
                                        {
                                            // A replicated backup counts toward the minimum only
                                            // when it is newer than the limit. With a negative
                                            // maxDaysReplicantDone nothing is counted, so any
                                            // positive minimum cannot be met.
                                            if (newest.LastBackup > DateTime.Now.AddDays(-maxDaysReplicantDone))
                                            {
                                                replicantDoneCounter++;
                                            }
                                        }

                                    }
                                    else
                                    {
                                        sysSummary.AppendLine("------INFO: Not replicated!");
                                        item.addValue("replicatedState", ResultState.Info);
                                        item.addValue("replicated", 0);
                                    }

                                    if (!itemErr)
                                    {
                                        successJobiesCount++;
                                    }

                                    sysSummary.AppendLine("------INFO: Backup size: " + newest.UsedStorageGB + " GB");
                                    item.addValue("sizeGB", newest.UsedStorageGB);
                                    item.addValue("sId", newest.Id);
                                    item.addValue("backup", newest.LastBackup.ToString());

                                    item.addValue("name", aJob.Name);
                                    item.addValue("aName", ag.Name);
                                    item.addValue("cName", customer.Name);

                                    jobs.Add(item);

                                }

                            }
                        }
                    }
                    // No job produced a newest safeset, for example because every job was ignored
                    // or had no safesets, so the check is treated as failed.
                    if (!jobsReplicated)
                    {
                        sysSummary.AppendLine("---ERROR: No safeset checked! Please make sure that there are valid jobs!");
                        result.State = ResultState.Error;
                        result.addValue("noCheckDone", new ResultValue(ResultState.Error));
                    }
                    else if (jobs.Count > 0)
                    {
                        ResultValue jobOVVal = null;
                        // The overview fails if any job failed its age check or too few recent
                        // replicants were found; with 3 jobs, 2 successes and a minimum of 0, it
                        // still fails on the count mismatch.
                        if (successJobiesCount != jobs.Count || replicantDoneCounter < amountReplicantMinDone)
                        {
                            result.State = ResultState.Error;
                            jobOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            jobOVVal = new ResultValue(ResultState.OK);
                        }
                        jobOVVal.addValue("succCnt", successJobiesCount);
                        jobs.ForEach(delegate (ResultValue item) { jobOVVal.addValue("items", item); });

                        //Amount of Replicants Checking
                        if (amountReplicantMinDone > 0)
                        {
                            // Repeats the minimum test only to add a dedicated state and summary
                            // line, and it runs only when the minimum is positive.
                            if (replicantDoneCounter < amountReplicantMinDone)
                            {
                                jobOVVal.addValue("replicantMinState", ResultState.Error);
                                result.State = ResultState.Error;
                                sysSummary.AppendLine("---ERROR: Minimum amount of replicants not reached! Found " + replicantDoneCounter + ", needed were " + amountReplicantMinDone);
                            }
                            else
                            {
                                jobOVVal.addValue("replicantMinState", ResultState.OK);
                                sysSummary.AppendLine("---OK: Minimum amount of replicants reached! Found " + replicantDoneCounter + ", needed were " + amountReplicantMinDone);
                            }
                        }
                        // Stores the required minimum, not the number actually found.
                        jobOVVal.addValue("replicantCount", amountReplicantMinDone);

                        result.addValue("jobList", jobOVVal);
                    }

                    //Service Overview

                    if (serviceInfos.Count > 0)
                    {
                        sysSummary.AppendLine();
                        sysSummary.AppendLine("Service Overview");
                        sysSummary.AppendLine("--------------------------------------");
                        int scheck = 0;
                        var svcs = new List<ResultValue>();

                        foreach (KeyValuePair<string, string> pair in serviceInfos)
                        {

                            ResultValue svcItem = null;
                            // Only the two listed state strings count as running; any other text,
                            // including an empty one, fails the service and the overall result.
                            if (pair.Value != "Running" && pair.Value != "Wird ausgeführt")
                            {
                                svcItem = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                sysSummary.AppendLine("---ERROR: Service " + pair.Key + " state is " + pair.Value);
                            }
                            else
                            {
                                scheck++;
                                svcItem = new ResultValue(ResultState.OK);
                                sysSummary.AppendLine("---OK: Service " + pair.Key + " state is " + pair.Value);
                            }
                            svcItem.addValue("svcName", pair.Key);
                            svcItem.addValue("svcState", pair.Value);
                            svcs.Add(svcItem);
                        }

                        if (svcs.Count > 0)
                        {
                            ResultValue svcOVVal = null;
                            // Fails unless every listed service counted as running; scheck holds
                            // the number that did.
                            if (scheck != svcs.Count)
                            {
                                result.State = ResultState.Error;
                                svcOVVal = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                svcOVVal = new ResultValue(ResultState.OK);
                            }
                            svcOVVal.addValue("startCnt", scheck);
                            svcs.ForEach(delegate (ResultValue item) { svcOVVal.addValue("items", item); });

                            result.addValue("svcInfo", svcOVVal);
                        }

                    }

                    //Storage Overview
                    if (maxStorageUsage != -1)
                    {
                        // Only exactly -1 skips this section; any other value, including other
                        // negative numbers, runs it.
                        sysSummary.AppendLine();
                        sysSummary.AppendLine("Storage Overview");
                        sysSummary.AppendLine("--------------------------------------");

                        var stors = new List<ResultValue>();
                        int scheck = 0;
                        foreach (KeyValuePair<string, StorageItem> pair in storage)
                        {
                            ResultValue storItem = null;

                            // getPercentage works on the truncated whole-GiB figures stored during
                            // parsing, so each drive is judged on those rounded-down values.
                            var sPerc = pair.Value.getPercentage();

                            // Usage exactly at the limit passes and only a strictly greater value
                            // fails, so 90 against a limit of 90 is OK.
                            if (sPerc > maxStorageUsage)
                            {
                                storItem = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                sysSummary.AppendLine("---ERROR: Storage " + pair.Key + " usage is " + sPerc + "% ( " + pair.Value.Used + "  /  " + pair.Value.Size + " GB )");
                            }
                            else
                            {
                                scheck++;
                                storItem = new ResultValue(ResultState.OK);
                                sysSummary.AppendLine("---OK: Storage " + pair.Key + " usage is " + sPerc + "% ( " + pair.Value.Used + "  /  " + pair.Value.Size + " GB )");
                            }
                            storItem.addValue("name", pair.Key);
                            storItem.addValue("perc", sPerc);
                            storItem.addValue("usedGB", pair.Value.Used);
                            storItem.addValue("sizeGB", pair.Value.Size);
                            stors.Add(storItem);
                        }

                        // When no drives were reported, no storInfo value is added at all, rather
                        // than an error.
                        if (stors.Count > 0)
                        {
                            ResultValue storOVVal = null;
                            if (scheck != stors.Count)
                            {
                                result.State = ResultState.Error;
                                storOVVal = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                storOVVal = new ResultValue(ResultState.OK);
                            }

                            storOVVal.addValue("succCnt", scheck);
                            stors.ForEach(delegate (ResultValue item) { storOVVal.addValue("items", item); });

                            result.addValue("storInfo", storOVVal);
                        }

                    }
                }


            }
            catch (Exception ex)
            {
                // Any exception that the inner handlers do not catch ends up here; values added
                // before it remain in the result alongside unknownErr.
                log4.Error("TerraCloudSatellite , exec", ex);

                sysSummary.AppendLine("Unknown error occured while executing the Terra Cloud Satellite Replication check!");
                result.State = ResultState.Error;
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }

            // Runs after both the normal path and the outer catch, so the caller receives the
            // summary text in either case.
            result.Message = sysSummary.ToString();
            return result;
        }

        /// <summary>
        /// Reports whether a specific registry key exists under HKEY_LOCAL_MACHINE; any failure to
        /// open it, such as missing permission, is swallowed and reported as not found.
        /// </summary>
        public bool isProductInstalledLocally()
        {
            bool found = false;
            RegistryKey key = null;

            try
            {
                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EVault\InfoStage\Director");
                if (key != null)
                {
                    found = true;//Data Protection Satellite installed  
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                // Closing is wrapped separately, so a failure there cannot replace the return
                // value with an exception.
                try
                {
                    if (key != null)
                    {
                        key.Close();
                        key = null;
                    }
                }
                catch (Exception)
                {

                }
            }

            return found;
        }

        /// <summary>
        /// WebClient exposes no timeout setting, so the timeout is set on each request as it is
        /// created.
        /// </summary>
        class MyWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest w = base.GetWebRequest(uri);
                // 150000 ms is 150 seconds per request, instead of the 100-second default of
                // WebRequest.
                w.Timeout = 150000;
                return w;
            }
        }

        /// <summary>
        /// Used for absolute URLs; passing an empty host skips the placeholder substitution.
        /// </summary>
        public string getXMLRespsonse(string targetURL, IContainerLink link)
        {
            return getXMLRespsonse(targetURL, string.Empty, link);
        }

        /// <summary>
        /// Returns the first non-empty body from up to four attempts, sleeping 5 seconds before
        /// each retry: WebClient with the system proxy, a plain HttpWebRequest, WebClient again,
        /// and finally a request sent through the link. If all four come back empty it throws, so
        /// callers must catch.
        /// </summary>
        public string getXMLRespsonse(string targetURL, string host, IContainerLink link)
        {
            string xml = string.Empty;

            var webClient = new MyWebClient();
            if (!string.IsNullOrEmpty(host))
            {
                // With a host given, the {0} placeholder becomes that host; a URL without a
                // placeholder is returned unchanged.
                targetURL = string.Format(targetURL, host);
            }

            log4.Debug("Checking URL " + targetURL);

            try
            {
                //Couldn't use Quanevex.DataTypes.HttpRequest because of missing 
                //user agent and other important headers
                webClient.Proxy = WebRequest.GetSystemWebProxy();

                // An exception and an empty body are treated alike; either one moves on to the
                // next attempt.
                xml = webClient.DownloadString(targetURL);
            }
            catch (Exception e)
            {
                log4.Debug("Exception Try 1...", e);
            }

            if (string.IsNullOrEmpty(xml))
            {
                log4.Debug("Empty, take a nap (5s) and try again (1)");
                //Attempt 2 take a nap
                Thread.Sleep(5000);

                try
                {

                    // This attempt uses a separate HttpWebRequest, without the custom timeout or
                    // the explicit proxy set on the WebClient.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetURL);

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        xml = reader.ReadToEnd();
                    }
                }
                catch (Exception e)
                {
                    log4.Debug("Exception Try 2...", e);
                }


                if (string.IsNullOrEmpty(xml))
                {
                    log4.Debug("Empty, take a nap (5s) and try again (2)");
                    //Attempt 3 take a nap
                    Thread.Sleep(5000);

                    try
                    {
                        // Reuses the same client, so its proxy and 150-second timeout apply again.
                        xml = webClient.DownloadString(targetURL);
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Exception Try 3...", e);
                    }

                    if (string.IsNullOrEmpty(xml))
                    {
                        log4.Debug("Empty, trying with occ connection via link");
                        Thread.Sleep(5000);

                        try
                        {
                            //Attempt 4, use the occ connection (link) to sample the internal server
                            HttpRequest request = new HttpRequest(targetURL);
                            request.timeout = 150000;

                            // The last attempt sends the request through the link instead of a
                            // direct connection, and its behaviour depends on that link.
                            xml = link.sendHttpMessage(request);
                        }
                        catch (Exception e)
                        {
                            log4.Debug("Exception Try 4, first via occ...", e);
                        }

                        if (string.IsNullOrEmpty(xml))
                        {
                            log4.Debug("No API-XML so far, giving up, throwing ahead. ");
                            // This is the only exit that throws: getSatelliteReplikationInfo
                            // catches it and turns to the cache, while getJobs lets it propagate.
                            throw new Exception("Terra API empty, give-up");
                        }
                    }

                }

            }
            return xml;
        }

        public List<string> getJobs(string host, IContainerLink link)
        {
            // Called outside the try, so a failed fetch throws to the caller instead of returning
            // an empty list.
            string xmlRes = getXMLRespsonse(URL, host, link);
            var doc = new XmlDocument();

            List<string> em = new List<string>();

            try
            {
                doc.LoadXml(xmlRes);
                // Parse errors are logged, and any keys gathered before the failure are still
                // returned.
                foreach (XmlNode node in doc["satellitestatus"].ChildNodes)
                {
                    if (node.Name == "customer")
                    {

                        foreach (XmlNode nodeAgent in node.ChildNodes)
                        {
                            // Reads the agent node's name attribute, so each key has the
                            // agent|-|job form that the ignore check expects.
                            string customerName = nodeAgent.Attributes["name"].Value;
                            foreach (XmlNode job in nodeAgent.ChildNodes)
                            {
                                StringBuilder sb = new StringBuilder();
                                string jobName = job.Attributes["name"].Value;
                                sb.Append(customerName + "|-|" + jobName);
                                em.Add(sb.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("List generation not possible. ", e);
            }

            return em;
        }

        /// <summary>
        /// True only when db has been assigned and holds a non-empty apiData entry.
        /// </summary>
        public bool doesSaveGameExists()
        {
            bool ret = false;
            if (this.db != null && !string.IsNullOrEmpty(this.db.readFromDB("apiData")))
            {
                ret = true;
            }
            return ret;
        }

        public void saveCurrentResult(TerraAPIResult chkDskRes)
        {
            try
            {
                // Serialized as JSON including Timestamp, so loadCurrentResult restores the
                // original fetch time; a failure here is only logged.
                var json = JsonConvert.SerializeObject(chkDskRes);
                if (this.db != null)
                {
                    this.db.saveInDB("apiData", json);
                }
            }
            catch (Exception e)
            {
                log4.Debug("TerraAPI, saving result failed", e);
            }
        }

        public TerraAPIResult loadCurrentResult()
        {
            TerraAPIResult ret = null;
            try
            {
                if (this.db != null)
                {
                    // If db is unset or deserialization throws, the return value stays null.
                    ret = JsonConvert.DeserializeObject<TerraAPIResult>(this.db.readFromDB("apiData"));
                }
            }
            catch (Exception e)
            {
                log4.Debug("TerraAPI, loading result failed", e);
            }
            return ret;
        }
    }
}
