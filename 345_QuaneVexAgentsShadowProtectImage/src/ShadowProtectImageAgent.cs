/*
 * Checks the health of an image-management backup service and reports it as one agent result.
 * ShadowProtectImageAgent.execute reads an optional day threshold and hands a shared Result to
 * ShadowProtectImageFuncs.getShadowImageHealth. That method checks that the service is installed
 * and then checks the state of one required service and one optional service. It then calls
 * getLast24Jobs, which sorts the last day's event log entries by their ImageManagerStatus code.
 * Both methods write to one text builder, oldMessage, which is reset at the start of each run and
 * becomes the result message at the end. Any step can set the state to Error, and nothing in this
 * file sets it back to Ok.
 */
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using System.ServiceProcess;

using QuaneVex.Agent.Common.WMI;

using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agents.Helpers.ServiceInfo;
using QuaneVex.Agents.Helpers.EventLog;

namespace QuaneVex.Agents.ShadowProtectImageAgent
{
    /// <summary>
    /// The agent is registered through this attribute with a display name and a fixed GUID.
    /// getConfigurations decides whether the agent is offered at all, and execute runs the check.
    /// </summary>
    [QuaneVex.DataTypes.Agents.Agent("ShadowProtectImageAgent", "4A93AA56-175D-4f2e-8C0B-411555BB48E4",
        true,
        Author = "Jane Doe",
        Version = "1.0",
        CreateDate = "29.09.2013",
        Category = "Backup")]
    public class ShadowProtectImageAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ShadowProtectImageAgent));

        /// <summary>
        /// One helper instance lives as long as the agent. Its oldMessage builder therefore carries
        /// state between calls, and getShadowImageHealth clears it at the start of each run.
        /// </summary>
        private ShadowProtectImageFuncs funcs = new ShadowProtectImageFuncs();

        /// <summary>
        /// Builds the result, reads the threshold and delegates the whole check to funcs. A
        /// "summary" value that mirrors the final state is then always appended, even after an
        /// exception.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            Result result = new Result("main", 100, this.Guid);

            try
            {
                //<!--MaxDaysWithoutBackup-->

                double daysAgo = 8; //default value

                // With no parameter, or an empty one, the default of 8 days is used. A value given
                // in the parameter replaces it. If parsing throws, the catch below records the
                // error and the health check is skipped.
                if (!isParameterEmpty("maxDaysWithoutABackup"))
                {
                    //parse parameter
                    daysAgo = DoubleParser.parseDouble(Parameter["maxDaysWithoutABackup"]);
                }

                // The same Result object is passed in and returned. getShadowImageHealth catches
                // its own errors, so this catch mostly sees failures from reading the parameter.
                result = funcs.getShadowImageHealth(daysAgo, result);


            }
            catch(Exception f)
            {
                // The message set here replaces any earlier text, and the "unknownInitErr" value
                // marks that the check did not finish.
                log4.Debug("ShadowProtectImage unknown init", f);
                result.Message = "--ERROR: An unknown error occured while initialisation the ShadowProtect Image check!";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            //Logging
            ResultValue listValue = new ResultValue(result.State);
            // This runs after the try/catch, so the summary's state matches the final result
            // state, including an Error set by the catch.
            result.addValue("summary", listValue);

            return result;
        }


        /// <summary>
        /// Offers a single configuration only when the SHADOW_SERVICE service is installed on the
        /// machine.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> agentConfigurations = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                // Uses the same service name as SHADOW_SERVICE in the helper class. A change to
                // one should be made to the other as well.
                if (QuaneVex.Agents.Helpers.ServiceInfo.Services.IsServiceInstalled("StorageCraft ImageManager"))
                {
                    QuaneVex.Agent.AgentConfiguration agentConfiguration = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "ShadowProtect Image", 10);
                    agentConfigurations.Add(agentConfiguration);
                }
            }
            catch (Exception)
            {
                //do nothing
            }


            // Returns an empty list when the service is missing or when the install check throws,
            // so the agent is then not offered.
            return agentConfigurations;
        }


    }


    /// <summary>
    /// Does the actual checks. Every public call starts by resetting oldMessage, and getLast24Jobs
    /// adds to the builder that call set up, so getLast24Jobs is only meaningful when called from
    /// getShadowImageHealth.
    /// </summary>
    class ShadowProtectImageFuncs
    {
        /// <summary>
        /// Logs under the agent's type rather than this class, so entries from both classes share
        /// one logger category.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ShadowProtectImageAgent));

        /// <summary>
        /// The required service. It is checked for installation, checked for a Running status, and
        /// reused as the event source below.
        /// </summary>
        private const String SHADOW_SERVICE = "StorageCraft ImageManager";
        /// <summary>
        /// The optional second service. If it does not exist, its check is skipped without an
        /// error.
        /// </summary>
        private const String SHADOW_SERVICE_READY = "StorageCraft ImageReady";
        /// <summary>
        /// The event log source name used in both WMI queries and in the event log helper fallback.
        /// </summary>
        private const String EVENT_SRC = SHADOW_SERVICE;

        /// <summary>
        /// Holds the human-readable report text. The section headers and OK/ERROR lines are written
        /// in call order, so the order of the checks sets the layout of the message.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Runs the install check, the service checks and the event check in that order, and
        /// returns the same Result with its message filled in. Each later stage runs only if the
        /// earlier ones did not throw out of their own try block.
        /// </summary>
        public Result getShadowImageHealth(double maxDayswithoutAJob, Result result)
        {

            // A new builder for each call keeps text from an earlier run out of this run's
            // message.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("ShadowProtect Image Overview");
            oldMessage.AppendLine("--------------------------------------");

            // The job counts are written into these measurement values at the end of
            // getLast24Jobs.
            result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Count);

            try
            {

                // When the service is missing, the state becomes Error. The service and event
                // checks below are then skipped because they need the state to still be Ok.
                if (!QuaneVex.Agents.Helpers.ServiceInfo.Services.IsServiceInstalled(SHADOW_SERVICE))
                {
                    result.addValue("notInstalled", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;

                    oldMessage.AppendLine("--ERROR: The product could not be found on the system!");

                }

            }
            catch (Exception)
            {
                // If the install check throws, this is treated the same as "not installed": same
                // value key, same state, same message line.
                result.addValue("notInstalled", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;

                oldMessage.AppendLine("--ERROR: The product could not be found on the system!");

            }

            //Service Call
            if (result.State == ResultState.Ok)
            {

                // Reached only if the install check left the state Ok. Anything thrown in this
                // block that is not caught locally ends in the "unknownErr" handler below.
                try
                {
                    List<ResultValue> svcOverview = new List<ResultValue>();
                    int svcCountStarted = 0;

                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Service Overview");
                    oldMessage.AppendLine("--------------------------------------");

                    //Get the service
                    using (ServiceController controller = new ServiceController(SHADOW_SERVICE))
                    {
                        ResultValue jobResValue = null;

                        // If SHADOW_SERVICE does not exist, reading Status throws
                        // InvalidOperationException. This service has no local catch, so that
                        // exception goes to the outer handler and the event check is skipped.
                        if (controller.Status != ServiceControllerStatus.Running)
                        {
                            result.State = ResultState.Error;
                            jobResValue = new ResultValue(ResultState.Error);

                            oldMessage.AppendLine("--ERROR: Service " + controller.ServiceName + " is not running!");
                        }
                        else
                        {
                            jobResValue = new ResultValue(ResultState.Ok);
                            // Counts running services. It is compared later with the number of
                            // services that were actually checked.
                            svcCountStarted++;

                            oldMessage.AppendLine("--OK: Service " + controller.ServiceName + " is  running!");
                        }




                        // The display name, service name and status text are recorded for each
                        // checked service, whether it is running or not.
                        jobResValue.addValue("dispName", controller.DisplayName);
                        jobResValue.addValue("svcName", controller.ServiceName);
                        jobResValue.addValue("svcState", controller.Status.ToString());


                        svcOverview.Add(jobResValue);
                    }

                    // The optional service gets its own try block so that its absence does not
                    // abort the run. Only InvalidOperationException is caught here; any other
                    // exception still goes to the outer handler.
                    try
                    {
                        using (ServiceController controller = new ServiceController(SHADOW_SERVICE_READY))
                        {
                            ResultValue jobResValue = null;

                            if (controller.Status != ServiceControllerStatus.Running)
                            {
                                result.State = ResultState.Error;
                                jobResValue = new ResultValue(ResultState.Error);

                                oldMessage.AppendLine("--ERROR: Service " + controller.ServiceName + " is not running!");
                            }
                            else
                            {
                                jobResValue = new ResultValue(ResultState.Ok);
                                svcCountStarted++;

                                oldMessage.AppendLine("--OK: Service " + controller.ServiceName + " is  running!");
                            }


                            jobResValue.addValue("dispName", controller.DisplayName);
                            jobResValue.addValue("svcName", controller.ServiceName);
                            jobResValue.addValue("svcState", controller.Status.ToString());

                            svcOverview.Add(jobResValue);
                        }
                    }
                    catch (InvalidOperationException inEx)
                    {
                        //missing Imager Ready service
                        log4.Debug("Optional Service not found or not installed: " + inEx.Message);

                    }

                    // By this point svcOverview holds one entry, or two if the optional service
                    // exists.
                    if (svcOverview.Count > 0)
                    {
                        ResultValue svcOVVal = null;

                        // Example: both services running gives 2 started out of 2, so Ok. The
                        // optional service missing gives 1 out of 1, so Ok. The optional service
                        // stopped gives 1 out of 2, so Error.
                        if (svcCountStarted != svcOverview.Count)
                        {
                            result.State = ResultState.Error;
                            svcOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            svcOVVal = new ResultValue(ResultState.Ok);
                        }

                        svcOVVal.addValue("startCnt", svcCountStarted);

                        // Each service's value is nested under the same "items" key inside the
                        // overview value.
                        svcOverview.ForEach(delegate(ResultValue item)
                        {
                            svcOVVal.addValue("items", item);
                        });

                        result.addValue("svcInfo", svcOVVal);
                    }

                    // The event check is called only after both service checks, and even when a
                    // service is not running. It adds its own section to oldMessage and returns
                    // the same Result.
                    result = getLast24Jobs(maxDayswithoutAJob, result);


                }
                catch (Exception e)
                {
                    // Logged at Error level, unlike the Debug logging in the other handlers. The
                    // state is forced to Error and the message notes that the check did not
                    // finish.
                    log4.Error("ShadowProtect Image in funcs process", e);

                    oldMessage.AppendLine("--ERROR: An unknown error occured while executing the ShadowProtect Image check!");
                    result.State = ResultState.Error;
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }

            // The message is assigned last so that it includes every section written above,
            // including the error lines from the catch handlers.
            result.Message = oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Returns how many success events (ImageManagerStatus.OK) the source logged within the
        /// last daysAgo days. getLast24Jobs uses it to decide whether a quiet day also means a long
        /// gap without a backup.
        /// </summary>
        private int getSuccessfullJobs(double daysAgo)
        {
            // A WMI helper for the cimv2 namespace, which holds the Win32_NTLogEvent class queried
            // below.
            WMI wmi = new WMI("cimv2");

            int count = -1;

            try {
                // WMI compares TimeGenerated as a DMTF string (yyyymmddHHMMSS.mmmmmm plus a UTC
                // offset), so the cutoff is converted first. AddDays takes a double, so a
                // threshold of 1.5 gives a cutoff 36 hours back.
                string dtm = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-daysAgo));

                // Only events with the success code are counted. Errors and ignored codes do not
                // affect this count.
                count = wmi.query(string.Format("SELECT * FROM Win32_NTLogEvent WHERE (SourceName = '{0}' And TimeGenerated > '{1}' And EventCode = {2} )",
                    EVENT_SRC,
                    dtm,
                    (int)ImageManagerStatus.OK)).Count;

            }
            catch (Exception) {

                // If the WMI query throws, the count comes from the event log helper's Application
                // log entries for EVENT_SRC instead. An exception thrown here is not caught in
                // this method.
                count = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", EVENT_SRC,new TimeSpan(1, 0, 0, 0)).Count;
            
            }

            // A count of 0 is what makes the caller report a missing backup.
            return count;

        }

        /// <summary>
        /// Sorts the source's events from the last day into good and bad jobs, adds one
        /// "failedJobs" value for each error event, and ends with an "overview" value and the
        /// measurement values. The WMI path is tried first, and the event log helper is used if it
        /// throws.
        /// </summary>
        private Result getLast24Jobs(double maxDaysWithoutAJob, Result result)
        {

            WMI wmi = new WMI("cimv2");

            //Agent result
            int badJobs = 0;
            int goodJobs = 0;
            // Detail lines for error events are collected here. They are added to oldMessage only
            // when badJobs is above zero.
            StringBuilder sbBadJObs = new StringBuilder();

            oldMessage.AppendLine();
            oldMessage.AppendLine("Image Overview ( 24 hours )");
            oldMessage.AppendLine("-----------------------------------------------------------");

            try
            {

                DateTime date = DateTime.Now;

                // The cutoff is exactly one day before now, so this check always covers a rolling
                // 24 hours, whatever maxDaysWithoutAJob is.
                string dtm = ManagementDateTimeConverter.ToDmtfDateTime(date.AddDays(-1));

                // Unlike getSuccessfullJobs, this query has no EventCode filter. Every event from
                // the source in the window is returned and sorted by the switch below.
                foreach (ManagementBaseObject baseObject in wmi.query(string.Format("SELECT * FROM Win32_NTLogEvent WHERE (SourceName = '{0}' And TimeGenerated > '{1}' )",
                    EVENT_SRC, dtm)))
                {
                    // EventCode comes back as a WMI property object, so it is converted through
                    // its string form. A missing or non-numeric value would throw and lead to the
                    // helper fallback.
                    int evEntryCode = int.Parse(baseObject["EventCode"].ToString());

                    //030 ignore the service start
                    if (evEntryCode != 1130)
                    {
                        //031 check the message
                        ResultValue resVal = null;

                        // The int is cast to the enum without any check. A code with no
                        // ImageManagerStatus member, Reserved, and any new code all reach the
                        // default branch.
                        switch ((ImageManagerStatus)evEntryCode)
                        {
                            // These codes are skipped completely. They change neither count, add
                            // no detail line and create no resVal.
                            case ImageManagerStatus.Service_Started:
                            case ImageManagerStatus.Ignore_One:
                            case ImageManagerStatus.Ignore_Two:
                            case ImageManagerStatus.Ignore_License:

                                break;

                            // A success adds to goodJobs only. It adds no "failedJobs" entry and
                            // no detail text.
                            case ImageManagerStatus.OK:

                                goodJobs++;
                                break;

                            

                            case ImageManagerStatus.Data_Corruption:

                                result.State = ResultState.Error;

                                sbBadJObs.AppendLine("   -ERROR: Bad Image found (a file failed to verify)");
                                sbBadJObs.AppendLine("             --Message: " + Convert.ToString(baseObject["Message"]));
                                resVal = new ResultValue(ResultState.Error);
                                resVal.addValue("statusStr", "a file failed to verify");

                                break;

                            // The error branches share one pattern: set the state to Error, add to
                            // badJobs, add an error line and the raw message to sbBadJObs, and
                            // build a resVal with a "statusStr" text for the code.
                            case ImageManagerStatus.Incomplete_Chain:

                                result.State = ResultState.Error;
                                badJobs++;

                                sbBadJObs.AppendLine("   -ERROR: Bad Image found (missing a file necessary to form a complete chain)");
                                sbBadJObs.AppendLine("             --Message: " + Convert.ToString(baseObject["Message"]));
                                resVal = new ResultValue(ResultState.Error);
                                resVal.addValue("statusStr", "missing a file necessary to form a complete chain");

                                break;

                            case ImageManagerStatus.Failed_Collaps:

                                result.State = ResultState.Error;
                                badJobs++;

                                sbBadJObs.AppendLine("   -ERROR: Bad Image found (failed collapse!)");
                                sbBadJObs.AppendLine("             --Message: " + Convert.ToString(baseObject["Message"]));
                                resVal = new ResultValue(ResultState.Error);
                                resVal.addValue("statusStr", "failed collapse");

                                break;

                            // Besides the common pattern, this branch adds an "instr" value and an
                            // instructions line.
                            case ImageManagerStatus.Processing_Error:

                                result.State = ResultState.Error;
                                badJobs++;

                                sbBadJObs.AppendLine("   -ERROR: Bad Image found (error preparing for collapse!)");
                                sbBadJObs.AppendLine("             --Instructions: verify operations such as trying to sync files with database!");
                                sbBadJObs.AppendLine("             --Message: " + Convert.ToString(baseObject["Message"]));
                                resVal = new ResultValue(ResultState.Error);
                                resVal.addValue("statusStr", "error preparing for collapse");
                                resVal.addValue("instr", "verify operations such as trying to sync files with database");

                                break;

                            case ImageManagerStatus.Replication_Error:

                                result.State = ResultState.Error;
                                badJobs++;

                                sbBadJObs.AppendLine("   -ERROR: Bad Image found (failed replication will retry next time a file is verified)");
                                sbBadJObs.AppendLine("             --Message: " + Convert.ToString(baseObject["Message"]));
                                resVal = new ResultValue(ResultState.Error);
                                resVal.addValue("statusStr", "failed replication will retry next time a file is verified");

                                break;

                            // Also adds an "instr" value and an instructions line, like the
                            // processing error branch.
                            case ImageManagerStatus.Critical_Error:

                                result.State = ResultState.Error;
                                badJobs++;

                                sbBadJObs.AppendLine("   -ERROR: Bad Image found (unrecoverable error)");
                                sbBadJObs.AppendLine("             --Instructions: the service must be restarted!");
                                sbBadJObs.AppendLine("             --Message: " + Convert.ToString(baseObject["Message"]));
                                resVal = new ResultValue(ResultState.Error);
                                resVal.addValue("statusStr", "unrecoverable error");
                                resVal.addValue("instr", "service must be restarted");

                                break;

                            case ImageManagerStatus.HSR_Error:

                                result.State = ResultState.Error;
                                badJobs++;

                                sbBadJObs.AppendLine("   -ERROR: Bad Image found (HSR problems)");
                                sbBadJObs.AppendLine("             --Message: " + Convert.ToString(baseObject["Message"]));
                                resVal = new ResultValue(ResultState.Error);
                                resVal.addValue("statusStr", "HSR problems");

                                break;

                            case ImageManagerStatus.Other:

                                result.State = ResultState.Error;
                                badJobs++;

                                sbBadJObs.AppendLine("   -ERROR: Bad Image found (exception, will retry later)");
                                sbBadJObs.AppendLine("             --Message: " + Convert.ToString(baseObject["Message"]));
                                resVal = new ResultValue(ResultState.Error);
                                resVal.addValue("statusStr", "exception, will retry later");

                                break;

                            case ImageManagerStatus.NOT_ENOUGH_SPACE:

                                result.State = ResultState.Error;
                                badJobs++;

                                sbBadJObs.AppendLine("   -ERROR: Not enough space!!");
                                sbBadJObs.AppendLine("             --Message: " + Convert.ToString(baseObject["Message"]));
                                resVal = new ResultValue(ResultState.Error);
                                resVal.addValue("statusStr", "not enough space");

                                break;

                            // The catch-all for any code that has no case of its own. It is still
                            // counted as a failed job and its raw message is kept so it can be
                            // looked up.
                            default:

                                result.State = ResultState.Error;
                                badJobs++;

                                sbBadJObs.AppendLine("   -ERROR: Undocumented image status found. Please contact quanevex support!");
                                sbBadJObs.AppendLine("             --Instructions: Provide us the specific event id and the message");
                                sbBadJObs.AppendLine("             --Message: " + Convert.ToString(baseObject["Message"]));
                                resVal = new ResultValue(ResultState.Error);
                                resVal.addValue("statusStr", "unknown error");

                                break;

                        }

                        // resVal is only set by an error branch. The event's message and time are
                        // attached, and each failure is added under the same "failedJobs" key, so
                        // several failures give several entries.
                        if (resVal != null)
                        {
                            resVal.addValue("msg", Convert.ToString(baseObject["Message"]));
                            // TimeGenerated is a DMTF string, so it is converted back to a
                            // DateTime before it is stored.
                            resVal.addValue("date", ManagementDateTimeConverter.ToDateTime(baseObject["TimeGenerated"].ToString()));

                            result.addValue("failedJobs", resVal);
                        }

                    }

                    //029Job over
                }
            }
            catch (Exception)
            {
                // This fallback runs when the WMI query or its processing throws. It reads the
                // Application log through the helper for EVENT_SRC over a TimeSpan of one day,
                // which is the same 24-hour window as the WMI path.
                try {


                    foreach (EventData evEntry in QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", EVENT_SRC, new TimeSpan(1, 0, 0, 0))) {

                        // The helper already returns the code as an int, so no parsing is needed
                        // here.
                        int evEntryCode = evEntry.EventCode;

                        //030 ignore the service start
                        if (evEntryCode != 1130) {
                            //031 check the message
                            ResultValue resVal = null;

                            // This switch repeats the WMI switch case by case and uses FullMsg as
                            // the message text. Changes to how a code is handled must be made in
                            // both switches, or the two paths will report differently.
                            switch ((ImageManagerStatus)evEntryCode) {
                                case ImageManagerStatus.Service_Started:
                                case ImageManagerStatus.Ignore_One:
                                case ImageManagerStatus.Ignore_Two:
                                case ImageManagerStatus.Ignore_License:

                                    break;

                                case ImageManagerStatus.OK:

                                    goodJobs++;
                                    break;



                                case ImageManagerStatus.Data_Corruption:

                                    result.State = ResultState.Error;

                                    sbBadJObs.AppendLine("   -ERROR: Bad Image found (a file failed to verify)");
                                    sbBadJObs.AppendLine("             --Message: " + evEntry.FullMsg);
                                    resVal = new ResultValue(ResultState.Error);
                                    resVal.addValue("statusStr", "a file failed to verify");

                                    break;

                                case ImageManagerStatus.Incomplete_Chain:

                                    result.State = ResultState.Error;
                                    badJobs++;

                                    sbBadJObs.AppendLine("   -ERROR: Bad Image found (missing a file necessary to form a complete chain)");
                                    sbBadJObs.AppendLine("             --Message: " + evEntry.FullMsg);
                                    resVal = new ResultValue(ResultState.Error);
                                    resVal.addValue("statusStr", "missing a file necessary to form a complete chain");

                                    break;

                                case ImageManagerStatus.Failed_Collaps:

                                    result.State = ResultState.Error;
                                    badJobs++;

                                    sbBadJObs.AppendLine("   -ERROR: Bad Image found (failed collapse!)");
                                    sbBadJObs.AppendLine("             --Message: " + evEntry.FullMsg);
                                    resVal = new ResultValue(ResultState.Error);
                                    resVal.addValue("statusStr", "failed collapse");

                                    break;

                                case ImageManagerStatus.Processing_Error:

                                    result.State = ResultState.Error;
                                    badJobs++;

                                    sbBadJObs.AppendLine("   -ERROR: Bad Image found (error preparing for collapse!)");
                                    sbBadJObs.AppendLine("             --Instructions: verify operations such as trying to sync files with database!");
                                    sbBadJObs.AppendLine("             --Message: " + evEntry.FullMsg);
                                    resVal = new ResultValue(ResultState.Error);
                                    resVal.addValue("statusStr", "error preparing for collapse");
                                    resVal.addValue("instr", "verify operations such as trying to sync files with database");

                                    break;

                                case ImageManagerStatus.Replication_Error:

                                    result.State = ResultState.Error;
                                    badJobs++;

                                    sbBadJObs.AppendLine("   -ERROR: Bad Image found (failed replication will retry next time a file is verified)");
                                    sbBadJObs.AppendLine("             --Message: " + evEntry.FullMsg);
                                    resVal = new ResultValue(ResultState.Error);
                                    resVal.addValue("statusStr", "failed replication will retry next time a file is verified");

                                    break;

                                case ImageManagerStatus.Critical_Error:

                                    result.State = ResultState.Error;
                                    badJobs++;

                                    sbBadJObs.AppendLine("   -ERROR: Bad Image found (unrecoverable error)");
                                    sbBadJObs.AppendLine("             --Instructions: the service must be restarted!");
                                    sbBadJObs.AppendLine("             --Message: " + evEntry.FullMsg);
                                    resVal = new ResultValue(ResultState.Error);
                                    resVal.addValue("statusStr", "unrecoverable error");
                                    resVal.addValue("instr", "service must be restarted");

                                    break;

                                case ImageManagerStatus.HSR_Error:

                                    result.State = ResultState.Error;
                                    badJobs++;

                                    sbBadJObs.AppendLine("   -ERROR: Bad Image found (HSR problems)");
                                    sbBadJObs.AppendLine("             --Message: " + evEntry.FullMsg);
                                    resVal = new ResultValue(ResultState.Error);
                                    resVal.addValue("statusStr", "HSR problems");

                                    break;

                                case ImageManagerStatus.Other:

                                    result.State = ResultState.Error;
                                    badJobs++;

                                    sbBadJObs.AppendLine("   -ERROR: Bad Image found (exception, will retry later)");
                                    sbBadJObs.AppendLine("             --Message: " + evEntry.FullMsg);
                                    resVal = new ResultValue(ResultState.Error);
                                    resVal.addValue("statusStr", "exception, will retry later");

                                    break;

                                case ImageManagerStatus.NOT_ENOUGH_SPACE:

                                    result.State = ResultState.Error;
                                    badJobs++;

                                    sbBadJObs.AppendLine("   -ERROR: Not enough space!!");
                                    sbBadJObs.AppendLine("             --Message: " + evEntry.FullMsg);
                                    resVal = new ResultValue(ResultState.Error);
                                    resVal.addValue("statusStr", "not enough space");

                                    break;

                                default:

                                    result.State = ResultState.Error;
                                    badJobs++;

                                    sbBadJObs.AppendLine("   -ERROR: Undocumented image status found. Please contact quanevex support!");
                                    sbBadJObs.AppendLine("             --Instructions: Provide us the specific event id and the message");
                                    sbBadJObs.AppendLine("             --Message: " + evEntry.FullMsg);
                                    resVal = new ResultValue(ResultState.Error);
                                    resVal.addValue("statusStr", "unknown error");

                                    break;

                            }

                            if (resVal != null) {
                                resVal.addValue("msg", evEntry.FullMsg);
                                // Here the date is stored as the text of EventWritten.ToString(),
                                // while the WMI path stores a DateTime value.
                                resVal.addValue("date", evEntry.EventWritten.ToString());

                                result.addValue("failedJobs", resVal);

                            }

                        }

                        //029Job over
                    }
                
                
                }
                catch(Exception e) 
                {
                    // If the fallback fails too, "unknownEvtErr" and the Error state are recorded.
                    // The code below still runs with whatever counts were reached.
                    log4.Debug("ShadowProtect Image events", e);

                    result.addValue("unknownEvtErr", new ResultValue(ResultState.Error));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured while processing the ShadowProtect Image events!");
                    result.State = ResultState.Error;
                
                }

            }

            //Message building

            if(goodJobs == 0 && badJobs == 0)
            {
                // A day with no counted events is not an error by itself. The longer window in
                // getSuccessfullJobs decides that.
                oldMessage.AppendLine("--OK: No jobs found");

                //get last successfull backup over all ...
                if (getSuccessfullJobs(maxDaysWithoutAJob) == 0)
                {
                    // Example with the default of 8 days: if the last success event was 10 days
                    // ago, the count is 0 and the state becomes Error. If it was 3 days ago, the
                    // count is at least 1 and the state is not changed here.
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("--ERROR: There has been no successfull job (for more than " + maxDaysWithoutAJob.ToString() + " days!");
                    ResultValue val = new ResultValue(ResultState.Error);
                    val.addValue("days", maxDaysWithoutAJob);
                    result.addValue("lastBackupErr", val);

                }


            }
            else
            {
                // Example: 3 success events and 1 incomplete-chain event give "--INFO: 3
                // successfull jobs found", then "---ERROR: 1 failed jobs found" followed by the
                // collected detail lines.
                oldMessage.AppendLine("--INFO: " + goodJobs.ToString() + " successfull jobs found");

                if (badJobs > 0)
                {
                    oldMessage.AppendLine("---ERROR: " + badJobs.ToString() + " failed jobs found");
                    oldMessage.AppendLine(sbBadJObs.ToString());
                }
            }



            ResultValue imgState = null;

            // Any counted failure forces Error here again, even though the branch that counted it
            // already did.
            if (badJobs > 0)
            {
                imgState = new ResultValue(ResultState.Error);
                result.State = ResultState.Error;
            }
            else
            {
                imgState = new ResultValue(ResultState.Ok);
            }

            imgState.addValue("countFailed", badJobs);
            imgState.addValue("countSucc", goodJobs);
            // The total is the sum of the two counts. Ignored codes are not part of it.
            imgState.addValue("total", goodJobs + badJobs);

            result.addValue("overview", imgState);

            // The same two counts go into the measurement values created in getShadowImageHealth,
            // under fixed key names.
            result.MeasurementValues.setValue("FailedJobs", badJobs);
            result.MeasurementValues.setValue("SuccessfullJobs", goodJobs);

            return result;
        }


    }

    /// <summary>
    /// Event codes that the service writes to the event log. Each code read from an event is cast
    /// to this enum and sorted by the switches in getLast24Jobs.
    /// </summary>
    public enum ImageManagerStatus
    {
        Service_Started 			= 0,
	    Ignore_One 					= 1101,
	    Ignore_Two 					= 1102,
	    Ignore_License 				= 1103,
	    OK 							= 1120,
	    Failed_Collaps 				= 1121,
	    /// <summary>
	    /// Neither switch has a case for this member, so an event with this code goes to the
	    /// default branch and is counted as a failed job.
	    /// </summary>
	    Reserved					= 1122,
	    Data_Corruption 			= 1123,
	    Incomplete_Chain 			= 1124,
	    Processing_Error 			= 1125,
	    Replication_Error			= 1126,
	    HSR_Error					= 1127,
	    Critical_Error				= 1128,
	    Other						= 1129,
        /// <summary>
        /// 1130 lies between Other and this value but has no member here. Both event loops skip it
        /// before the switch.
        /// </summary>
        NOT_ENOUGH_SPACE            = 1131
    }

}
