using log4net;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using XenAPI;

namespace QuaneVex.Agents.XenHostStorageAgent
{
    internal class XenHostStorageFunctions
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(XenHostStorageFunctions));

        /// <summary>
        /// Finds the host whose name_label equals hostStr, then reports every lvm or nfs store
        /// attached to it. Errors accumulate in result.State; once it is Error, no stores are
        /// measured.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result getXenHostInfo(XenAPI.Session session, string hostStr, int port, int maxUsage, Result result)
        {
            XenAPI.Host xenHost = null;
            StringBuilder sb = new StringBuilder();
            try
            {
                List<XenAPI.XenRef<XenAPI.Host>> hosts = XenAPI.Host.get_all(session);
                if (hosts.Count == 0)
                {
                    result.addValue("noHostFound", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }

                foreach (XenAPI.XenRef<XenAPI.Host> hostHandle in hosts)
                {
                    XenAPI.Host curHost = XenAPI.Host.get_record(session, hostHandle);

                    // The match is exact and case-sensitive, and the first match wins.
                    if (curHost.name_label.Equals(hostStr))
                    {
                        xenHost = curHost;
                        break;
                    }
                }
                if (xenHost == null)
                {
                    result.addValue("hostNotFound", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }

                // When no host matched, xenHost is null and this call throws. The empty catch
                // swallows that, so only "hostNotFound" is reported. A failed liveness query is
                // ignored in the same way.
                try
                {
                    if (!XenAPI.Host_metrics.get_live(session, xenHost.metrics))
                    {
                        result.addValue("hostNotOnline", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }
                catch (Exception) { }

                if (result.State != ResultState.Error)
                {
                    MeasurementValues measure = new MeasurementValues(maxUsage, DataTypes.Enums.MeasurementUnit.Percent);

                    int succCnt = 0;
                    List<ResultValue> values = new List<ResultValue>();

                    foreach (XenAPI.XenRef<XenAPI.PBD> pbd in xenHost.PBDs)
                    {
                        ResultValue value = new ResultValue();

                        XenAPI.PBD pool = XenAPI.PBD.get_record(session, pbd);
                        XenAPI.SR sr = XenAPI.SR.get_record(session, pool.SR);
                        // Only store types containing "lvm" or "nfs" are measured. Other stores
                        // are skipped and add nothing to values.
                        if (sr.type.Contains("lvm") || sr.type.Contains("nfs"))
                        {
                            // Utilisation over size as a percent, e.g. 450 GB used of 500 GB gives
                            // 90. A zero physical_size gives NaN or infinity. NaN never exceeds
                            // maxUsage and so counts as OK.
                            double curUsage =
                           (sr.physical_utilisation / (double)sr.physical_size) * 100;

                            curUsage = Math.Round(curUsage, 0);

                            XenAPI.Host xenPBDHost = null;
                            if (pool.host != null)
                            {
                                xenPBDHost = XenAPI.Host.get_record(session, pool.host);
                            }
                            measure.setValue(sr.name_label, curUsage);
                            // curUsage is already a percentage and is stored as it is.
                            value.addValue("usage", curUsage);

                            // Strictly greater, so usage exactly at the limit is OK.
                            if (curUsage > maxUsage)
                            {
                                value.addValue("usageState", ResultState.Error);
                                if (xenPBDHost != null)
                                {
                                    // Byte counts divided by 1024 three times in long arithmetic,
                                    // so GB figures are truncated, e.g. 1.9 GB shows as 1.
                                    sb.AppendLine("on host " + xenPBDHost.name_label + ", " + sr.name_label + " usage is too high: " + curUsage + " %,  Total: " + sr.physical_size / 1024 / 1024 / 1024 + " GB" + " Used: " + sr.physical_utilisation / 1024 / 1024 / 1024 + " GB");
                                }
                                else
                                {
                                    sb.AppendLine("on pool," + sr.name_label + " usage is too high: " + curUsage + " %,  Total: " + sr.physical_size / 1024 / 1024 / 1024 + " GB" + " Used: " + sr.physical_utilisation / 1024 / 1024 / 1024 + " GB");
                                }
                            }
                            else
                            {
                                value.addValue("usageState", ResultState.Success);

                                succCnt++;
                                if (xenPBDHost != null)
                                {
                                    sb.AppendLine("on host " + xenPBDHost.name_label + ", " + sr.name_label + " usage is OK: " + curUsage + " %,  Total: " + sr.physical_size / 1024 / 1024 / 1024 + " GB" + " Used: " + sr.physical_utilisation / 1024 / 1024 / 1024 + " GB");
                                }
                                else
                                {
                                    sb.AppendLine("on pool," + sr.name_label + " usage is OK: " + curUsage + " %,  Total: " + sr.physical_size / 1024 / 1024 / 1024 + " GB" + " Used: " + sr.physical_utilisation / 1024 / 1024 / 1024 + " GB");
                                }
                            }
                            if (xenPBDHost != null)
                                value.addValue("name", xenPBDHost.name_label + ", " + sr.name_label);
                            else
                                value.addValue("name", sr.name_label);
                            values.Add(value);
                        }
                    }

                    if (values.Count > 0)
                    {
                        ResultValue xenOOVal = null;

                        // Success only if every store counted here passed.
                        if (values.Count == succCnt)
                            xenOOVal = new ResultValue(ResultState.Success);
                        else
                            xenOOVal = new ResultValue(ResultState.Error);

                        values.ForEach(items => xenOOVal.addValue("items", items));
                        xenOOVal.addValue("succCnt", succCnt);

                        result.addValue("xenHost", xenOOVal);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("XenHostStorage getting hosts", e);
                result.State = ResultState.Error;
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }
            result.Message = sb.ToString();
            return result;
        }
    }
}
