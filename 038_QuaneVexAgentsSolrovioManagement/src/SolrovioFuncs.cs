/*
 * Queries a management server's JSON web interface with HTTP credentials and turns its endpoints,
 * jobs and job instances, plus the states of a few local Windows services, into a Result with a
 * plain-text report. getSolrovioStatus drives the run. It fetches the endpoint list once and sorts
 * the endpoints of the configured domain into the Endpoints buckets. It then fetches the job list
 * and, for each job not ignored, that job's instances, counting only instances whose endpoint was
 * kept in the first step. Every request goes through getAPIConnectJson, and remoteDomain and
 * remoteJobs reuse it to supply selection lists. The report text builds up in the shared
 * oldMessage builder, which getSolrovioStatus resets first and getSolrovioServices appends to
 * last.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;

namespace QuaneVex.Agents.SolrovioManagementServerAgent
{
    internal class SolrovioFuncs
    {
        /// <summary>
        /// The logger is named after the agent type, not this class, so these debug messages appear
        /// under the agent's logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Agents.SolrovioManagementServerAgent.SolrovioManagementServerAgent));

        /// <summary>
        /// Values are cast straight from the integer the server sends, so a number outside this
        /// list still casts without error and matches no named case.
        /// </summary>
        private enum ComplianceState
        {
            Not_applicable = -1,
            Unknown = 0,
            Compliant = 1,
            Not_compliant_just_an_info = 2,
            Not_compliant_a_warning = 3,
            Not_compliant_severe = 4,
            Compliance_inactive = 5
        }

        /// <summary>
        /// In the shown code only NetworkEndpoint is tested, and endpoints of that type are dropped
        /// before any parsing.
        /// </summary>
        enum Type
        {
            Unknown = 0,
            WindowsEndpoint = 1,
            AndroidEndpoint = 2,
            iOSEndpoint = 3,
            MacEndpoint = 4,
            WindowsPhoneEndpoint = 5,
            NetworkEndpoint = 16
        }

        private enum ManagementState
        {
            Unknown = 0,
            Enrollable = 1,
            Enrolling = 2,
            Managed = 3,
            Unmanaged = 4
        }

        /// <summary>
        /// Job instance state as sent by the server. getSolrovioStatus sorts these values into
        /// waiting, succeeded, skipped and faulted counts.
        /// </summary>
        private enum BmsNetState
        {
            Unknown = -1,
            Assigned = 0,
            Running = 1,
            FinishedSuccess = 2,
            FinishedError = 3,
            FinishedCanceled = 4,
            ReScheduled = 5,
            ReScheduledError = 6,
            WaitingForUser = 7,
            RequirementsNotMet = 8,
            Downloading = 9,
            SkippedDueToIncompatibility = 10,
            NonBlockingWaitingForUser = 11
        }

        /// <summary>
        /// Holds the domain-filtered endpoints of one run. Every list holds references to the same
        /// Endpoint objects, so one endpoint can sit in several lists at once, for example active
        /// and not compliant.
        /// </summary>
        private class Endpoints
        {
            /// <summary>
            /// Keyed by the server's endpoint Id; job instances are counted only when their
            /// EndpointId is a key here. Adding an Id twice throws, and the catch around the
            /// endpoint parsing then skips the second endpoint.
            /// </summary>
            private Dictionary<string, Endpoint> allEndpoints = new Dictionary<string, Endpoint>();
            private List<Endpoint> activeChannel = new List<Endpoint>();
            private List<Endpoint> notActiveChannel = new List<Endpoint>();
            private List<Endpoint> notCompliant = new List<Endpoint>();
            private List<Endpoint> complCheckDeactiv = new List<Endpoint>();
            private List<Endpoint> oldEndpoints = new List<Endpoint>();

            public List<Endpoint> ActiveChannel
            {
                get
                {
                    return activeChannel;
                }

                set
                {
                    activeChannel = value;
                }
            }

            public List<Endpoint> NotActiveChannel
            {
                get
                {
                    return notActiveChannel;
                }

                set
                {
                    notActiveChannel = value;
                }
            }

            public List<Endpoint> NotCompliant
            {
                get
                {
                    return notCompliant;
                }

                set
                {
                    notCompliant = value;
                }
            }

            public List<Endpoint> ComplCheckDeactiv
            {
                get
                {
                    return complCheckDeactiv;
                }

                set
                {
                    complCheckDeactiv = value;
                }
            }

            public Dictionary<string, Endpoint> AllEndpoints
            {
                get
                {
                    return allEndpoints;
                }

                set
                {
                    allEndpoints = value;
                }
            }

            public List<Endpoint> OldEndpoints
            {
                get
                {
                    return oldEndpoints;
                }

                set
                {
                    oldEndpoints = value;
                }
            }
        }

        /// <summary>
        /// One endpoint record. Text fields are copied from the JSON as strings, and the state
        /// fields are cast from the integers the server returns.
        /// </summary>
        private class Endpoint
        {
            string options = "";
            string lastSeenStr = String.Empty;
            string hostName = String.Empty;
            string domainName = String.Empty;
            string id = string.Empty;
            string displayName = String.Empty;
            Type type;
            ComplianceState complianceState;
            Job job;
            ManagementState mngmntState;

            public ComplianceState ComplianceState
            {
                get
                {
                    return complianceState;
                }

                set
                {
                    complianceState = value;
                }
            }

            public string LastSeenStr
            {
                get
                {
                    return lastSeenStr;
                }

                set
                {
                    lastSeenStr = value;
                }
            }

            public string HostName
            {
                get
                {
                    return hostName;
                }

                set
                {
                    hostName = value;
                }
            }

            public string DomainName
            {
                get
                {
                    return domainName;
                }

                set
                {
                    domainName = value;
                }
            }

            public string Id
            {
                get
                {
                    return id;
                }

                set
                {
                    id = value;
                }
            }

            public string DisplayName
            {
                get
                {
                    return displayName;
                }

                set
                {
                    displayName = value;
                }
            }

            public Job Job
            {
                get
                {
                    return job;
                }

                set
                {
                    job = value;
                }
            }

            public Type Type
            {
                get
                {
                    return type;
                }

                set
                {
                    type = value;
                }
            }

            public string Options
            {
                get
                {
                    return options;
                }

                set
                {
                    options = value;
                }
            }

            public ManagementState MngmntState
            {
                get
                {
                    return mngmntState;
                }

                set
                {
                    mngmntState = value;
                }
            }
        }

        /// <summary>
        /// One job instance as read from the jobInstances reply. It is used only to classify and
        /// count the instance, and is not kept after the loop.
        /// </summary>
        private class Instance
        {
            string endpointName = String.Empty;
            string endpointId = String.Empty;
            string jobId = String.Empty;
            BmsNetState bmsnetstate = BmsNetState.Unknown;

            public string EndpointId
            {
                get
                {
                    return endpointId;
                }

                set
                {
                    endpointId = value;
                }
            }

            public string JobId
            {
                get
                {
                    return jobId;
                }

                set
                {
                    jobId = value;
                }
            }

            public BmsNetState Bmsnetstate
            {
                get
                {
                    return bmsnetstate;
                }

                set
                {
                    bmsnetstate = value;
                }
            }

            public string EndpointName
            {
                get
                {
                    return endpointName;
                }

                set
                {
                    endpointName = value;
                }
            }
        }

        private class Job
        {
            string name = string.Empty;
            string id = string.Empty;
            Endpoint endpoint;

            public string Name
            {
                get
                {
                    return name;
                }

                set
                {
                    name = value;
                }
            }

            public string Id
            {
                get
                {
                    return id;
                }

                set
                {
                    id = value;
                }
            }

            public Endpoint Endpoint
            {
                get
                {
                    return endpoint;
                }

                set
                {
                    endpoint = value;
                }
            }
        }

        /// <summary>
        /// Rebuilt at the start of each getSolrovioStatus call and filled by the helper methods.
        /// Its text becomes Result.Message.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Method to get Solrovio Management server status
        /// </summary>
        public Result getSolrovioStatus(string baseUrl, string username, string password, string domainName, bool checkCompliance, int maxComplianceErrors, int maxDaysLastSeen, int maxJobErr, List<string> ignoList, Result result)
        {
            // The endpoint reply is replaced by the request result, and the job reply is filled
            // later, only if the endpoint stage runs.
            JArray jsonEndpointsRawResult = new JArray();
            JArray jsonJobInstanceRawResult = new JArray();
            List<Job> jobList = new List<Job>();
            Endpoints endpoints = new Endpoints();
            // The shared builder is recreated on every call, so text from an earlier run on the
            // same object does not carry into this report.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Solrovio Management Sever Overview");
            oldMessage.AppendLine("-----------------------------------------------------");
            try
            {
                // This asks the endpoints controller with no query string. If GetResponse throws,
                // for example on an HTTP error status, the exception reaches the outer catch
                // instead of producing null here.
                jsonEndpointsRawResult = getAPIConnectJson(baseUrl, "endpoints", "", username, password);

                if (jsonEndpointsRawResult == null)
                {
                    result.State = ResultState.Critical;
                    result.addValue("noConnect", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--Error: No connection could be established! Please check your entered settings (url, username, password) and make sure that bConnect is activated in your bMS settings!");
                }
          
                // All endpoint, job and service checks run only while the Result passed in is
                // still OK. A null endpoint reply sets Critical just above and so skips all of
                // them.
                if (result.State == ResultState.OK)
                {
                    foreach (JToken token in jsonEndpointsRawResult)
                    {
                        JObject joResponse = (JObject)token;
                        // The Type field is parsed outside the per-endpoint try, so a missing or
                        // non-numeric Type ends the whole check in the outer catch rather than
                        // skipping one endpoint.
                        int type = int.Parse(joResponse["Type"].ToString());

                        if (type != (int)Type.NetworkEndpoint)
                        {
                            // A missing field or an unparsable value in this block skips only this
                            // endpoint, with a debug log entry. Steps that already ran for it are
                            // not undone, so a bad LastSeen leaves the endpoint counted in
                            // AllEndpoints and its channel list.
                            try
                            {
                                Endpoint endpoint = new Endpoint();
                                endpoint.Options = joResponse["Options"].ToString();
                                endpoint.Type = (Type)int.Parse(joResponse["Type"].ToString());
                                endpoint.ComplianceState = (ComplianceState)int.Parse(joResponse["ComplianceState"].ToString());
                                endpoint.LastSeenStr = joResponse["LastSeen"].ToString();
                                endpoint.HostName = joResponse["HostName"].ToString();
                                endpoint.DomainName = joResponse["Domain"].ToString();
                                endpoint.Id = joResponse["Id"].ToString();
                                endpoint.DisplayName = joResponse["DisplayName"].ToString();
                                endpoint.MngmntState = (ManagementState)int.Parse(joResponse["ManagementState"].ToString());

                                // The domain comparison ignores case by lowering both sides.
                                // Endpoints of other domains are not counted anywhere, including
                                // in the job instance counts.
                                if (endpoint.DomainName.ToLower().Equals(domainName.ToLower()))
                                {
                                    endpoints.AllEndpoints.Add(endpoint.Id, endpoint);

                                    // Options is compared as exact text. Only that one string goes
                                    // to NotActiveChannel, and any other value, including an empty
                                    // one, counts as active.
                                    if (!endpoint.Options.Equals("2147483648"))
                                    {
                                        endpoints.ActiveChannel.Add(endpoint);
                                    }
                                    else
                                    {
                                        endpoints.NotActiveChannel.Add(endpoint);
                                    }

                                    if (checkCompliance)
                                    {
                                        // Only the severe and inactive compliance states are
                                        // collected. Info and warning states, and all states when
                                        // checkCompliance is false, do not count.
                                        if (endpoint.ComplianceState == ComplianceState.Not_compliant_severe)
                                        {
                                            if (!(endpoint.Type == Type.WindowsEndpoint) || !(endpoint.Type == Type.MacEndpoint))
                                            {
                                                endpoints.NotCompliant.Add(endpoint);
                                            }
                                        }

                                        if (endpoint.ComplianceState == ComplianceState.Compliance_inactive)
                                        {
                                            if (!(endpoint.Type == Type.WindowsEndpoint) || !(endpoint.Type == Type.MacEndpoint))
                                            {
                                                endpoints.ComplCheckDeactiv.Add(endpoint);
                                            }
                                        }
                                    }

                                    // An empty LastSeen never marks an endpoint as old. Otherwise
                                    // the text is parsed with DateTime.Parse under the current
                                    // culture and compared with local time: with maxDaysLastSeen
                                    // 60, a contact 61.5 days ago is old, while exactly 60.0 days
                                    // is not.
                                    if (endpoint.LastSeenStr.Length > 0)
                                    {
                                        if (DateTime.Now.Subtract(DateTime.Parse(endpoint.LastSeenStr)).TotalDays > maxDaysLastSeen)
                                        {
                                            endpoints.OldEndpoints.Add(endpoint);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("Endpoint logic",ex);
                            }
                        }
                    }

                    // The container value stays Info. The pass or fail of the endpoint checks is
                    // carried in summaryState and in result.State.
                    ResultValue value = new ResultValue(ResultState.Info);
                    bool error = false;
                    value.addValue("activeEndpntState", ResultState.Info);
                    oldMessage.AppendLine("--Active endpoints: " + endpoints.ActiveChannel.Count.ToString());
                    oldMessage.AppendLine("--Inactive endpoints: " + endpoints.NotActiveChannel.Count.ToString());
                    value.addValue("activeEndpnt", endpoints.ActiveChannel.Count);
                    value.addValue("deactiveEndpnt", endpoints.NotActiveChannel.Count);

                    if (checkCompliance)
                    {
                        value.addValue("complOption", 1);
                        // Severe and inactive endpoints are added together and compared with a
                        // strict greater-than. With a limit of 5, counts of 3 plus 3 give 6 and
                        // are Critical, while a total of 5 is still OK.
                        int notCompl = endpoints.NotCompliant.Count + endpoints.ComplCheckDeactiv.Count;
                        value.addValue("endpntErrCompl", notCompl);

                        if (notCompl > maxComplianceErrors)
                        {
                            value.addValue("errComplState", ResultState.Critical);
                            oldMessage.AppendLine("--Error: Not compliant / compliant check deactivated endpoints: " + notCompl.ToString());
                            error = true;
                        }
                        else
                        {
                            value.addValue("errComplState", ResultState.OK);
                            oldMessage.AppendLine("--OK: Not compliant / compliant check deactivated endpoints:  " + notCompl.ToString());
                        }
                    }

                    value.addValue("unseenEndpnt", endpoints.OldEndpoints.Count);

                    // Any single old endpoint makes this Critical; maxDaysLastSeen only decides
                    // which endpoints count as old.
                    if (endpoints.OldEndpoints.Count > 0)
                    {
                        value.addValue("unseenEndpntState", ResultState.Critical);
                        oldMessage.AppendLine("--Error: " + endpoints.OldEndpoints.Count.ToString() + " endpoints last contact is older than " + maxDaysLastSeen.ToString() + " days");
                        error = true;
                    }
                    else
                    {
                        value.addValue("unseenEndpntState", ResultState.OK);
                        oldMessage.AppendLine("--OK: " + endpoints.OldEndpoints.Count.ToString() + " endpoints last contact is older than " + maxDaysLastSeen.ToString() + " days");
                    }

                    // An error only ever lowers result.State to Critical; nothing here sets it
                    // back to OK.
                    if (!error)
                    {
                        value.addValue("summaryState", ResultState.OK);
                    }
                    else
                    {
                        value.addValue("summaryState", ResultState.Critical);
                        result.State = ResultState.Critical;
                    }

                    result.addValue("endpoints", value);

                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Job Overview");
                    oldMessage.AppendLine("----------------------------------------------");

                    // The job list is fetched once for all jobs. A null reply here makes the
                    // foreach below throw, which ends in the outer catch.
                    jsonJobInstanceRawResult = getAPIConnectJson(baseUrl, "jobs", "", username, password);
                    List<ResultValue> results = new List<ResultValue>();
                    int successJobCnt = 0;
                    foreach (JToken token in jsonJobInstanceRawResult)
                    {
                        JObject joResponse = (JObject)token;
                        int succededInstance = 0;
                        int faultedInstance = 0;
                        int skippedInstance = 0;
                        int totalJobs = 0;
                        int waitingInstance = 0;

                        Job job = new Job();
                        // Id and Name are read outside the per-job try, so a job entry missing
                        // either field aborts the remaining job and service checks through the
                        // outer catch.
                        job.Id = joResponse["Id"].ToString();
                        job.Name = joResponse["Name"].ToString();

                        // Ignoring is an exact, case-sensitive match on the job name. Ignored jobs
                        // are left out of jobList and produce no entry in the report.
                        if (!ignoList.Contains(job.Name))
                        {
                            jobList.Add(job);

                            // An exception while processing one job marks the whole result
                            // Critical but lets the loop go on with the next job. That job is
                            // already in jobList but never reaches results, so it counts toward
                            // neither successJobCnt nor results.Count.
                            try
                            {
                                if (job.Id.Length > 0)
                                {
                                    // One extra request is made per job, filtered by JobId. A job
                                    // with an empty Id is kept in jobList but gets no per-job
                                    // value.
                                    foreach (JToken token2 in getAPIConnectJson(baseUrl, "jobInstances", "?JobId=" + job.Id, username, password))
                                    {
                                        JObject joResponse2 = (JObject)token2;

                                        Instance instance = new Instance();
                                        instance.JobId = job.Id;
                                        instance.Bmsnetstate = (BmsNetState)int.Parse(joResponse2["BmsNetState"].ToString());
                                        instance.EndpointId = joResponse2["EndpointId"].ToString();
                                        instance.EndpointName = joResponse2["EndpointName"].ToString();

                                        // Instances on endpoints outside the configured domain, or
                                        // on endpoints dropped during parsing, are skipped
                                        // entirely. Every instance that passes counts in
                                        // totalJobs, even a state number that no case below
                                        // matches.
                                        if (endpoints.AllEndpoints.ContainsKey(instance.EndpointId))
                                        {
                                            switch (instance.Bmsnetstate)
                                            {
                                                case BmsNetState.Assigned:
                                                case BmsNetState.Running:
                                                case BmsNetState.ReScheduled:
                                                case BmsNetState.WaitingForUser:
                                                case BmsNetState.Downloading:
                                                case BmsNetState.NonBlockingWaitingForUser:
                                                    waitingInstance++;
                                                    break;

                                                case BmsNetState.FinishedSuccess:
                                                    succededInstance++;
                                                    break;

                                                case BmsNetState.RequirementsNotMet:
                                                case BmsNetState.SkippedDueToIncompatibility:
                                                    skippedInstance++;
                                                    break;

                                                case BmsNetState.Unknown:
                                                case BmsNetState.FinishedError:
                                                case BmsNetState.FinishedCanceled:
                                                case BmsNetState.ReScheduledError:
                                                    faultedInstance++;
                                                    break;
                                            }
                                            totalJobs++;
                                        }
                                    }

                                    ResultValue jobOVValue = null;
                                    double jobOVPerc = 0.0;
                                    if (totalJobs != 0)
                                    {
                                        // The fault share is a percentage rounded to one decimal
                                        // place. For example, 3 faulted out of 40 counted
                                        // instances gives 7.5.
                                        jobOVPerc = Math.Round((((double)faultedInstance / (double)totalJobs) * 100), 1);
                                    }

                                    // A job passes only when its fault share is strictly below
                                    // maxJobErr. With a limit of 10, 7.5 passes and 4 out of 40
                                    // (10.0) fails. A job with no counted instances has a share of
                                    // 0.0, so it passes unless the limit is 0 or less.
                                    if (jobOVPerc < maxJobErr)
                                    {
                                        successJobCnt++;
                                        jobOVValue = new ResultValue(ResultState.OK);
                                        oldMessage.AppendLine("--OK: JOB: " + job.Name + " Succedded: " + succededInstance.ToString() + " Waiting: " + waitingInstance.ToString() + " Skipped: " + skippedInstance.ToString() + " Error: " + faultedInstance.ToString());
                                    }
                                    else
                                    {
                                        jobOVValue = new ResultValue(ResultState.Critical);
                                        oldMessage.AppendLine("--ERROR: JOB: " + job.Name + " Succedded: " + succededInstance.ToString() + " Waiting: " + waitingInstance.ToString() + " Skipped: " + skippedInstance.ToString() + " Error: " + faultedInstance.ToString());
                                    }
                                    jobOVValue.addValue("jobName", job.Name);
                                    jobOVValue.addValue("succJob", succededInstance);
                                    jobOVValue.addValue("waitingJob", waitingInstance);
                                    jobOVValue.addValue("skippedJob", skippedInstance);
                                    jobOVValue.addValue("errJob", faultedInstance);
                                    jobOVValue.addValue("totalJobs", totalJobs);
                                    results.Add(jobOVValue);
                                }
                            }
                            catch (Exception ex)
                            {
                                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                                log4.Debug("Unknwon Error occured while processing Jobs", ex);
                                oldMessage.AppendLine("--ERROR: Unknown Error occured while processing Jobs!");
                                result.State = ResultState.Critical;
                            }
                        }
                    }

                    // No job survived the ignore filter. If the reply's job count equals the
                    // ignore list's size, the noJobs value is only Info, otherwise it is Critical.
                    // The comparison is of counts only, and either way result.State becomes
                    // Critical.
                    if (jobList.Count == 0)
                    {
                        if (jsonJobInstanceRawResult.Count == ignoList.Count)
                        {
                            result.addValue("noJobs", new ResultValue(ResultState.Info));
                        }
                        else
                        {
                            result.addValue("noJobs", new ResultValue(ResultState.Critical));
                        }
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("--ERROR: No Jobs found!");
                    }
                    else
                    {
                        ResultValue jobOVValue = null;
                        // The job group is OK only when every per-job value in results passed. A
                        // job lost to the per-job catch is absent from both counts, so it does not
                        // change this comparison, though result.State is already Critical from
                        // that catch.
                        if (successJobCnt == results.Count)
                        {
                            jobOVValue = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            jobOVValue = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                        }
                        jobOVValue.addValue("succCnt", successJobCnt);
                        // Each per-job value is added under the same key, "items", in job order.
                        results.ForEach(delegate (ResultValue items)
                        {
                            jobOVValue.addValue("items", items);
                        });

                        result.addValue("jobs", jobOVValue);
                    }

                    oldMessage.AppendLine();
                    // The service section is reached only when the whole endpoint and job stage
                    // ran without an exception escaping to the outer catch.
                    result = getSolrovioServices(result);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Unknown Error occured", ex);
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                oldMessage.AppendLine("--ERROR: Unknown Error occured!");
                result.State = ResultState.Critical;
            }

            // The message is set on every path, including after the outer catch, so the report
            // holds whatever sections were written before an error.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Getting windows services (start automatic or manuelly)
        /// </summary>
        private Result getSolrovioServices(Result result)
        {
            // These lines are appended to the report already started by getSolrovioStatus, so this
            // method depends on being called after that reset.
            oldMessage.AppendLine("Service Overview");
            oldMessage.AppendLine("----------------------------------------");

            List<string> autoSvc = new List<string>();
            autoSvc.Add("baraDIP");
            autoSvc.Add("bServer");

            List<string> manSvc = new List<string>();
            manSvc.Add("baraDIPhttpd");

            // The two automatic services and the one manual service are looked up through the
            // helper lists. Whatever ServiceController objects the helpers return are merged into
            // one list and checked the same way.
            List<ServiceController> services = QuaneVex.Agents.Helpers.ServiceInfo.Services.getAutomaticServices(autoSvc, false);
            services.AddRange(QuaneVex.Agents.Helpers.ServiceInfo.Services.getManualServices(manSvc, false));

            List<ResultValue> results = new List<ResultValue>();
            int autoRunServices = 0;
            foreach (ServiceController service in services)
            {
                ResultValue svcValue = null;
                // A service counts as OK only in the Running state; any other state, including
                // start or stop in progress, is Critical. The counter therefore counts running
                // services from both lists.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    svcValue = new ResultValue(ResultState.OK);
                    autoRunServices++;
                    oldMessage.AppendLine("--OK: Service " + service.DisplayName + "(" + service.ServiceName + ") state: " + service.Status.ToString());
                }
                else
                {
                    svcValue = new ResultValue(ResultState.Critical);
                    oldMessage.AppendLine("--Error: Service " + service.DisplayName + "(" + service.ServiceName + ") state: " + service.Status.ToString());
                }
                svcValue.addValue("svcName", service.ServiceName);
                svcValue.addValue("dispName", service.DisplayName);
                svcValue.addValue("svcState", service.Status.ToString());
                results.Add(svcValue);
            }

            // When the helpers return no services, no svcInfo value is added. This method only
            // sets the group's own value and leaves result.State as it was.
            if (results.Count > 0)
            {
                ResultValue svcOVValue = null;
                if (autoRunServices == results.Count)
                {
                    svcOVValue = new ResultValue(ResultState.OK);
                }
                else
                {
                    svcOVValue = new ResultValue(ResultState.Critical);
                }
                svcOVValue.addValue("startCnt", autoRunServices);
                results.ForEach(delegate (ResultValue items)
                {
                    svcOVValue.addValue("items", items);
                });
                result.addValue("svcInfo", svcOVValue);
            }
            return result;
        }

        /// <summary>
        /// Method to get data for building remote lists and also used for collecting endpoints informations
        /// </summary>
        private JArray getAPIConnectJson(string baseUrl, string controller, string queryParam, string username, string password)
        {
            // The credentials are attached to the request, and the HTTP stack uses them when the
            // server asks for authentication.
            NetworkCredential credentials = new NetworkCredential
            {
                UserName = username,
                Password = password
            };
            string baseUrlApi = baseUrl;
            string apiVersion = "v1.0";
            string apiExtension = "json";
            // The URL is baseUrl + "/bConnect/v1.0/" + controller + ".json" + queryParam. For
            // example, controller "jobInstances" and query "?JobId=7" end in
            // "/bConnect/v1.0/jobInstances.json?JobId=7", so baseUrl should not end with a slash.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrlApi + "/bConnect/" + apiVersion + "/" + controller + "." + apiExtension + queryParam);
            req.Method = "GET";
            req.Credentials = credentials;

            // GetResponse sits outside the try, so request and status failures propagate to the
            // caller. The catch covers only a WebException while the body is read, and only that
            // case returns null.
            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            {
                try
                {
                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        string result = streamReader.ReadToEnd();
                        // The body must be a JSON array; a JSON object or invalid text makes
                        // JArray.Parse throw an exception, which this method does not catch.
                        return JArray.Parse(result);
                    }
                }
                catch (WebException ex)
                {
                    try
                    {
                        log4.Debug("in bConnect Request " + controller, ex);
                        log4.Debug("Status Code " + response.StatusCode.ToString());
                    }
                    catch (Exception ex2)
                    {
                        log4.Debug("in bConnect Request " + controller + ",normal exception", ex2);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Remote method to build remote list of domain names
        /// </summary>
        public Dictionary<string, string> remoteDomain(string baseUrl, string username, string password)
        {
            // The keys are lowercased domain names, so domains that differ only in case collapse
            // to one entry showing the first spelling seen.
            Dictionary<string, string> remoteValues = new Dictionary<string, string>();

            try
            {
                foreach (JToken token in getAPIConnectJson(baseUrl, "endpoints", "", username, password))
                {
                    JObject joResponse = (JObject)token;

                    string domName = joResponse["Domain"].ToString();

                    if (!remoteValues.ContainsKey(domName.ToLower()))
                    {
                        remoteValues.Add(domName.ToLower(), domName);
                    }
                }
                // If the request throws, or returns null so that the foreach fails, the catch logs
                // the error and the entries gathered so far, possibly none, are still returned.
                return remoteValues;
            }
            catch (Exception ex)
            {
                log4.Debug("remoteDomain failed", ex);
            }
            return remoteValues;
        }

        /// <summary>
        /// Remote method to build remote list of Solrovio jobnames
        /// </summary>
        public Dictionary<string, string> remoteJobs(string baseUrl, string username, string password)
        {
            // Unlike remoteDomain, the keys are exact job names, matching the case-sensitive
            // ignore check in getSolrovioStatus. Duplicate names are kept once.
            Dictionary<string, string> remoteValues = new Dictionary<string, string>();
            try
            {
                foreach (JToken token in getAPIConnectJson(baseUrl, "jobs", "", username, password))
                {
                    JObject joResponse = (JObject)token;

                    string domName = joResponse["Name"].ToString();

                    if (!remoteValues.ContainsKey(domName))
                    {
                        remoteValues.Add(domName, domName);
                    }
                }
                return remoteValues;
            }
            catch (Exception ex)
            {
                log4.Debug("remoteJob failed", ex);
            }
            return remoteValues;
        }
    }
}
