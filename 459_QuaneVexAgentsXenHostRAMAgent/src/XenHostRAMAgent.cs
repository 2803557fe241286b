/*
 * Connects to a XenServer through the XenAPI, finds the host whose name label matches the "host"
 * parameter, checks that it is live, and reads its raw metrics to compute RAM usage as a
 * percentage against a configured limit. execute runs these stages in order on one Result, and
 * each later stage checks Result.State so that an earlier failure skips it. The session opened at
 * the start is destroyed before the result is returned, and a "summary" value copies the final
 * state. getList uses the same session helpers to return a host list as JSON text.
 * getConfigurations offers one configuration only when a detection helper reports XenCenter as
 * installed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using XenAPI;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Generics;
using log4net;
namespace QuaneVex.Agents.XenHostRAMAgent
{
    /// <summary>
    /// Agent checks the RAM usage of a XenServer host.
    /// </summary>
    [Agent("XenHostRAMAgent", "317039C4-BA08-4a6e-A144-05194D7AD0CA", true, Author = "Jordan Miller",
        Version = "1.0", CreateDate = "12.08.2011", Category = "Operating System")]
    public class XenHostRAMAgent : GenericXenServerAgent
    {
        /// <summary>
        /// Error logger instance.
        /// </summary>
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(XenHostRAMAgent));

        /// <summary>
        /// Values that the agent examines, like the RAM usage.
        /// </summary>
        private MeasurementValues mValues;

        #region Methods

        /// <summary>
        /// this agents executes the associated command(s), which have been defined through the agent backend.
        /// </summary> 
        public override Result execute()
        {
            /* prepare the result of this method; */
            Result result = new Result("main", 100, this.Guid);

            // Any empty hostname, username, password or host parameter ends the run here with
            // ConfigurationError, before a session exists, so there is nothing to destroy.
            if (this.no_arguments())
            {
                result.State = ResultState.ConfigurationError;
                return result;
            }

            Session session = null;


            /** get default port of the XenServer API **/
            int port = 80;
            // Limit for the used-RAM percentage; a measured value strictly above it fails the
            // check.
            int maxFreeRamUsage = 90;

            if (!this.isParameterEmpty("port"))
            {
                // TryParse writes 0 to port when the text is not an integer, so the default of 80
                // holds only when the parameter is empty.
                Int32.TryParse(this.Parameter["port"], out port);
            }

            if (!this.isParameterEmpty("maxFreeRamUsage"))
            {
                // When the text does not parse, the limit keeps the default of 90.
                if (!Int32.TryParse(this.Parameter["maxFreeRamUsage"], out maxFreeRamUsage)) maxFreeRamUsage = 90;
            }

            try
            {
                // A new measurement holder is built on each run, carrying the limit in percent;
                // the measured usage is stored into it once memory_free is read.
                mValues = new MeasurementValues((double)maxFreeRamUsage, MeasurementUnit.Percent);

                /** create XenCenter API Session **/
                session = createSession(this.Parameter["hostname"], port, this.Parameter["username"], this.Parameter["password"]);
            }
            catch (Exception ex)
            {
                // A failure while building the holder or opening the session is logged, reported
                // through the failed event and recorded under unknownInitErr.
                log4.Error("XenHostRAM  session", ex);
                this.FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, ex.Message));
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }


            /** get the chosen host **/
            XenAPI.Host host = null;
            try
            {


                // Only references come back here; each full record is fetched inside the loop, one
                // call per host, until a match is found.
                List<XenRef<Host>> hosts = XenAPI.Host.get_all(session);

                /** mark an error if no hosts could be found **/
                if (hosts.Count == 0)
                {
                    // Setting Error for an empty list means the not-found check further down does
                    // not also report selHostNotFound.
                    result.addValue("noHostFound", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }

                foreach (XenRef<Host> tHost in hosts)
                {
                    XenAPI.Host aHost = XenAPI.Host.get_record(session, tHost);
                    // The name label must equal the parameter exactly, and the first matching host
                    // is kept.
                    if (aHost.name_label.Equals(this.Parameter["host"]))
                    {
                        host = aHost;
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception during lookup leaves host null without setting Error, so the next
                // check reports selHostNotFound.
                log4.Error("XenHostRAM getting hosts", ex);
                this.FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, ex.Message));
            }


            // Reaching here with host still null means hosts existed but none had the requested
            // name, or the lookup threw.
            if (result.State != ResultState.Error && host == null)
            {
                this.FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, "Chosen host could not be found"));
                result.addValue("selHostNotFound", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            /** check if host is online **/
            if (result.State != ResultState.Error)
            {
                try
                {
                    // The live flag is read from the host's metrics object; a false value and an
                    // exception are both recorded as hostNotOnline.
                    if (!Host_metrics.get_live(session, host.metrics.opaque_ref))
                    {
                        result.State = ResultState.Error;
                        result.addValue("hostNotOnline", new ResultValue(ResultState.Error));
                    }

                }
                catch (Exception ex)
                {
                    log4.Error("XenHostRAM info", ex);
                    result.addValue("hostNotOnline", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }

            }


            // Collects one line per memory_free reading; it becomes result.Message at the end, and
            // stays empty when the metrics stage is skipped.
            StringBuilder sb = new StringBuilder();


            /** get info about the RAM of the host **/
            if (result.State == ResultState.SuccessMaskValue)
            {
                try
                {
                    // The raw metrics are fetched with the same credentials and turned into a
                    // dictionary that maps each metric key to its series of values.
                    string documentStr = getMetricsRawXML(session, host, this.Parameter["username"], this.Parameter["password"]);

                    /** contains the raw metrics as a dictionary **/
                    Dictionary<string, double[]> metricsDic = getMetricsFromHost(documentStr);

                    double memoryFree = 0.0;
                    double memoryTotal = 0.0;

                    /** iterate the dictionary with raw metrics **/
                    List<ResultValue> rams = new List<ResultValue>();

                    int successValCnt = 0;
                    foreach (KeyValuePair<string, double[]> metric in metricsDic)
                    {

                        // Parts 1 to 3 of the split key are used as data source, id and name; only
                        // entries whose id contains this host's uuid are considered.
                        string[] keyInfo = getInfoFromMetricKeyString(metric.Key);
                        ResultValue ramVal = null;
                        string dataSource = keyInfo[1];
                        string id = keyInfo[2];
                        string name = keyInfo[3];

                        if (id.Contains(host.uuid))
                        {
                            double[] values = metric.Value;


                            if (name.Contains("memory_total"))
                            {
                                // The last element of the series is taken as the current value.
                                memoryTotal = values[values.Length - 1];
                            }
                            else if (name.Contains("memory_free"))
                            {
                                memoryFree = values[values.Length - 1];
                                double usedMemory = memoryTotal - memoryFree;
                                // The percentage uses the memoryTotal read from an earlier entry.
                                // Example: total 8388608 and free 2097152 give used 6291456, and
                                // 100 - 25 = 75 %; 75 is not above 90, so the entry passes, and
                                // used / 1024 = 6144 is reported as MB.
                                double freeRamPerc = 100.0 - (memoryFree / memoryTotal * 100.0);
                                freeRamPerc = Math.Round(freeRamPerc, 0);

                                this.mValues.setValue("RAM Usage", freeRamPerc);


                                //if the calculated amount of RAM usage exceeds the given value from the user, then return an failed result
                                if (freeRamPerc > maxFreeRamUsage)
                                {

                                    ramVal = new ResultValue(ResultState.Error);
                                    sb.AppendLine("RAM Usage is too high : " + freeRamPerc + " %, Used Memory : " + Math.Round(usedMemory / 1024, 0) + " MB");
                                }
                                else
                                {
                                    // Counts readings within the limit, so they can be compared
                                    // with the total number of readings below.
                                    successValCnt++;
                                    ramVal = new ResultValue(ResultState.SuccessMaskValue);
                                    sb.AppendLine("RAM Usage is OK : " + freeRamPerc + " %, Used Memory : " + Math.Round(usedMemory / 1024, 0) + " MB");
                                }
                                // Each reading carries its percentage as a number and the used
                                // amount as a text with an MB suffix.
                                ramVal.addValue("ramUsagePerc", freeRamPerc);
                                ramVal.addValue("ramUsage", Math.Round(usedMemory / 1024, 0) + " MB");
                                rams.Add(ramVal);
                            }
                        }
                    }
                    /** add RAM info to result **/
                    if (rams.Count > 0)
                    {
                        ResultValue ramOOVal = null;

                        // The combined value succeeds only when every reading passed; for example,
                        // two readings with one passing give Error. This state is stored under
                        // "ram" and leaves result.State as it is.
                        if (successValCnt == rams.Count)
                        {
                            ramOOVal = new ResultValue(ResultState.SuccessMaskValue);
                        }
                        else
                        {
                            ramOOVal = new ResultValue(ResultState.Error);
                        }

                        // Every reading is added under the same key, "items".
                        rams.ForEach(items =>
                        {
                            ramOOVal.addValue("items", items);
                        });

                        ramOOVal.addValue("succCnt", successValCnt);
                        result.addValue("ram", ramOOVal);
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("XenHostRAM metrics", ex);
                    this.FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, ex.Message));
                    // Any failure while reading or parsing metrics marks the whole result as
                    // Error.
                    result.State = ResultState.Error;
                }
            }

            /** destroy session **/
            destroySession(session);

            // The summary value carries the final state, so a caller can read the outcome as a
            // value as well as from State.
            ResultValue rValue = new ResultValue(result.State);

            result.addValue("summary", (object)rValue);
            result.Message = sb.ToString();

            return result;
        }

        public override String getList(String information)
        {

            // Listing needs the connection parameters but not "host"; when one is missing, a
            // one-entry JSON array with an empty key carries the prompt text.
            if (this.isParameterEmpty("hostname") || this.isParameterEmpty("username") || this.isParameterEmpty("password"))
            {
                return "[" + this.keyLabelToJson("", "Enter url, username and password first") + "]";
            }

            Session session = null;

            /** get default port of the XenServer API **/

            int port = 80;

            if (!this.isParameterEmpty("port"))
            {
                // Same port handling as execute: empty keeps 80, and unparsable text gives 0.
                Int32.TryParse(this.Parameter["port"], out port);
            }

            try
            {
                /** create XenCenter API Session **/
                session = createSession(this.Parameter["hostname"], port, this.Parameter["username"], this.Parameter["password"]);
            }
            catch (Exception ex)
            {
                log4.Error("XenHostRAM getList session", ex);
                // Errors are returned to the caller as a one-entry JSON array holding the
                // exception message rather than thrown; a failed session returns before the
                // finally block, so no destroy is attempted.
                return "[" + keyLabelToJson("", ex.Message) + "]";
            }

            try
            {
                return getListHost(session);
            }
            catch (Exception ex)
            {
                log4.Error("XenHostRAM getList hosts", ex);
                return "[" + keyLabelToJson("", ex.Message) + "]";
            }
            finally
            {
                // Runs whether the host list was built or failed, so every session opened here is
                // released.
                destroySession(session);
            }
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            try
            {
                // Exceptions from detection are logged and lead to an empty list, the same as when
                // XenCenter is not detected.
                if (DetectFunctions.isXenCenterInstalled())
                {
                    AgentConfiguration config = new AgentConfiguration(this.AgentType, "XenCenter Host RAM", 5);
                    configs.Add(config);
                }

            }
            catch (Exception ex)
            {
                log4.Error("XenCenter Host RAM, isInstallable", ex);
            }
            return configs;
        }

        #endregion



        /// <summary>
        /// True when any of the four connection and selection parameters is empty; execute refuses
        /// to run in that case.
        /// </summary>
        public Boolean no_arguments()
        {
            if (this.isParameterEmpty("hostname") || this.isParameterEmpty("username") || this.isParameterEmpty("password") || this.isParameterEmpty("host"))
            {
                return true;
            }
            return false;
        }
    }
}
