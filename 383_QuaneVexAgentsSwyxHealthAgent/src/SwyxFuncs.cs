using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;

using log4net;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.SwyxHealthAgent
{
    /// <summary>
    /// The Swyx checks behind SwyxHealthAgent: the SwyxWare services (IpPbx*), the trunks, the
    /// Swyx entries of the Application event log and, when asked, the mail queue. Trunks and the
    /// mail queue are read from the SwyxWare performance counters (categories whose name contains
    /// "Swyx"): each instance of a trunk category is one trunk.
    /// </summary>
    class SwyxFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SwyxHealthAgent));
        private static readonly char[] listSeparators = new char[] { ',', ';', '|' };

        /// <summary>
        /// Checks the services (the ones in serviceList, or all automatic Swyx services when it is
        /// empty), the trunks in trunkList, the event log of the last hours at reportLevel
        /// ("warning" reports warnings and errors, anything else only errors) and the mail queue.
        /// </summary>
        public Result getSwyxInformation(string reportLevel, int hours, string serviceList, string trunkList, bool alertMailQueue, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Swyx Health Overview");
            sb.AppendLine("-------------------------------------------");

            checkServices(serviceList, result, sb);
            checkTrunks(trunkList, result, sb);
            checkEventLog(reportLevel, hours, result, sb);
            if (alertMailQueue)
            {
                checkMailQueue(result, sb);
            }

            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// The automatic Swyx services, service name to display name.
        /// </summary>
        public Dictionary<string, string> getAutomaticServices()
        {
            var services = new Dictionary<string, string>();
            foreach (ServiceController sc in Helpers.ServiceInfo.Services.getAutomaticServices())
            {
                if (isSwyxService(sc))
                {
                    services[sc.ServiceName] = sc.DisplayName;
                }
            }
            return services;
        }

        /// <summary>
        /// The trunks SwyxWare knows, trunk name to trunk name.
        /// </summary>
        public Dictionary<string, string> getTrunks()
        {
            var trunks = new Dictionary<string, string>();
            foreach (string trunk in readTrunkNames())
            {
                trunks[trunk] = trunk;
            }
            return trunks;
        }

        private static bool isSwyxService(ServiceController sc)
        {
            return sc.ServiceName.StartsWith("IpPbx", StringComparison.OrdinalIgnoreCase)
                || sc.DisplayName.IndexOf("Swyx", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static List<string> splitList(string list)
        {
            var items = new List<string>();
            if (string.IsNullOrEmpty(list))
            {
                return items;
            }
            foreach (string item in list.Split(listSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                if (item.Trim().Length > 0)
                {
                    items.Add(item.Trim());
                }
            }
            return items;
        }

        private static void raise(Result result, ResultState state)
        {
            if (state > result.State)
            {
                result.State = state;
            }
        }

        private void checkServices(string serviceList, Result result, StringBuilder sb)
        {
            sb.AppendLine("Services");
            try
            {
                var services = new List<ServiceController>();
                List<string> names = splitList(serviceList);
                if (names.Count == 0)
                {
                    foreach (ServiceController sc in Helpers.ServiceInfo.Services.getAutomaticServices())
                    {
                        if (isSwyxService(sc))
                        {
                            services.Add(sc);
                        }
                    }
                }
                else
                {
                    names.ForEach(name => services.Add(new ServiceController(name)));
                }

                int successCount = 0;
                var svcVals = new List<ResultValue>();
                foreach (ServiceController sc in services)
                {
                    ResultValue svcRes;
                    string state;
                    try
                    {
                        state = sc.Status.ToString();
                    }
                    catch (Exception)
                    {
                        // a configured service that is not installed
                        state = "not installed";
                    }

                    if (state != ServiceControllerStatus.Running.ToString())
                    {
                        raise(result, ResultState.Critical);
                        svcRes = new ResultValue(ResultState.Critical);
                        sb.AppendLine("--ERROR: " + sc.ServiceName + " state is " + state);
                    }
                    else
                    {
                        successCount++;
                        svcRes = new ResultValue(ResultState.Ok);
                        sb.AppendLine("--OK: " + sc.ServiceName + " is running.");
                    }
                    svcRes.addValue("svcName", sc.ServiceName);
                    svcRes.addValue("svcState", state);
                    svcVals.Add(svcRes);
                }

                ResultValue svcSum = new ResultValue(successCount == svcVals.Count ? ResultState.Ok : ResultState.Critical);
                svcSum.addValue("succCnt", successCount);
                svcVals.ForEach(item => svcSum.addValue("items", item));
                result.addValue("svcInfo", svcSum);
            }
            catch (Exception ex)
            {
                log4.Error("SwyxHealth services", ex);
                raise(result, ResultState.Error);
                sb.AppendLine("--Unknown error while checking the Swyx services");
                result.addValue("svcErr", new ResultValue(ResultState.Error));
            }
            sb.AppendLine();
        }

        private static List<PerformanceCounterCategory> swyxCategories(string nameContains)
        {
            var categories = new List<PerformanceCounterCategory>();
            foreach (PerformanceCounterCategory cat in PerformanceCounterCategory.GetCategories())
            {
                if (cat.CategoryName.IndexOf("Swyx", StringComparison.OrdinalIgnoreCase) >= 0
                    && cat.CategoryName.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    categories.Add(cat);
                }
            }
            return categories;
        }

        private List<string> readTrunkNames()
        {
            var trunks = new List<string>();
            foreach (PerformanceCounterCategory cat in swyxCategories("Trunk"))
            {
                foreach (string instance in cat.GetInstanceNames())
                {
                    if (instance != "_Total" && !trunks.Contains(instance))
                    {
                        trunks.Add(instance);
                    }
                }
            }
            return trunks;
        }

        /// <summary>
        /// A configured trunk that SwyxWare does not list (not registered) is critical.
        /// </summary>
        private void checkTrunks(string trunkList, Result result, StringBuilder sb)
        {
            List<string> wanted = splitList(trunkList);
            if (wanted.Count == 0)
            {
                return;
            }
            sb.AppendLine("Trunks");
            try
            {
                List<string> present = readTrunkNames();
                int successCount = 0;
                var trunkVals = new List<ResultValue>();
                foreach (string trunk in wanted)
                {
                    ResultValue trRes;
                    if (present.Exists(p => string.Equals(p, trunk, StringComparison.OrdinalIgnoreCase)))
                    {
                        successCount++;
                        trRes = new ResultValue(ResultState.Ok);
                        sb.AppendLine("--OK: trunk " + trunk + " is available.");
                    }
                    else
                    {
                        raise(result, ResultState.Critical);
                        trRes = new ResultValue(ResultState.Critical);
                        sb.AppendLine("--ERROR: trunk " + trunk + " is not available.");
                    }
                    trRes.addValue("trunkName", trunk);
                    trunkVals.Add(trRes);
                }
                ResultValue trSum = new ResultValue(successCount == trunkVals.Count ? ResultState.Ok : ResultState.Critical);
                trSum.addValue("succCnt", successCount);
                trunkVals.ForEach(item => trSum.addValue("items", item));
                result.addValue("trunkInfo", trSum);
            }
            catch (Exception ex)
            {
                log4.Error("SwyxHealth trunks", ex);
                raise(result, ResultState.Error);
                sb.AppendLine("--Unknown error while checking the Swyx trunks");
                result.addValue("trunkErr", new ResultValue(ResultState.Error));
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Swyx entries (source IpPbx* or containing Swyx) of the Application log in the last hours.
        /// </summary>
        private void checkEventLog(string reportLevel, int hours, Result result, StringBuilder sb)
        {
            sb.AppendLine("Event log (last " + hours + " hours)");
            try
            {
                bool withWarnings = string.Equals(reportLevel, "warning", StringComparison.OrdinalIgnoreCase);
                DateTime since = DateTime.Now.AddHours(-hours);
                int errors = 0;
                int warnings = 0;
                using (EventLog appLog = new EventLog("Application"))
                {
                    foreach (EventLogEntry entry in appLog.Entries)
                    {
                        if (entry.TimeGenerated < since)
                        {
                            continue;
                        }
                        if (!entry.Source.StartsWith("IpPbx", StringComparison.OrdinalIgnoreCase)
                            && entry.Source.IndexOf("Swyx", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        if (entry.EntryType == EventLogEntryType.Error)
                        {
                            errors++;
                            sb.AppendLine("--ERROR: " + entry.TimeGenerated + " " + entry.Source + ": " + entry.Message);
                        }
                        else if (withWarnings && entry.EntryType == EventLogEntryType.Warning)
                        {
                            warnings++;
                            sb.AppendLine("--WARNING: " + entry.TimeGenerated + " " + entry.Source + ": " + entry.Message);
                        }
                    }
                }

                ResultState state = errors > 0 ? ResultState.Critical : (warnings > 0 ? ResultState.Warning : ResultState.Ok);
                raise(result, state);
                ResultValue evVal = new ResultValue(state);
                evVal.addValue("errCnt", errors);
                evVal.addValue("warnCnt", warnings);
                result.addValue("eventInfo", evVal);
                if (state == ResultState.Ok)
                {
                    sb.AppendLine("--OK: no Swyx events to report.");
                }
            }
            catch (Exception ex)
            {
                log4.Error("SwyxHealth eventlog", ex);
                raise(result, ResultState.Error);
                sb.AppendLine("--Unknown error while reading the event log");
                result.addValue("eventErr", new ResultValue(ResultState.Error));
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Mails waiting in the Swyx mail queue (queue counters of the Swyx mail categories above 0).
        /// </summary>
        private void checkMailQueue(Result result, StringBuilder sb)
        {
            sb.AppendLine("Mail queue");
            try
            {
                long queued = 0;
                foreach (PerformanceCounterCategory cat in swyxCategories("Mail"))
                {
                    string[] instances = cat.CategoryType == PerformanceCounterCategoryType.MultiInstance ? cat.GetInstanceNames() : new string[] { string.Empty };
                    foreach (string instance in instances)
                    {
                        PerformanceCounter[] counters = instance.Length == 0 ? cat.GetCounters() : cat.GetCounters(instance);
                        foreach (PerformanceCounter counter in counters)
                        {
                            if (counter.CounterName.IndexOf("Queue", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                queued += counter.RawValue;
                            }
                        }
                    }
                }

                ResultValue mqVal;
                if (queued > 0)
                {
                    raise(result, ResultState.Warning);
                    mqVal = new ResultValue(ResultState.Warning);
                    sb.AppendLine("--WARNING: " + queued + " mails are waiting in the mail queue.");
                }
                else
                {
                    mqVal = new ResultValue(ResultState.Ok);
                    sb.AppendLine("--OK: the mail queue is empty.");
                }
                mqVal.addValue("queued", queued);
                result.addValue("mailQueue", mqVal);
            }
            catch (Exception ex)
            {
                log4.Error("SwyxHealth mail queue", ex);
                raise(result, ResultState.Error);
                sb.AppendLine("--Unknown error while checking the mail queue");
                result.addValue("mailQueueErr", new ResultValue(ResultState.Error));
            }
            sb.AppendLine();
        }
    }
}
