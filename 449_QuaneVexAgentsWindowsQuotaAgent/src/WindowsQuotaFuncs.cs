/*
 * Reads File Server Resource Manager quotas through WMI and turns them into a monitoring result.
 * getQuotaState calls getQuotasList, which queries MSFT_FSRMQuota and builds one Quota per object
 * using the caller's threshold. getQuotaState then writes a text report into Message, adds a
 * ResultValue per quota under "quotas", and records one percentage measurement per quota
 * description. An exceeded quota, an empty list or an error sets the state to Critical; otherwise
 * the state passed in is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.Agent.Common.WMI;
using System.Management;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common;

namespace QuaneVex.Agents.WindowsQuotaAgent
{
    public class WindowsQuotaFuncs
    {
        /// <summary>
        /// The logger is named after the agent class, so these entries appear under the agent's
        /// logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WindowsQuotaAgent));

        private readonly string NAMESPACE = @"Microsoft\Windows\FSRM";

        /// <summary>
        /// Changes and returns the Result it is given. State is only ever raised to Critical, and
        /// Message is replaced at the end.
        /// </summary>
        public Result getQuotaState(int maxPerc, Result result)
        {
            StringBuilder sb = new StringBuilder();
            
            sb.AppendLine("Windows Quota Overview");
            sb.AppendLine("--------------------------------------------------");
            // This replaces any earlier measurements on the result and stores the threshold with a
            // 0-100 percentage unit.
            result.MeasurementValues = new MeasurementValues(maxPerc, DataTypes.Enums.MeasurementUnit.Percentage_0_100);
            try
            {
                // A read failure before the first quota is caught inside getQuotasList, so an
                // unreachable interface usually arrives here as an empty list and ends in
                // "noQuotaError" rather than "mgmtError". A failure on a later quota is thrown
                // and handled by the catches below.
                List<Quota> quotaList = getQuotasList(maxPerc);
                // Counts the quotas below the threshold, which is compared with the total after
                // the loop.
                int success = 0;
                List<ResultValue> rv = new List<ResultValue>();
                foreach (Quota quo in quotaList)
                {
                    ResultValue quotaVal;
                    // quotaExceeded was set in the Quota constructor. Disabled quotas are judged
                    // the same way as enabled ones.
                    if (quo.quotaExceeded)
                    {
                        result.State = ResultState.Critical;
                        sb.AppendLine("--ERROR: Quota exceeds soon on " + quo.description + "(" + quo.path + ")");
                        quotaVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        sb.AppendLine("--OK: Quota OK on " + quo.description + "(" + quo.path + ")");
                        success++;
                        quotaVal = new ResultValue(ResultState.Success);
                    }

					// Converts bytes to GB with 1024-based units and one decimal. For example,
					// 1610612736 bytes gives 1.5.
					double size = Math.Round(quo.size / 1024d / 1024d / 1024d, 1);
					double used = Math.Round(quo.usage / 1024d / 1024d / 1024d, 1);

					sb.AppendLine("----- Quota used   : " + used + " GB");
					sb.AppendLine("----- Quota granted: " + size + " GB");
					sb.AppendLine("----- Percent: "      + quo.percentage);
					sb.AppendLine();

					quotaVal.addValue("Description", quo.description);
                    try
                    {
                        quotaVal.addValue("Disabled", quo.disable.ToString());
                    }
                    catch (Exception)
                    {
                        quotaVal.addValue("Disabled", "false");
                    }
                    try
                    {
                        // PeakUsage is stored in raw bytes, while Size and Usage below hold the
                        // rounded GB values.
                        quotaVal.addValue("PeakUsage", (long)quo.peakUsage);
                    }
                    catch (Exception)
                    {
                        quotaVal.addValue("PeakUsage", 0L);
                    }
                    quotaVal.addValue("Path", quo.path);
                    quotaVal.addValue("Size", size);
                    quotaVal.addValue("isSoftlimit", quo.isSoftlimit.ToString());
                    quotaVal.addValue("Usage", used);
                    // Percentage comes from the exact byte counts, not from the rounded GB figures
                    // shown in the report.
                    quotaVal.addValue("Percentage", quo.percentage);
                    // The measurement key is the quota description followed by " usage".
                    result.MeasurementValues.setValue(quo.description + " usage", quo.percentage);
                    rv.Add(quotaVal);
                }
                if (rv.Count > 0)
                {
                    ResultValue resQuotaVal = null;
                    // Any exceeded quota leaves success below the total. For example, 3 quotas
                    // with 1 exceeded give succCnt 2 and a Critical aggregate.
                    if (success != rv.Count)
                    {
                        result.State = ResultState.Critical;
                        resQuotaVal = new ResultValue(ResultState.Critical);
                    }
                    else
                    {
                        resQuotaVal = new ResultValue(ResultState.Success);
                    }
                    resQuotaVal.addValue("succCnt", success);
                    // Every per-quota ResultValue is added under the same key, "items".
                    rv.ForEach(item => { resQuotaVal.addValue("items", item); });
                    result.addValue("quotas", resQuotaVal);
                }
                else
                {
					// Reached when WMI returns no quota objects, or when reading failed before the
					// first quota.
					result.State = ResultState.Critical;
					result.addValue("noQuotaError", new ResultValue(ResultState.Critical));
                    sb.AppendLine("--Error: No quotas found!");
                }
            }
            catch (ManagementException exce)
            {
                log4.Error("Windows Quota Funcs, exec process, management exception", exce);
                result.State = ResultState.Critical;
                result.addValue("mgmtError", new ResultValue(ResultState.Critical));
                sb.AppendLine("ERROR: Quotas are not supported by this server, no data via WMI available!");
            }
            catch (Exception exce)
            {
                log4.Error("Windows Quota Funcs, exec process", exce);
				result.State = ResultState.Critical;
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                sb.AppendLine("An unknown error occured during the execution of our Windows Quota check!");
            }
            // Message always receives the report, including any lines written before an exception
            // occurred.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Returns one Quota per FSRM quota. Any error, such as a missing property or an unparsable
        /// value, stops reading; if no quota was read yet an empty list is returned, otherwise the
        /// error is passed on to the caller.
        /// </summary>
        public List<Quota> getQuotasList(int maxPerc)
        {
            // The list is declared outside the try so the catch can see how many quotas were read
            // before the failure.
            List<Quota> quotaList = new List<Quota>();
            try
            {
                using (ManagementObjectCollection quotas = new WMI(NAMESPACE).query("Select * from MSFT_FSRMQuota"))
                {
                    foreach (ManagementObject quo in quotas)
                    {
                        // Each property is converted to a string and then parsed. Any failure
                        // leaves the loop, and quotas already added stay in the list for the check
                        // below.
                        string description = quo.GetPropertyValue("Description").ToString();
                        bool disable = Boolean.Parse(quo.GetPropertyValue("Disabled").ToString());
                        string path = quo.GetPropertyValue("Path").ToString();
                        ulong peakUsage = UInt64.Parse(quo.GetPropertyValue("PeakUsage").ToString());
                        ulong size = UInt64.Parse(quo.GetPropertyValue("Size").ToString());
                        bool softlimit = Boolean.Parse(quo.GetPropertyValue("SoftLimit").ToString());
                        ulong usage = UInt64.Parse(quo.GetPropertyValue("Usage").ToString());

                        // The threshold is passed in so each Quota decides whether it is exceeded
                        // when it is built.
                        Quota q = new Quota(description, disable, path, peakUsage, size, usage, softlimit, maxPerc);
                        quotaList.Add(q);
                    }
                }
            }
            catch (Exception exce)
            {
                log4.Debug("Could not access WMI", exce);
                if (quotaList.Count > 0)
                {
                    // Rethrowing keeps the original exception and discards the partial list.
                    throw;
                }
            }
            return quotaList;
        }
    }
}
