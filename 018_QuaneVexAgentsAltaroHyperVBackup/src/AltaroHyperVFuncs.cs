/*
 * Builds a health check for a backup product from its Windows services and its Application event
 * log entries, with two source-name variants chosen by the isHornet flag.
 * getAltaroHyperVBackupHealth is the entry point and fills the Result it receives. It first calls
 * isInstalled and then checks the matching automatic services. Next, getJobs reduces recent events
 * to the newest event for each job type and name, and the entry point tallies backup, restore and
 * offsite results from them. Finally it calls getSuccessfullJobs, which counts success events over
 * the longer maxDays window; a count of zero makes the result Critical. The class keeps no state
 * of its own beyond a logger and constants, so every call reads services and the event log afresh.
 */
using log4net;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Management;
using System.Text;
using System.Threading;
using QuaneVex.Agents.Helpers.ServiceInfo;

namespace QuaneVex.Agents.AltaroHyperVBackupAgent
{
    /// <summary>
    /// The only fields are static and readonly or const, so one instance can be reused across
    /// checks without carrying anything over from one check to the next.
    /// </summary>
    class AltaroHyperVFuncs
    {
        // log4net instance
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AltaroHyperVBackupAgent));

        // Event IDs (Hornetsecurity - Altaro)
        private const int SUCCESSFULL_BACKUP_ID = 5000;
        /// <summary>
        /// Each outcome has a plain ID and a PHY_SER counterpart, and getJobs maps both IDs of a
        /// pair to the same job type and state.
        /// </summary>
        private const int SUCCESSFULL_PHY_SER_BACKUP_ID = 5100;
        private const int WARNING_BACKUP_ID = 5001;
        private const int WARNING_PHY_SER_BACKUP_ID = 5101;
        private const int FAILED_BACKUP_ID = 5002;
        private const int FAILED_PHY_SER_BACKUP_ID = 5102;

        /// <summary>
        /// Restore outcomes have only a success pair and a failure pair of IDs here.
        /// </summary>
        private const int SUCCESSFULL_RESTORE_ID = 5003;
        private const int SUCCESSFULL_PHY_SER_RESTORE_ID = 5103;
        private const int FAILED_RESTORE_ID = 5004;
        private const int FAILED_PHY_SER_RESTORE_ID = 5104;

        /// <summary>
        /// getJobs labels these offsite outcomes with the type offsidecopy, and the entry point's
        /// third branch handles them.
        /// </summary>
        private const int SUCCESSFULL_OFFSITE_ID = 5005;
        private const int SUCCESSFULL_PHY_SER_OFFSITE_ID = 5105;
        private const int WARNING_OFFSITE_ID = 5006;
        private const int WARNING_PHY_SER_OFFSITE_ID = 5106;
        private const int FAILED_OFFSITE_ID = 5007;
        private const int FAILED_PHY_SER_OFFSITE_ID = 5107;

        // TimeSpan for comparing the hashset of events
        private const int TIMESPAN_TO_COMPARE = 5;

        // defining Various Sources for Hornedsecurity and Altaro.
        // Hornet and Altaro each have 4 different event log sources.
        private const string HORNET_SOURCE = "Hyper-V Backup";
        /// <summary>
        /// Each variant has four source names. getJobs and getSuccessfullJobs read all four sources
        /// of one variant, chosen by isHornet.
        /// </summary>
        private const string HORNET_NEW = "VM Backup";
        private const string HORNET_NEW_NEW = "VM Backup Engine";
        private const string HORNET_PHY_SER = "Physical Server Backup";

        /// <summary>
        /// These names are used when isHornet is false, and ALTARO_PHY_SER also serves as the
        /// fallback in getSuccessfullJobs.
        /// </summary>
        private const string ALTARO_SOURCE = "Altaro Hyper-V Backup";
        private const string ALTARO_NEW = "Altaro VM Backup";
        private const string ALTARO_NEW_NEW = "Altaro VM Backup Engine";
        private const string ALTARO_PHY_SER = "Altaro Physical Server Backup";

        // There appear to be three services always running. (So "SenderService.exe" was wrong.)
        // Appearently SenderService.exe exists, but appears to be unused since Altaro 5.8 and SubscriptionService.exe appears not to be viable choice either.
        private const string BACKUP_SRV = "Altaro.HyperV.WAN.RemoteService.exe";
        private const string BACKUP_CTRL = "Altaro.HyperV.ServiceController.exe";
        private const string BACKUP_ENG = "Altaro.HyperV.ServiceEngine";

        /// <summary>
        /// Sums up the current Backup, Restore and Offsite State.
        /// </summary>
        /// <param name="maxDays"></param>
        /// <param name="ignoreOffsiteCopy"></param>
        /// <param name="ignoreWarnings"></param>
        /// <param name="hours"></param>
        /// <param name="isHornet"> </param>
        /// <param name="result"> </param>
        /// <returns></returns>
        public Result getAltaroHyperVBackupHealth(double maxDays, bool ignoreOffsiteCopy, bool ignoreWarnings, int hours,
            string ignoredJobTypesRAW, bool isHornet, Result result)
        {
            // init the result
            var resultMsg = new StringBuilder();
            // Fills the caller's Result in place and returns that same object. result.State is
            // only ever set to Critical in this method and never back to Ok, so the state the
            // caller passed in stands unless a check fails. MeasurementValues is replaced by a
            // fresh Count set before anything else, so values from an earlier run on the same
            // Result are dropped.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Count);

            // The flag picks the heading here, the service search terms below and, through the
            // helpers, which event sources are read.
            if (!isHornet)
            {
                resultMsg.AppendLine("Altaro Backup Overview");
                resultMsg.AppendLine("--------------------------------------");
            }
            else
            {
                resultMsg.AppendLine("Hornet Backup Overview");
                resultMsg.AppendLine("--------------------------------------");
            }

            var ignoreList = new List<string>();

            // Any exception in the whole check falls to the catch at the end, which marks the
            // result Critical with unknownErr. That includes exceptions from parsing the ignore
            // list and from SourceExists. Values added before the exception stay in the result.
            try
            {
                // Entries are tested later with List.Contains against BACKUP, RESTORE and OFFSITE,
                // which is an exact, case-sensitive match. Any other token leaves the job checks
                // unchanged.
                ignoreList = OCCRemoteListParser.parseRemoteList(ignoredJobTypesRAW);

                // In case no event log source exists.
                if (!isInstalled())
                {
                    // Without a registered source, neither services nor events are examined, and
                    // the result ends Critical with only the sourcenotfound value added here.
                    var nosource = new ResultValue(ResultState.Critical);
                    result.addValue("sourcenotfound", nosource);
                    resultMsg.AppendLine("No Altaro events found");
                    result.State = ResultState.Critical; // Hardly updates the statedescription
                }
                else
                {
                    resultMsg.AppendLine("Service Check:");
                    resultMsg.AppendLine();

                    // checks which services should be running.
                    // Any Service that should be running has the String "Altaro" or "Hornet" in its Display name.
                    var serviceCollection = new List<ServiceController>();

                    if (isHornet)
                    {
                        // The first query uses a display-name term plus a physical-server term
                        // with the flag true. Only when it returns nothing is a second query, with
                        // the flag false and an executable-style term, appended to the still empty
                        // list.
                        serviceCollection = Services.getAutomaticServices(new List<string> {"Hornetsecurity", "Physical Server Backup Service"}, true);
                        if (serviceCollection.Count == 0)
                        {
                            log4.Debug("Could not find Hornetsecurity in Display name, checking everything else");
                            //Quick patch for hornet being even more different.
                            serviceCollection.AddRange(Services.getAutomaticServices(new List<string> {"Hornetsecurity", "Altaro.PhysicalBackup.Service.exe"}, false));
                        }
                    }
                    else
                    {
                        // Same two-step lookup as the other variant, with its own leading term, so
                        // an empty first query falls through to the broader second one.
                        serviceCollection = Services.getAutomaticServices(new List<string> {"Altaro", "Physical Server Backup Service"}, true);
                        if (serviceCollection.Count == 0)
                        {
                            log4.Debug("Could not find Altaro in Display name, checking everything else");
                            serviceCollection.AddRange(Services.getAutomaticServices(new List<string> {"Altaro", "Altaro.PhysicalBackup.Service.exe"}, false));
                        }
                    }

                    var serviceStates = new List<ResultValue>();
                    var correctCounter = 0;
                    // Every service found yields one ResultValue holding its display name, service
                    // name and status text. Any status other than Running, for example
                    // StartPending, Paused or Stopped, makes that entry and the whole result
                    // Critical.
                    foreach (var svc in serviceCollection)
                    {
                        ResultValue rvalue=null;
                        if (svc.Status != ServiceControllerStatus.Running)
                        {
                            result.State = ResultState.Critical;
                            rvalue = new ResultValue(ResultState.Critical);
                            resultMsg.AppendLine("-ERROR: " + svc.DisplayName + " has a bad state " + svc.Status.ToString());
                        }
                        else
                        {
                            correctCounter++;
                            rvalue = new ResultValue(ResultState.Ok);
                            resultMsg.AppendLine("-OK: " + svc.DisplayName + " has state " + svc.Status.ToString());
                        }
                        rvalue.addValue("dispName", svc.DisplayName);
                        rvalue.addValue("svcName", svc.ServiceName);
                        rvalue.addValue("svcState", svc.Status.ToString());
                        serviceStates.Add(rvalue);
                    }


                    // An empty collection after both queries is Critical with noservice. Otherwise
                    // the svcInfo overview is Critical whenever correctCounter falls short of the
                    // number checked; for example, 2 running out of 3 gives startCnt 2 and
                    // Critical.
                    if (serviceCollection.Count == 0)
                    {
                        result.State = ResultState.Critical;
                        var svcError = new ResultValue(ResultState.Critical);
                        resultMsg.AppendLine("-ERROR: No service has been found!");
                        result.addValue("noservice", svcError);
                    }
                    else
                    {
                        ResultValue svcOVVal = null;
                        if (correctCounter != serviceStates.Count)
                        {
                            result.State = ResultState.Critical;
                            svcOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            svcOVVal = new ResultValue(ResultState.Ok);
                        }

                        svcOVVal.addValue("startCnt", correctCounter);
                        serviceStates.ForEach(item =>
                        {
                            svcOVVal.addValue("items", item);
                        });

                        result.addValue("svcInfo", svcOVVal);
                    }


                    // getJobs holds at most one job per type and name, the newest one within the
                    // last hours hours, so the counts below are per job and not per event. A VM
                    // whose backup failed at 10:00 and succeeded at 12:00 counts once, as a
                    // success.
                    var jobList = getJobs(isHornet, hours);
                    var backupStates = new StringBuilder();
                    var restoreStates = new StringBuilder();
                    var offsiteCopyStates = new StringBuilder();

                    // Each category keeps a success count, a failure count and the number of jobs
                    // examined. A warning accepted under ignoreWarnings adds to both its success
                    // and its failure count.
                    var successfullBackupJobs = 0;
                    var failedBackupJobs = 0;
                    var backupCountCheck = 0;

                    var successfullRestoreJobs = 0;
                    var failedRestoreJobs = 0;
                    var restoreCountCheck = 0;

                    var successfullOffsiteCopyJobs = 0;
                    var failedOffsiteCopyJobs = 0;
                    var offsiteCopyCountCheck = 0;

                    // These lists collect the per-job values that become the items of each
                    // category's overview value.
                    var bkOVList = new List<ResultValue>();
                    var reOVList = new List<ResultValue>();
                    var ofOVList = new List<ResultValue>();

                    // Only logs the parsed tokens for diagnosis; they take effect in the branches
                    // below and in getSuccessfullJobs.
                    foreach (var ignoreType in ignoreList)
                    {
                        log4.Debug("Ignore Type: " + ignoreType);
                    }

                    // Keys have the form type||name; only the stored job is read here.
                    foreach (var job in jobList)
                    {
                        var jobValue = job.Value;
                        log4.Debug("Job: "+jobValue.Name+" Type: "+jobValue.Type);
                        //Backup
                        if (jobValue.Type == "backup")
                        {
                            // An ignored type is skipped before any counting, so its jobs reach no
                            // counter, list or message text.
                            if (ignoreList.Contains("BACKUP"))
                            {
                                continue;
                            }
                            log4.Debug("in Backup branch");
                            //in last 'option.Hours'
                            backupCountCheck++;

                            ResultValue bkRValue=null;
                            // An error, or a warning when ignoreWarnings is false, is Critical for
                            // the job and for the whole result. A warning when ignoreWarnings is
                            // true becomes a Warning-state entry that counts as successful, so the
                            // backup overview stays Ok.
                            if (jobValue.State == "error" || jobValue.State == "warning")
                            {
                                // The non-short-circuit & gives the same truth value as && here,
                                // because both operands are plain bools with no side effects.
                                if (jobValue.State == "warning" & ignoreWarnings)
                                {
                                    bkRValue = new ResultValue(ResultState.Warning);
                                    backupStates.AppendLine("INFO: Job " + jobValue.Name + " was not successfull");
                                    successfullBackupJobs++;
                                }
                                else
                                {
                                    bkRValue = new ResultValue(ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    backupStates.AppendLine("ERROR: Job " + jobValue.Name + " was not successfull");
                                }
                                // This runs after both branches above, so failedBackupJobs counts
                                // every error or warning job, including those also counted as
                                // successful.
                                failedBackupJobs++;
                                backupStates.AppendLine("--Time: " + jobValue.Date.ToString());
                                backupStates.AppendLine("--Msg: " + jobValue.Msg);
                                backupStates.AppendLine("--State:" + jobValue.State);
                                bkRValue.addValue("message", jobValue.Msg);
                                bkRValue.addValue("jobState", jobValue.State);
                            }
                            else
                            {
                                // Any state other than error or warning counts as success; getJobs
                                // supplies ok for these.
                                bkRValue = new ResultValue(ResultState.Ok);
                                successfullBackupJobs++;
                                backupStates.AppendLine("OK: Job " + jobValue.Name + " was successfull");
                                backupStates.AppendLine("--Time: " + jobValue.Date.ToString());
                            }
                            // Name and time are added for every backup job, while message and
                            // jobState are added above only for errors and warnings.
                            bkRValue.addValue("name", jobValue.Name);
                            bkRValue.addValue("time", jobValue.Date);
                            bkOVList.Add(bkRValue);
                        }
                        else if (jobValue.Type == "restore")
                        {
                            // Restore jobs follow the same rules as backups, except that jobState
                            // is added for every restore job, not only for failures.
                            if (ignoreList.Contains("RESTORE"))
                            {
                                continue;
                            }
                            log4.Debug("in Restore branch");
                            restoreCountCheck++;

                            ResultValue reRValue = null;
                            if (jobValue.State == "error" || jobValue.State == "warning")
                            {
                                if (jobValue.State == "warning" & ignoreWarnings)
                                {
                                    reRValue = new ResultValue(ResultState.Warning);
                                    successfullRestoreJobs++;
                                    restoreStates.AppendLine("INFO: Job " + jobValue.Name + " was not successfull");
                                }
                                else
                                {
                                    reRValue = new ResultValue(ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    restoreStates.AppendLine("ERROR: Job " + jobValue.Name + " was not successfull");
                                }
                                failedRestoreJobs++;
                                restoreStates.AppendLine("--Time: " + jobValue.Date.ToString());
                                restoreStates.AppendLine("--Msg: " + jobValue.Msg);
                                restoreStates.AppendLine("--State:" + jobValue.State);
                                reRValue.addValue("message", jobValue.Msg);
                            }
                            else
                            {
                                reRValue = new ResultValue(ResultState.Ok);
                                successfullRestoreJobs++;
                                restoreStates.AppendLine("OK: Job " + jobValue.Name + " was successfull");
                                restoreStates.AppendLine("--Time: " + jobValue.Date.ToString());
                            }
                            reRValue.addValue("name", jobValue.Name);
                            reRValue.addValue("time", jobValue.Date);
                            reRValue.addValue("jobState", jobValue.State);
                            reOVList.Add(reRValue);

                            //Offsite copy
                        }
                        else if (!ignoreOffsiteCopy)
                        {
                            // Every job that is neither backup nor restore lands here, which for
                            // getJobs output means type offsidecopy. With ignoreOffsiteCopy true,
                            // such jobs are dropped before the ignore list is consulted.
                            if (ignoreList.Contains("OFFSITE"))
                            {
                                continue;
                            }
                            offsiteCopyCountCheck++;

                            ResultValue ofRValue = null;
                            if (jobValue.State == "error" || jobValue.State == "warning")
                            {
                                if (jobValue.State == "warning" & ignoreWarnings)
                                {
                                    ofRValue = new ResultValue(ResultState.Warning);
                                    successfullOffsiteCopyJobs++;
                                    offsiteCopyStates.AppendLine("INFO: Job " + jobValue.Name + " was not successfull");
                                }
                                else
                                {
                                    ofRValue = new ResultValue(ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    offsiteCopyStates.AppendLine("ERROR: Job " + jobValue.Name + " was not successfull");
                                }
                                // Offsite failures add time and message lines to the text but no
                                // State line, unlike backups and restores.
                                failedOffsiteCopyJobs++;
                                offsiteCopyStates.AppendLine("--Time: " + jobValue.Date.ToString());
                                offsiteCopyStates.AppendLine("--Msg: " + jobValue.Msg);
                                ofRValue.addValue("message", jobValue.Msg);
                            }
                            else
                            {
                                ofRValue = new ResultValue(ResultState.Ok);
                                successfullOffsiteCopyJobs++;
                                offsiteCopyStates.AppendLine("OK: Job " + jobValue.Name + " was successfull");
                                offsiteCopyStates.AppendLine("--Time: " + jobValue.Date.ToString());
                            }
                            ofRValue.addValue("name", jobValue.Name);
                            ofRValue.addValue("time", jobValue.Date);
                            ofOVList.Add(ofRValue);
                        }
                    }

                    //backup
                    if (!ignoreList.Contains("BACKUP"))
                    {
                        // Zero examined backup jobs in the window adds a nobackups value, built
                        // without a state argument, and leaves result.State untouched.
                        if (backupCountCheck == 0)
                        {
                            var noBack = new ResultValue();
                            noBack.addValue("hours", hours);
                            result.addValue("nobackups", noBack);
                        }
                        else
                        {
                            ResultValue bkpOVVal=null;
                            // bkOVList.Count always equals backupCountCheck, so the overview is
                            // Critical exactly when some examined backup job was counted as failed
                            // without being accepted. For example, 4 jobs with 1 error give
                            // succCnt 3 and Critical.
                            if (successfullBackupJobs != bkOVList.Count)
                            {
                                result.State = ResultState.Critical;
                                bkpOVVal = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                bkpOVVal = new ResultValue(ResultState.Ok);
                            }

                            bkpOVVal.addValue("hours", hours);
                            bkpOVVal.addValue("succCnt", successfullBackupJobs);
                            bkOVList.ForEach(item =>
                            {
                                bkpOVVal.addValue("items", item);
                            });
                            result.addValue("backuplist", bkpOVVal);
                        }
                    }

                    //restore
                    if (!ignoreList.Contains("RESTORE"))
                    {
                        // As for backups, no restore jobs in the window only adds norestores and
                        // does not change the state.
                        if (restoreCountCheck == 0)
                        {
                            var noRestore = new ResultValue();
                            noRestore.addValue("hours", hours);
                            result.addValue("norestores", noRestore);
                        }
                        else
                        {
                            ResultValue restOVVal=null;
                            // Critical whenever any restore job was an error, or a warning without
                            // ignoreWarnings.
                            if (successfullRestoreJobs != reOVList.Count)
                            {
                                result.State = ResultState.Critical;
                                restOVVal = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                restOVVal = new ResultValue(ResultState.Ok);
                            }

                            restOVVal.addValue("hours", hours);
                            restOVVal.addValue("succCnt", successfullRestoreJobs);
                            reOVList.ForEach(item =>
                            {
                                restOVVal.addValue("items", item);
                            });
                            result.addValue("restorelist", restOVVal);
                        }
                    }

                    //offsiteCopy
                    if (!ignoreOffsiteCopy)
                    {
                        // The offsite overview is produced only when ignoreOffsiteCopy is false
                        // and OFFSITE is also absent from the ignore list.
                        if (!ignoreList.Contains("OFFSITE"))
                        {
                            if (offsiteCopyCountCheck == 0)
                            {
                                var noOffCop = new ResultValue();
                                noOffCop.addValue("hours", hours);
                                result.addValue("nooffcop", noOffCop);
                            }
                            else
                            {
                                ResultValue offCopOVVal=null;
                                if (successfullOffsiteCopyJobs != ofOVList.Count)
                                {
                                    result.State = ResultState.Critical;
                                    offCopOVVal = new ResultValue(ResultState.Critical);
                                }
                                else
                                {
                                    offCopOVVal = new ResultValue(ResultState.Ok);
                                }

                                offCopOVVal.addValue("hours", hours);
                                offCopOVVal.addValue("succCnt", successfullOffsiteCopyJobs);
                                ofOVList.ForEach(item =>
                                {
                                    offCopOVVal.addValue("items", item);
                                });
                                result.addValue("offcoplist", offCopOVVal);
                            }
                        }
                    }

                    // The category sections follow the service section in the message, and each
                    // detail block is appended only when it holds text.
                    resultMsg.AppendLine(successfullBackupJobs + " successfull backup jobs in the last 24 hours");
                    resultMsg.AppendLine(failedBackupJobs + " failed backup jobs in the last 24 hours");
                    if (backupStates.ToString() != string.Empty)
                    {
                        resultMsg.AppendLine(backupStates.ToString());
                    }
                    resultMsg.AppendLine();
                    resultMsg.AppendLine(successfullRestoreJobs + " successfull restore jobs in the last 24 hours");
                    resultMsg.AppendLine(failedRestoreJobs + " failed restore jobs in the last 24 hours");
                    if (restoreStates.ToString() != string.Empty)
                    {
                        resultMsg.AppendLine(restoreStates.ToString());
                    }
                    resultMsg.AppendLine();
                    resultMsg.AppendLine(successfullOffsiteCopyJobs + " successfull offside copies in the last 24 hours");
                    resultMsg.AppendLine(failedOffsiteCopyJobs + " failed offside copies in the last 24 hours");
                    if (offsiteCopyStates.ToString() != string.Empty)
                    {
                        resultMsg.AppendLine(offsiteCopyStates.ToString());
                    }

                    // All six measurements are written on this path even for ignored categories,
                    // which then stay 0.
                    result.MeasurementValues.setValue("successfull backups", successfullBackupJobs);
                    result.MeasurementValues.setValue("failed backups", failedBackupJobs);
                    result.MeasurementValues.setValue("successfull restores", successfullRestoreJobs);
                    result.MeasurementValues.setValue("failed restores", failedRestoreJobs);
                    result.MeasurementValues.setValue("successfull offcopies", successfullOffsiteCopyJobs);
                    result.MeasurementValues.setValue("failed offcopies", failedOffsiteCopyJobs);

                    // Ignoring all three types leaves nothing to judge, so that configuration is
                    // itself Critical with allIgnored; the maxDays check below still runs.
                    if (ignoreList.Contains("BACKUP") && ignoreList.Contains("OFFSITE") && ignoreList.Contains("RESTORE"))
                    {
                        result.State = ResultState.Critical;
                        result.addValue("allIgnored", new ResultValue(ResultState.Critical));
                    }
                    //
                    //At last: Is there no success in maxDays days? (that also means there hasn't been any at all)
                    if (getSuccessfullJobs(maxDays, isHornet, ignoreList) == 0)
                    {
                        // getSuccessfullJobs looks back maxDays days rather than hours and filters
                        // by the ignore list. Only a count of exactly 0 lands here, so its -1
                        // error return does not trigger this value. With its sleeps and retry, the
                        // call can block for more than 13 seconds when nothing is found.
                        result.State = ResultState.Critical;
                        resultMsg.AppendLine("Error: There has been no successfull job/restore/offcopies (for more than " + maxDays + " days!)");
                        var sucError = new ResultValue(ResultState.Critical);
                        sucError.addValue("days", maxDays);
                        result.addValue("nosuccessfulljobsince", sucError);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached from any failure inside the try, including SourceExists and the helper
                // reads; values already added to result are kept alongside unknownErr.
                log4.Error("Altaro / Hornetsecurity Hyper V backup", e);
                var crError = new ResultValue(ResultState.Critical);
                result.addValue("unknownErr", crError);
                result.State = ResultState.Critical;
                resultMsg.AppendLine("Error: No information was available");
            }
            // The message is assigned on every path, including after an exception, and carries
            // whatever sections were built so far.
            result.Message = resultMsg.ToString();
            return result;
        }

        /// <summary>
        /// Retrieves amount of successfull jobs
        /// </summary>
        /// <param name="daysAgo"> Number of days to go back.</param>
        /// <param name="isHornet"> </param>
        /// <returns></returns>
        private int getSuccessfullJobs(double daysAgo, bool isHornet, List<string> ignoredTypes)
        {
            // Counts success events, not jobs, across the four sources of the chosen variant over
            // daysAgo days. The sum starts at -1 and stays there if any read throws, because the
            // catch only logs.
            var sum = -1;
            try
            {
                ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-daysAgo));

                List<EventData> eventList, eventListNew, eventListPhySer, phys;

                // Switches out between the sources depending on if Altaro or Hornet
                var neww = HORNET_NEW;
                var neww_neww = HORNET_NEW_NEW;
                var phyServ = HORNET_PHY_SER;
                var source = HORNET_SOURCE;

                // The source names default to the HORNET_ set and switch to the ALTARO_ set when
                // isHornet is false.
                if (!isHornet)
                {
                    neww = ALTARO_NEW;
                    neww_neww = ALTARO_NEW_NEW;
                    phyServ = ALTARO_PHY_SER;
                    source = ALTARO_SOURCE;
                }

                // There is one ID filter per source: three of them take the plain IDs, and the
                // physical-server source takes the PHY_SER IDs.
                var successfull = new List<int>();
                var successfullNew = new List<int>();
                var successfullPhysSer = new List<int>();
                var successfullSrc = new List<int>();

                // With no ignored types, only backup success counts. With RESTORE ignored, backup
                // and offsite success both count. An unrecognised token such as FOO makes the list
                // non-empty while excluding nothing, so all three success types count.
                if (ignoredTypes.Count == 0)
                {
                    successfull = new List<int> {SUCCESSFULL_BACKUP_ID};
                    successfullNew = new List<int> {SUCCESSFULL_BACKUP_ID};
                    successfullPhysSer = new List<int> {SUCCESSFULL_PHY_SER_BACKUP_ID};
                    successfullSrc = new List<int> {SUCCESSFULL_BACKUP_ID};
                }
                else
                {
                    if (!ignoredTypes.Contains("BACKUP"))
                    {
                        successfull.Add(SUCCESSFULL_BACKUP_ID);
                        successfullNew.Add(SUCCESSFULL_BACKUP_ID);
                        successfullPhysSer.Add(SUCCESSFULL_PHY_SER_BACKUP_ID);
                        successfullSrc.Add(SUCCESSFULL_BACKUP_ID);
                    }
                    if (!ignoredTypes.Contains("RESTORE"))
                    {
                        successfull.Add(SUCCESSFULL_RESTORE_ID);
                        successfullNew.Add(SUCCESSFULL_RESTORE_ID);
                        successfullPhysSer.Add(SUCCESSFULL_PHY_SER_RESTORE_ID);
                        successfullSrc.Add(SUCCESSFULL_RESTORE_ID);
                    }
                    if (!ignoredTypes.Contains("OFFSITE"))
                    {
                        successfull.Add(SUCCESSFULL_OFFSITE_ID);
                        successfullNew.Add(SUCCESSFULL_OFFSITE_ID);
                        successfullPhysSer.Add(SUCCESSFULL_PHY_SER_OFFSITE_ID);
                        successfullSrc.Add(SUCCESSFULL_OFFSITE_ID);
                    }
                }

                // Each read asks one source in the Application log for entries within daysAgo
                // days, passing an empty level list and that source's ID filter.
                eventList = EventLog.getEventEntries("Application", neww, TimeSpan.FromDays(daysAgo), new List<EventLevel>(), successfull);
                Thread.Sleep(500);
                eventListNew = EventLog.getEventEntries("Application", neww_neww, TimeSpan.FromDays(daysAgo), new List<EventLevel>(), successfullNew);
                Thread.Sleep(500);
                eventListPhySer = EventLog.getEventEntries("Application", phyServ, TimeSpan.FromDays(daysAgo), new List<EventLevel>(), successfullPhysSer);
                Thread.Sleep(500);
                phys = new List<EventData>(EventLog.getEventEntries("Application", source, TimeSpan.FromDays(daysAgo), new List<EventLevel>(), successfullSrc));
                
                // When the chosen variant's physical-server source returns nothing, ALTARO_PHY_SER
                // is read instead for either variant, and that name is also used by the retry
                // below.
                if (eventListPhySer.Count == 0)
                {
                    phyServ = ALTARO_PHY_SER;
                    eventListPhySer = EventLog.getEventEntries("Application", phyServ, TimeSpan.FromDays(daysAgo), new List<EventLevel>(), successfullPhysSer);
                    Thread.Sleep(500);
                }

                // The four result lists are merged, and only their combined length is used.
                phys.AddRange(eventList);
                phys.AddRange(eventListNew);
                phys.AddRange(eventListPhySer);
                sum = phys.Count;

                // Sometimes the task tool is too fast and when reading the event logs the backup job is an exception.
                // To decrease the false positives rate the check is repeated a second time.
                if (sum == 0)
                {
                    // When the first pass finds nothing, the wait before the second pass is 10 s.
                    // Together with 2 s of pauses in the first pass and 1.5 s in the second, a
                    // fully empty result costs about 13.5 s of sleeping.
                    log4.Debug("No Events in total in " + daysAgo + " days. Retry in 10 seconds.");
                    Thread.Sleep(10000);

                    eventList = EventLog.getEventEntries("Application", neww, TimeSpan.FromDays(daysAgo), new List<EventLevel>(), successfull);
                    Thread.Sleep(500);
                    eventListNew = EventLog.getEventEntries("Application", neww_neww, TimeSpan.FromDays(daysAgo), new List<EventLevel>(), successfullNew);
                    Thread.Sleep(500);
                    eventListPhySer = EventLog.getEventEntries("Application", phyServ, TimeSpan.FromDays(daysAgo), new List<EventLevel>(), successfullPhysSer);
                    Thread.Sleep(500);
                    phys = new List<EventData>(EventLog.getEventEntries("Application", source, TimeSpan.FromDays(daysAgo), new List<EventLevel>(), successfullSrc));
                    phys.AddRange(eventList);
                    phys.AddRange(eventListNew);
                    phys.AddRange(eventListPhySer);
                }
                // This counts the second pass if it ran, otherwise the first pass again.
                sum = phys.Count;
            }
            catch (Exception e)
            {
                // Logged at Debug only, and the -1 then reaches the caller.
                log4.Debug("Altaro Backup ", e);
            }

            return sum;
        }

        /// <summary>
        /// Returns all state relevant jobs
        /// </summary>
        /// <param name="isHornet"></param>
        /// <param name="hours"></param>
        /// <returns></returns> Dictionary<string,BackupJob>
        private Dictionary<string, BackupJob> getJobs(bool isHornet, int hours)
        {
            // Dictionary<string, BackupJob> dict
            var dict = new Dictionary<string, BackupJob>();
            // Builds a map from type||name to the newest classified job within the last hours
            // hours. An exception part way through still returns whatever was added so far,
            // possibly nothing.
            try
            {
                log4.Debug("Starting CheckSource soon (getJobs)");
                List<EventData> phys, eventList, eventListPhySer, eventListNew;
                phys = new List<EventData>();
                eventList = new List<EventData>();
                eventListPhySer = new List<EventData>();
                eventListNew = new List<EventData>();

                // Switches out between the sources depending on if Altaro or Hornet
                var backup = HORNET_NEW;
                var backupNew = HORNET_NEW_NEW;
                var physerv = HORNET_PHY_SER;
                var backgroundo = HORNET_SOURCE;
                // The same variant switch as in getSuccessfullJobs, so both methods read the same
                // four sources for a given flag.
                if (!isHornet)
                {
                    backup = ALTARO_NEW;
                    backupNew = ALTARO_NEW_NEW;
                    physerv = ALTARO_PHY_SER;
                    backgroundo = ALTARO_SOURCE;
                }

                // new TimeSpan(0, hours, 0, 0) means days, hours, minutes, seconds, and hours
                // above 23 normalise; 48 gives two days. These reads pass no ID filter, so unknown
                // codes are removed later in the switch.
                phys = EventLog.getEventEntries("Application", backgroundo, new TimeSpan(0, hours, 0, 0));
                Thread.Sleep(500);
                eventList = EventLog.getEventEntries("Application", backup, new TimeSpan(0, hours, 0, 0));
                Thread.Sleep(500);
                eventListPhySer = EventLog.getEventEntries("Application", physerv, new TimeSpan(0, hours, 0, 0));
                Thread.Sleep(500);
                eventListNew = EventLog.getEventEntries("Application", backupNew, new TimeSpan(0, hours, 0, 0));
                // The merged list keeps duplicates. Sorting ascending by EventWritten lets later
                // entries for the same key be the newer ones.
                var hashSet = new List<EventData>(phys);
                hashSet.AddRange(eventList);
                hashSet.AddRange(eventListNew);
                hashSet.AddRange(eventListPhySer);
                hashSet = hashSet.OrderBy(o => o.EventWritten).ToList();
                // When all four sources are empty they are read once more after 10 s, and the
                // merged list is rebuilt and resorted the same way.
                if (hashSet.Count == 0)
                {
                    log4.Debug("No Events in total in last xx hours. Retry in 10 seconds.");
                    Thread.Sleep(10000);

                    phys = EventLog.getEventEntries("Application", backgroundo, new TimeSpan(0, hours, 0, 0));
                    Thread.Sleep(500);
                    eventList = EventLog.getEventEntries("Application", backup, new TimeSpan(0, hours, 0, 0));
                    Thread.Sleep(500);
                    eventListPhySer = EventLog.getEventEntries("Application", physerv, new TimeSpan(0, hours, 0, 0));
                    Thread.Sleep(500);
                    eventListNew = EventLog.getEventEntries("Application", backupNew, new TimeSpan(0, hours, 0, 0));
                    hashSet = new List<EventData>(phys);
                    hashSet.AddRange(eventList);
                    hashSet.AddRange(eventListNew);
                    hashSet.AddRange(eventListPhySer);
                    hashSet = hashSet.OrderBy(o => o.EventWritten).ToList();
                }
                log4.Debug("Events found: " + hashSet.Count);

                // Each event becomes a fresh BackupJob, so no field carries over from the previous
                // event.
                foreach (var item in hashSet)
                {
                    var job = new BackupJob();

                    var eventCode = item.EventCode;
                    log4.Error("EventCode " + eventCode);
                    // Maps the plain and PHY_SER ID of each outcome to the same state and type.
                    // Any other event code is skipped by continue before dict is touched.
                    switch (eventCode)
                    {
                        //Error
                        case FAILED_BACKUP_ID:
                        case FAILED_PHY_SER_BACKUP_ID:
                            job.State = "error";
                            job.Type = "backup";
                            break;

                        //Warning
                        case WARNING_BACKUP_ID:
                        case WARNING_PHY_SER_BACKUP_ID:
                            job.State = "warning";
                            job.Type = "backup";
                            break;

                        //Error
                        case FAILED_RESTORE_ID:
                        case FAILED_PHY_SER_RESTORE_ID:
                            job.State = "error";
                            job.Type = "restore";
                            break;

                        //Successfull
                        case SUCCESSFULL_BACKUP_ID:
                        case SUCCESSFULL_PHY_SER_BACKUP_ID:
                            job.State = "ok";
                            job.Type = "backup";
                            break;
                        case SUCCESSFULL_RESTORE_ID:
                        case SUCCESSFULL_PHY_SER_RESTORE_ID:
                            job.State = "ok";
                            job.Type = "restore";
                            break;
                        case SUCCESSFULL_OFFSITE_ID:
                        case SUCCESSFULL_PHY_SER_OFFSITE_ID:
                            job.State = "ok";
                            job.Type = "offsidecopy";
                            break;

                        //Warning
                        case WARNING_OFFSITE_ID:
                        case WARNING_PHY_SER_OFFSITE_ID:
                            job.State = "warning";
                            job.Type = "offsidecopy";
                            break;

                        //Error
                        case FAILED_OFFSITE_ID:
                        case FAILED_PHY_SER_OFFSITE_ID:
                            job.State = "error";
                            job.Type = "offsidecopy";
                            break;
                        default:
                            continue;
                    }

                    var date = item.EventWritten;
                    // A missing timestamp leaves Date at MinValue, so any dated event with the
                    // same key will replace this job.
                    if (date != DateTime.MinValue)
                    {
                        job.Date = date;
                    }

                    var message = item.FullMsg;

                    // Scans each line for English or German labels. A later matching line
                    // overwrites an earlier one, so the last result line in the text wins.
                    if (!string.IsNullOrEmpty(message))
                    {
                        using (var reader = new StringReader(message))
                        {
                            var temp = string.Empty;
                            while ((temp = reader.ReadLine()) != null)
                            {
                                if (temp.Contains("Guest VM Name:") || temp.Contains("Gast-VM-Name:"))
                                {
                                    // Keeps the text between the first and second colon, leading
                                    // space included: "Guest VM Name: VM1" gives " VM1", and
                                    // "Backup Result: Failed: disk" gives " Failed". The label's
                                    // own colon ensures tmp[1] exists.
                                    var tmp = temp.Split(new[] {":"}, StringSplitOptions.None);
                                    job.Name = tmp[1];
                                }
                                if (temp.Contains("Backup Result:") || temp.Contains("Backup-Ergebnis:"))
                                {
                                    var tmp = temp.Split(new[] {":"}, StringSplitOptions.None);
                                    job.Msg = tmp[1];
                                }
                                if (temp.Contains("Restore Result:") || temp.Contains("Restore-Ergebnis:"))
                                {
                                    var tmp = temp.Split(new[] {":"}, StringSplitOptions.None);
                                    job.Msg = tmp[1];
                                }
                                if (temp.Contains("Offsite Copy Result:") || temp.Contains("Offsite-Kopie Ergebnis:") || temp.Contains("Ergebnis der Offsite-Kopie:"))
                                {
                                    var tmp = temp.Split(new[] {":"}, StringSplitOptions.None);
                                    job.Msg = tmp[1];
                                }
                            }
                        }
                    }
                    // The key joins type and the name as parsed, for example "backup|| VM1". A
                    // stored job is replaced only by a strictly newer one, so equal timestamps
                    // keep the first. Events without a name line share the Unknown key for their
                    // type.
                    if (dict.ContainsKey(job.Type + "||" + job.Name))
                    {
                        if (dict[job.Type + "||" + job.Name].Date.CompareTo(job.Date) < 0)
                        {
                            dict[job.Type + "||" + job.Name] = job;
                        }
                    }
                    else
                    {
                        dict.Add(job.Type + "||" + job.Name, job);
                    }
                }
            }
            catch (Exception e)
            {
                // Logged, and the partly filled dict is still returned, so the caller judges only
                // the jobs read before the failure.
                log4.Error("Altaro / Hornetsecurity Hyper V, get jobs", e);
            }
            return dict;
        }

        /// <summary>
        /// Checks if an event log source for Altaro or Hornet exists
        /// </summary>
        public bool isInstalled()
        {
            // Checks six sources, the _SOURCE, _NEW and _PHY_SER names of both variants, and
            // returns true at the first one registered. SourceExists searches every event log and
            // can throw SecurityException when some log cannot be read; the caller's try then
            // records unknownErr.
            return System.Diagnostics.EventLog.SourceExists(ALTARO_SOURCE)
                || System.Diagnostics.EventLog.SourceExists(ALTARO_NEW)
                || System.Diagnostics.EventLog.SourceExists(ALTARO_PHY_SER)
                || System.Diagnostics.EventLog.SourceExists(HORNET_SOURCE)
                || System.Diagnostics.EventLog.SourceExists(HORNET_NEW)
                || System.Diagnostics.EventLog.SourceExists(HORNET_PHY_SER);
        }

        /// <summary>
        /// Default BackupJob
        /// </summary>
        internal class BackupJob
        {
            /// <summary>
            /// Name defaults to Unknown so unnamed events still form a key, and Date's MinValue
            /// sorts before any real time. State and Type stay null until the switch in getJobs
            /// sets them, which it does for every job it keeps.
            /// </summary>
            public string Name { get; set; } = "Unknown";
            public string State { get; set; }
            public string Msg { get; set; } = string.Empty;
            public string Type { get; set; }
            public DateTime Date { get; set; } = DateTime.MinValue;
        }
    }
}
