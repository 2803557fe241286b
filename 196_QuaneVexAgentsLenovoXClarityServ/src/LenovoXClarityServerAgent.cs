/*
 * Runs a hardware health check against a server's management controller through HTTPS Redfish
 * endpoints and returns the outcome as a Result. The agent's execute reads ip, username, password
 * and an optional reportLevel from its parameters. If any of the first three is missing it returns
 * at once; otherwise it passes the same Result object to getLenovoXClarityServerInfo. That method
 * sends a series of authenticated GET requests through executeWebRequest and parses each JSON
 * body. For every health field it adds structured ResultValue entries and appends a line to a text
 * report, and the report becomes the Result message. Each status string is judged by
 * isStateReportedIsError, so reportLevel decides whether "Warning" counts as an error, and every
 * failed check sets the shared Result's state to Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using System.Net;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using log4net;

namespace QuaneVex.Agents.LenovoXClarityServerAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("LenovoXClarityServerAgent", "768ADB90-7A5D-4C62-88BD-8BAE23A5173A", true, Author = "Alex Example", Version = "6.0.0.0",
                CreateDate = "17.12.2019", Category = "Operating System")]
    public class LenovoXClarityServerAgent : GenericAgent
    {
        /// <summary>
        /// Shared by all agent instances; exceptions that reach execute's catch are logged here at
        /// Error level.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LenovoXClarityServerAgent));
        /// <summary>
        /// Holds no state of its own between calls, so one instance per agent is enough for
        /// repeated execute calls.
        /// </summary>
        private LenovoXClarityServerFuncs funcs = new LenovoXClarityServerFuncs();

        /// <summary>
        /// Validates the parameters, delegates the whole check to funcs, and then stamps a
        /// "summary" value that copies the final Result state.
        /// </summary>
        public override Result execute()
        {
            // This same instance is handed to funcs and returned from it, so every value and state
            // change made there lands on the object created here.
            Result result = new Result("main", 100, Guid);

            //Check if parameters are correct, stop if not
            if (this.no_args())
            {
                // Returning here skips the "summary" value added at the end, so a
                // missing-parameter run carries only the script-execution state.
                result.State = ResultState.Scriptexecution;
                return result;
            }

            try
            {
                string ip = Parameter["ip"];
                string username = Parameter["username"];
                string password = Parameter["password"];
                // The default "Warning" makes both warning and critical states count as errors.
                // Any other reportLevel text, such as "Critical", leaves only critical states as
                // errors, so warnings are then reported as OK.
                string reportLevel = "Warning";
                if (!isParameterEmpty("reportLevel"))
                {
                    reportLevel = Parameter["reportLevel"];
                }
                // The called method catches its own exceptions and always returns the Result, so
                // this catch is mainly reached by failures while reading the parameters.
                result = funcs.getLenovoXClarityServerInfo(ip, username, password, reportLevel, result);
            }
            catch (System.Exception e)
            {
                log4.Error("Lenovo XClarity Server exec", e);
                result.State = ResultState.Error;
                result.Message = "An unknown error has occured during our Lenovo XClarity Server check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // Added on both the normal path and the error path, after all checks have had their
            // chance to set the state to Error.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// Returns true when any of the three required parameters is empty.
        /// </summary>
        public bool no_args()
        {
            // The non-short-circuit | evaluates all three checks, but the result is the same as
            // with ||: true if any one is empty.
            return isParameterEmpty("ip") | isParameterEmpty("username") | isParameterEmpty("password");
        }
    }

    /// <summary>
    /// Performs the HTTP requests and JSON checks for the agent and builds both the structured
    /// values and the text report on the Result it is given.
    /// </summary>
    public class LenovoXClarityServerFuncs
    {
        /// <summary>
        /// Uses the agent's type as the logger name, so messages from both classes appear under the
        /// same logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LenovoXClarityServerAgent));
        /// <summary>
        /// Format template whose {0} is replaced by the ip parameter as given, so a host name or
        /// host:port string is inserted unchanged.
        /// </summary>
        private readonly String LENOVO_BASE_URL = "https://{0}";

        /// <summary>
        /// Resource paths appended to the base URL. The system and chassis member is fixed to "1",
        /// so only that member is checked.
        /// </summary>
        private readonly String LENOVO_SYSTEM_PROP = "/redfish/v1/Systems/1";
        private readonly String LENOVO_CHASSIS_PROP = "/redfish/v1/Chassis";
        private readonly String LENOVO_POWERSUPPLIES_PROP = "/redfish/v1/Chassis/1/Power";
        private readonly String LENOVO_TEMP_FANS_PROP = "/redfish/v1/Chassis/1/Thermal";
        private readonly String LENOVO_ACTIVE_EVENTS = "/redfish/v1/Systems/1/LogServices/ActiveLog/Entries";

        /// <summary>
        /// Runs the sections in a fixed order: system properties, overall/processor/memory health,
        /// chassis health, power supplies and redundancy, fans, and recent events. System
        /// properties, memory health and chassis are inside only the outer try, so a failure there
        /// stops every later section. Power, fans and events each have their own try, so a failure
        /// in one does not stop the others.
        /// </summary>
        public Result getLenovoXClarityServerInfo(string ip, string username, string password, string reportLevel, Result result)
        {
            // Built up across all sections and assigned to result.Message at the end, even after
            // the outer catch, so a partial report survives a failure.
            StringBuilder info = new StringBuilder();
            info.AppendLine("Lenovo XClarity Server Overview");
            info.AppendLine("---------------------------------------------");
            try
            {
                //GET SYSTEM PROPERTIES
                string systemPropBody = this.executeWebRequest(ip, username, password, LENOVO_SYSTEM_PROP);
                log4.Debug("SYSTEM PROP: " + systemPropBody);
                // Throws on a body that is not JSON; the outer catch then records "unknownErr" and
                // ends the check.
                JObject systemPropObj = JObject.Parse(systemPropBody);
                //Add serials etc to info
                ResultValue systemVal = new ResultValue(ResultState.Ok);
                // SerialNumber and Model are required. If either is missing, the indexer yields
                // null and .Value throws, which aborts the whole check through the outer catch.
                String serial = ((JValue)systemPropObj["SerialNumber"]).Value.ToString();
                String model = ((JValue)systemPropObj["Model"]).Value.ToString();
                String sku = String.Empty;
                // SKU is optional: it stays an empty string when the key is absent or its value
                // cannot be read, and the report line then ends after "is ".
                try
                {
                    if (systemPropObj.ContainsKey("SKU"))
                    {
                        sku = ((JValue)systemPropObj["SKU"]).Value.ToString();
                    }
                } catch (Exception) { }
                info.AppendLine("---INFO: Serial number is " + serial);
                info.AppendLine("---INFO: Model number is " + model);
                info.AppendLine("---INFO: SKU number is " + sku);
                systemVal.addValue("serial", serial);
                systemVal.addValue("model", model);
                systemVal.addValue("sku", sku);
                result.addValue("sysInf", systemVal);

                //Create overall value
                ResultValue ovVal = new ResultValue();
                bool exitedProblems = false;

                info.AppendLine();
                info.AppendLine("Overall Status Summary");
                info.AppendLine("------------------------------------");

                //CHECK OVERALL HEALTH
                String overallStatusOv = String.Empty;
                // HealthRollup is optional and stays empty if missing. Health on the next line is
                // required, and its absence aborts the whole check.
                try
                {
                    overallStatusOv = ((JValue)systemPropObj["Status"]["HealthRollup"]).Value.ToString();
                } catch (Exception) { }
                String overallStatus = ((JValue)systemPropObj["Status"]["Health"]).Value.ToString();

                // An empty rollup is reported as Ignore with "N/A" rather than counted as a
                // problem.
                if (!String.IsNullOrEmpty(overallStatusOv))
                {
                    if (isStateReportedIsError(overallStatusOv, reportLevel))
                    {
                        exitedProblems = true;
                        result.State = ResultState.Error;
                        ovVal.addValue("ovState", ResultState.Error);
                        info.AppendLine("---ERROR: Overall health is " + overallStatusOv);
                    }
                    else
                    {
                        ovVal.addValue("ovState", ResultState.Ok);
                        info.AppendLine("---OK: Overall health is " + overallStatusOv);
                    }
                    ovVal.addValue("ovStateStr", overallStatusOv);
                }
                else
                {
                    ovVal.addValue("ovState", ResultState.Ignore);
                    info.AppendLine("---OK: Overall health is N/A");
                    ovVal.addValue("ovStateStr", "N/A");
                }

                //CHECK SERVER | MTM HEALTH
                if (isStateReportedIsError(overallStatus, reportLevel))
                {
                    exitedProblems = true;
                    result.State = ResultState.Error;
                    ovVal.addValue("srvState", ResultState.Error);
                    info.AppendLine("---ERROR: Server health is " + overallStatus);
                }
                else
                {
                    ovVal.addValue("srvState", ResultState.Ok);
                    info.AppendLine("---OK: Server health is " + overallStatus);
                }
                ovVal.addValue("srvStateStr", overallStatus);

                //CHECK PROCESSOR HEALTH
                try
                {
                    //CHECK PROCESSOR OVERALL HEALTH
                    String procOvStatus = String.Empty;
                    try
                    {
                        procOvStatus = ((JValue)systemPropObj["ProcessorSummary"]["Status"]["HealthRollup"]).Value.ToString();
                    }
                    catch (Exception) { }
                    String procStatus = ((JValue)systemPropObj["ProcessorSummary"]["Status"]["Health"]).Value.ToString();

                    if (!String.IsNullOrEmpty(procOvStatus))
                    {
                        if (isStateReportedIsError(procOvStatus, reportLevel))
                        {
                            exitedProblems = true;
                            result.State = ResultState.Error;
                            ovVal.addValue("procOvState", ResultState.Error);
                            info.AppendLine("---ERROR: Processor overall health is " + procOvStatus);
                        }
                        else
                        {
                            ovVal.addValue("procOvState", ResultState.Ok);
                            info.AppendLine("---OK: Processor overall health is " + procOvStatus);
                        }
                        ovVal.addValue("procOvStateStr", procOvStatus);
                    }
                    else
                    {
                        ovVal.addValue("procOvState", ResultState.Ignore);
                        info.AppendLine("---OK: Processor overall health is N/A");
                        ovVal.addValue("procOvStateStr", "N/A");
                    }


                    if (isStateReportedIsError(procStatus, reportLevel))
                    {
                        exitedProblems = true;
                        result.State = ResultState.Error;
                        ovVal.addValue("procState", ResultState.Error);
                        info.AppendLine("---ERROR: Processor health is " + procStatus);
                    }
                    else
                    {
                        ovVal.addValue("procState", ResultState.Ok);
                        info.AppendLine("---OK: Processor health is " + procStatus);

                    }
                    ovVal.addValue("procStateStr", procStatus);
                }
                catch (Exception) 
                {
                    // Reached before any processor value was written, so these four Ignore/"N/A"
                    // pairs are the only processor entries. exitedProblems is left unchanged.
                    ovVal.addValue("procState", ResultState.Ignore);
                    ovVal.addValue("procStateStr", "N/A");
                    ovVal.addValue("procOvState", ResultState.Ignore);
                    ovVal.addValue("procOvStateStr", "N/A");
                }

                //CHECK MEMORY HEALTH
                String memOvStatus = String.Empty;
                try
                {
                    memOvStatus = ((JValue)systemPropObj["MemorySummary"]["Status"]["HealthRollup"]).Value.ToString();
                }
                catch (Exception) { }
                String memStatus = ((JValue)systemPropObj["MemorySummary"]["Status"]["Health"]).Value.ToString();

                if (!String.IsNullOrEmpty(memOvStatus))
                {
                    if (isStateReportedIsError(memOvStatus, reportLevel))
                    {
                        exitedProblems = true;
                        result.State = ResultState.Error;
                        ovVal.addValue("memOvState", ResultState.Error);
                        info.AppendLine("---ERROR: Memory overall health is " + memOvStatus);
                    }
                    else
                    {
                        ovVal.addValue("memOvState", ResultState.Ok);
                        info.AppendLine("---OK: Memory overall health is " + memOvStatus);
                    }
                    ovVal.addValue("memOvStateStr", memOvStatus);
                }
                else
                {
                    ovVal.addValue("memOvState", ResultState.Ignore);
                    info.AppendLine("---OK: Memory overall health is N/A");
                    ovVal.addValue("memOvStateStr", "N/A");
                }


                if (isStateReportedIsError(memStatus, reportLevel))
                {
                    exitedProblems = true;
                    result.State = ResultState.Error;
                    ovVal.addValue("memState", ResultState.Error);
                    info.AppendLine("---ERROR: Memory health is " + memStatus);
                }
                else
                {
                    ovVal.addValue("memState", ResultState.Ok);
                    info.AppendLine("---OK: Memory health is " + memStatus);
                }
                ovVal.addValue("memStateStr", memStatus);

                //GET CHASSIS PROPERTIES
                JObject propChassis = JObject.Parse(this.executeWebRequest(ip, username, password, LENOVO_CHASSIS_PROP));

                //CHECK CHASSIS HEALTH
                String chassisStatus = String.Empty;
                // A missing chassis status is caught here and reported as Ignore/"N/A".
                try
                {
                    chassisStatus = ((JValue)propChassis["Status"]["Health"]).Value.ToString();
                }
                catch (Exception) { }

                if (!String.IsNullOrEmpty(chassisStatus))
                {
                    if (isStateReportedIsError(chassisStatus, reportLevel))
                    {
                        exitedProblems = true;
                        result.State = ResultState.Error;
                        ovVal.addValue("chasOvState", ResultState.Error);
                        info.AppendLine("---ERROR: Chassis overall health is " + chassisStatus);
                    }
                    else
                    {
                        ovVal.addValue("chasOvState", ResultState.Ok);
                        info.AppendLine("---OK: Chassis overall health is " + chassisStatus);
                    }
                    ovVal.addValue("chasOvStateStr", chassisStatus);
                }
                else
                {
                    ovVal.addValue("chasOvState", ResultState.Ignore);
                    info.AppendLine("---OK: Chassis overall health is N/A");
                    ovVal.addValue("chasOvStateStr", "N/A");
                }

                //Set overall state
                if (exitedProblems)
                {
                    ovVal.addValue("summaryState", ResultState.Error);
                }
                else
                {
                    ovVal.addValue("summaryState", ResultState.Ok);
                }
                result.addValue("ovInfo", ovVal);


                //GET POWER SUPPLIES
                try
                {
                    var psRedInfo = executeWebRequest(ip, username, password, LENOVO_POWERSUPPLIES_PROP);
                    JObject propPs = JObject.Parse(psRedInfo);
                    // The empty default survives only when the cast throws because the value is
                    // not an array. A missing key yields null, and the Count check then throws
                    // into this section's catch.
                    JArray psItemsInfo = new JArray();
                    try
                    {
                        psItemsInfo = (JArray)propPs["PowerSupplies"];
                    }
                    catch (Exception) { log4.Debug("No power supplies found"); }

                    if (psItemsInfo.Count > 0)
                    {
                        info.AppendLine();
                        info.AppendLine("Power Supplies");
                        info.AppendLine("--------------------------------");
                        List<ResultValue> psList = new List<ResultValue>();
                        int okCount = 0;
                        foreach (JObject item in psItemsInfo)
                        {
                            string name = ((JValue)item["Name"]).Value.ToString();
                            string statePresent = ((JValue)item["Status"]["State"]).Value.ToString();
                            string psHealth = string.Empty;
                            // Bays whose Status.State is "Absent" are skipped entirely: they are
                            // neither counted nor listed, and their Health is never read.
                            if (statePresent != "Absent")
                            {
                                // The item itself starts as Ignore; its verdict is carried in the
                                // "psHealth" sub-value.
                                ResultValue psVal = new ResultValue(ResultState.Ignore);
                                psHealth = ((JValue)item["Status"]["Health"]).Value.ToString();
                                if (isStateReportedIsError(psHealth, reportLevel))
                                {
                                    result.State = ResultState.Error;
                                    info.AppendLine("---ERROR: " + name + " has state " + psHealth);
                                    psVal.addValue("psHealth", ResultState.Error);
                                }
                                else
                                {
                                    okCount++;
                                    info.AppendLine("---OK: " + name + " has state " + psHealth);
                                    psVal.addValue("psHealth", ResultState.Ok);
                                }

                                psVal.addValue("name", name);
                                psVal.addValue("psHealthStr", psHealth);
                                psList.Add(psVal);
                            }
                        }
                        // If every bay is absent, psList is empty and no "psInfo" value is added.
                        if (psList.Count > 0)
                        {
                            ResultValue psOVVal = null;
                            // Example: two present supplies, one "Critical", give okCount 1
                            // against a count of 2, so psInfo is Error with succCnt 1.
                            if (okCount != psList.Count)
                            {
                                result.State = ResultState.Error;
                                psOVVal = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                psOVVal = new ResultValue(ResultState.Ok);
                            }
                            psOVVal.addValue("succCnt", okCount);
                            // Every listed supply is added under the same key "items".
                            psList.ForEach(delegate (ResultValue item)
                            {
                                psOVVal.addValue("items", item);
                            });
                            result.addValue("psInfo", psOVVal);
                        }
                    }

                    var fansTmpInfo = executeWebRequest(ip, username, password, LENOVO_POWERSUPPLIES_PROP);
                    // Redundancy is parsed from the power body fetched for the power supplies, not
                    // from a separate request.
                    JObject propPsRedundancy = JObject.Parse(psRedInfo);
                    JArray psRedInfoList = new JArray();
                    try
                    {
                        psRedInfoList = (JArray)propPsRedundancy["Redundancy"];
                    } catch (Exception) { log4.Debug("No ps redundancy found"); }

                    // Redundancy entries have no presence check, so each one is judged and
                    // counted. An entry without Name or Status.Health throws and ends the power
                    // section.
                    if (psRedInfoList.Count > 0)
                    {
                        info.AppendLine();
                        info.AppendLine("PS Redundancy Overview");
                        info.AppendLine("--------------------------------");
                        List<ResultValue> psRedList = new List<ResultValue>();
                        int okCount = 0;
                        // Same tally as for the power supplies: any entry judged an error makes
                        // the group Error, and succCnt is the number judged OK.
                        foreach (JObject item in psRedInfoList)
                        {
                            string name = ((JValue)item["Name"]).Value.ToString();
                            string psHealth = ((JValue)item["Status"]["Health"]).Value.ToString();
                            ResultValue psVal = new ResultValue(ResultState.Ignore);
                            if (isStateReportedIsError(psHealth, reportLevel))
                            {
                                result.State = ResultState.Error;
                                info.AppendLine("---ERROR: " + name + " has state " + psHealth);
                                psVal.addValue("psHealth", ResultState.Error);
                            }
                            else
                            {
                                okCount++;
                                info.AppendLine("---OK: " + name + " has state " + psHealth);
                                psVal.addValue("psHealth", ResultState.Ok);
                            }

                            psVal.addValue("name", name);
                            psVal.addValue("psHealthStr", psHealth);
                            psRedList.Add(psVal);
                        }
                        if (psRedList.Count > 0)
                        {
                            ResultValue psOVVal = null;
                            if (okCount != psRedList.Count)
                            {
                                result.State = ResultState.Error;
                                psOVVal = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                psOVVal = new ResultValue(ResultState.Ok);
                            }
                            psOVVal.addValue("succCnt", okCount);
                            psRedList.ForEach(delegate (ResultValue item)
                            {
                                psOVVal.addValue("items", item);
                            });
                            result.addValue("psRedInfo", psOVVal);
                        }
                    }
                } catch (Exception e)
                {
                    log4.Debug("Lenovo XClarity power supplies", e);
                }


                //GET FANS
                try
                {
                    // Fans come from the Thermal resource. A fan entry without Name or
                    // Status.Health throws and ends only this section, after the earlier fans'
                    // report lines have been written.
                    var fansTmpInfo = executeWebRequest(ip, username, password, LENOVO_TEMP_FANS_PROP);
                    JObject propTmpFans = JObject.Parse(fansTmpInfo);
                    JArray tmpFansInfoList = new JArray();
                    try
                    {
                        tmpFansInfoList = (JArray)propTmpFans["Fans"];
                    } catch (Exception) { log4.Debug("No fans found"); }
                    
                    // As with power supplies, a missing "Fans" key leaves null and ends the
                    // section through its catch at this check.
                    if (tmpFansInfoList.Count > 0)
                    {
                        info.AppendLine();
                        info.AppendLine("Fans Overview");
                        info.AppendLine("--------------------------------");
                        List<ResultValue> fanList = new List<ResultValue>();
                        int okCount = 0;
                        foreach (JObject item in tmpFansInfoList)
                        {
                            string name = ((JValue)item["Name"]).Value.ToString();
                            string fanHealth = ((JValue)item["Status"]["Health"]).Value.ToString();
                            ResultValue fanVal = new ResultValue(ResultState.Ignore);
                            if (isStateReportedIsError(fanHealth, reportLevel))
                            {
                                result.State = ResultState.Error;
                                info.AppendLine("---ERROR: " + name + " has state " + fanHealth);
                                fanVal.addValue("fanHealth", ResultState.Error);
                            }
                            else
                            {
                                okCount++;
                                info.AppendLine("---OK: " + name + " has state " + fanHealth);
                                fanVal.addValue("fanHealth", ResultState.Ok);
                            }

                            fanVal.addValue("name", name);
                            fanVal.addValue("fanHealthStr", fanHealth);
                            fanList.Add(fanVal);
                        }
                        if (fanList.Count > 0)
                        {
                            ResultValue fanOVVal = null;
                            // Example: three fans with one "Warning" under the default reportLevel
                            // give okCount 2, so fanInfo is Error with succCnt 2.
                            if (okCount != fanList.Count)
                            {
                                result.State = ResultState.Error;
                                fanOVVal = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                fanOVVal = new ResultValue(ResultState.Ok);
                            }
                            fanOVVal.addValue("succCnt", okCount);
                            fanList.ForEach(delegate (ResultValue item)
                            {
                                fanOVVal.addValue("items", item);
                            });
                            result.addValue("fanInfo", fanOVVal);
                        }
                    }
                } catch (Exception e)
                {
                    log4.Debug("Lenovo XClarity fans", e);
                }



                //GET UNIT EVENTS
                try
                {
                    info.AppendLine("");
                    // The heading is written before the request, so it stays in the report even
                    // when fetching the events fails.
                    info.AppendLine("Event Overview ( 24 hours )");
                    JObject propEvents = JObject.Parse(this.executeWebRequest(ip, username, password, LENOVO_ACTIVE_EVENTS));
                    JArray eventsItemsInfoList = new JArray();
                    try
                    {
                        eventsItemsInfoList = (JArray)propEvents["Members"];
                    } catch (Exception) { log4.Debug("No events found"); }

                    // Counts every event that passes the filter, while only the first five are
                    // written out in detail.
                    int badEventOccured = 0;
                    foreach (JObject item in eventsItemsInfoList)
                    {
                        // The timestamp is parsed by DateTime.Parse and compared with local
                        // DateTime.Now. A missing or unparsable value ends the events section
                        // through its catch.
                        DateTime created = DateTime.Parse(((JValue)item["Created"]).Value.ToString());
                        string severity = ((JValue)item["Severity"]).Value.ToString();
                        string message = ((JValue)item["Message"]).Value.ToString();

                        //ignore events that are before 24 hours
                        if ((DateTime.Now - created).TotalHours <= 24 && isStateReportedIsError(severity, reportLevel))
                        {
                            // Example: eight qualifying events produce five "badEvts" entries and
                            // a counter of 8. The first one has already set result.State to Error.
                            if (badEventOccured < 5)
                            {
                                result.State = ResultState.Error;
                                ResultValue badEv = new ResultValue(ResultState.Error);
                                badEv.addValue("date", created.ToString());
                                badEv.addValue("msg", message);
                                badEv.addValue("sev", severity);
                                result.addValue("badEvts", badEv);
                                info.AppendLine("---ERROR: Event occured at " + created.ToString());
                                info.AppendLine("--------Message: " + message);
                                info.AppendLine("--------Severity: " + severity);
                                info.AppendLine();
                            }
                            badEventOccured++;
                        }
                    }
                    // "noBadEvts" is added only when no event qualified, including when Members is
                    // empty. If the request itself fails, neither value is added.
                    if (badEventOccured == 0)
                    {
                        result.addValue("noBadEvts", new ResultValue(ResultState.Ok));
                        info.AppendLine("--OK: No bad events found!");
                    }

                } catch (Exception e)
                {
                    log4.Debug("Lenovo XClarity events", e);
                }
            }
            catch (System.Exception e)
            {
                log4.Error("Lenovo XClarity Server execute", e);
                info.AppendLine("--ERROR: An unknown error occured during the execution of our Lenovo XClarity server check!");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }
            result.Message = info.ToString();
            return result;
        }

        /// <summary>
        /// Compares state case-insensitively but reportLevel case-sensitively. "critical" in any
        /// case is always an error; "warning" is an error only when reportLevel is exactly
        /// "Warning". Any other state, such as "OK", is never an error, and a null state throws.
        /// </summary>
        private bool isStateReportedIsError(string state, string reportLevel)
        {
            bool isProblem = false;
            switch (state.ToLower())
            {
                case "warning":
                    if (reportLevel == "Warning")
                    {
                        isProblem = true;
                    }
                    break;
                case "critical":
                    isProblem = true;
                    break;
            }
            return isProblem;
        }

        /// <summary>
        /// Executes a GET request against the server's Redfish API
        /// </summary>
        private string executeWebRequest(string ip, string username, string password, string getURL)
        {
            // ServicePointManager is process-wide, so each call resets the allowed protocols for
            // every request made in the process.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            String jsonString = String.Empty;
            String fullUrl = String.Format(LENOVO_BASE_URL, ip) + getURL;
            var request = (HttpWebRequest)WebRequest.Create(fullUrl);
            request.Headers.Add("ContentType", "application/json");
            request.ServerCertificateValidationCallback += (s, cert, chain, sslPolicyErrors) => true;
            request.AllowAutoRedirect = true;
            // The Basic header is built from the UTF-8 bytes of "username:password". For example,
            // user "u" and password "p" become "u:p", Base64 "dTpw".
            String userpass = username + ":" + password;
            string encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userpass));
            request.Headers.Add("Authorization", "Basic " + encoded);
            // The credential cache and PreAuthenticate supply the same Basic credentials for the
            // exact request URI as well as the explicit header above.
            NetworkCredential netCred = new NetworkCredential(username, password);
            CredentialCache myCache = new CredentialCache();
            myCache.Add(new Uri(fullUrl), "Basic", netCred);
            request.PreAuthenticate = true;
            request.Credentials = myCache;


            // GetResponse throws a WebException for error status codes and connection failures,
            // and each caller's catch decides whether that ends a section or the whole check.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    jsonString = streamReader.ReadToEnd();
                    // Logs the path and the full response body at Debug level for each request.
                    log4.Debug("URL: " + getURL + ", JSON: " + jsonString);
                }
            }
            // Returns the raw body unparsed; each caller does its own JObject.Parse.
            return jsonString;
        }
    }
}
