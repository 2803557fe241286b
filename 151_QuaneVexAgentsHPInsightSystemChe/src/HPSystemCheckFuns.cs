/*
 * Queries a host's HP Insight SNMP data and folds it into a Result along with a readable report.
 * getHPInsightSystemInfo first resolves the host and probes one value; on failure it records
 * diagnostic error values and marks the result CRITICAL. Only if the state is still OK does it
 * walk the CPU and file-system tables and read the RAM totals. Each usage percentage is compared
 * with perfThresh, and per-item values plus percent measurements are stored. The report built in a
 * StringBuilder becomes result.Message on every path.
 */
using System;
using System.Net;
using System.Text;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.HPInsightSystemCheckAgent
{
    internal class HPSystemCheckFuns
    {
        private readonly static log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(HPInsightSystemCheckAgent));

        private bool snmpSuccessfull;

        public Result getHPInsightSystemInfo(string ip, string community, int perfThresh, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("HP Insight System Check");
            sb.AppendLine("--------------------------------------------------");
            SNMP snmpCon = new SNMP(2);
            snmpCon.Timeout = 25000;
			IPAddress miscIP = null;
			try
			{
				// Created only when absent, so measurements already present on the passed-in
				// result are kept.
				if (result.MeasurementValues == null)
				{
					result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);
				}
				miscIP = SNMP.getIPFromHostName(ip);
                
				//Check if System is there, the reason is to show a better error message
				try
				{
					// Only whether this read throws matters, since the value is discarded; a
					// failure is turned into the more specific messages below.
					OctetString tmpOs = new OctetString(snmpCon.getSNMPValueRAW(miscIP, ".1.3.6.1.4.1.232.11.2.10.1.0", community).ToString());
				}
				catch (Exception e)
				{
					HPSystemCheckFuns.log4.Error("HP System funcs, init", e);

					//Evaluate Errors
					if (!snmpSuccessfull && ip == "127.0.0.1")
					{
						var snmpCheckResult = snmpCon.isSNMPForManagementSoftwareValid("HP");

						if (snmpCheckResult.RequirementFailed)
						{
							sb.AppendLine(snmpCheckResult.Reason.ToString());

							// A single CRITICAL value collects one flag for each failed
							// requirement the check reports.
							ResultValue errVal = new ResultValue(ResultState.CRITICAL);
							if (snmpCheckResult.CommunityError)
							{
								errVal.addValue("comMiss", "Yes");
							}
							if (snmpCheckResult.IpConfigMissing)
							{
								errVal.addValue("ipMiss", "Yes");
							}
							if (snmpCheckResult.SnmpAgentMissing)
							{
								errVal.addValue("agentMiss", "Yes");
							}
							if (snmpCheckResult.SvcMissing)
							{
								errVal.addValue("svMiss", "Yes");
							}

							result.addValue("snmpReqErr", errVal);
						}
						else
						{
							sb.AppendLine("Could not read Global status. Are the HP Insight SNMP Agents on your system available? Is SNMP activated plus configured? Help : https://support.vendor.example/faq?ItemID=34");
							result.addValue("unknSnmpErr", new ResultValue(ResultState.CRITICAL));
						}
					}
					else
					{
						sb.AppendLine("Could not read Global status. SNMP information seems to be temporarely unavailable");
						result.addValue("unknSnmpErr", new ResultValue(ResultState.CRITICAL));
					}
					result.State = ResultState.CRITICAL;
				}
			}
			catch (Exception e)
			{
				HPSystemCheckFuns.log4.Error("HP Insight System, funcs, init", e);

				sb.AppendLine("An unknown error occured during the initialisation of our HP System Health check");
				result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
				result.State = ResultState.CRITICAL;
			}

			// Any CRITICAL set above skips every measurement, and the state the caller passed in
			// also counts, so a result not already OK is never measured.
			if (result.State == ResultState.OK)
			{
				try
				{
					Variable[,] ss;

					// Each row is one CPU; the column constants are numbered from 1, so 1 is
					// subtracted to index the zero-based array.
					ss = snmpCon.getSnmpTableViaWalk(miscIP, CPU_TABLE, community, 1, 6);
					int len = ss.GetLength(0);
					for (int i = 0; i < len; i++)
					{
						int perc = int.Parse(ss[i, CPU_FIVE_MINUTES - 1].Data.ToString());
						ResultValue cpuVal = null;
						
						// The comparison is strict: with perfThresh 90, a reading of 90 % is OK
						// and 91 % is CRITICAL.
						if (perc > perfThresh)
						{
							sb.AppendLine("--ERROR: CPU " + i.ToString() + " average usage (5 mins) is " + perc.ToString() + " %");
							result.State = ResultState.CRITICAL;
							cpuVal = new ResultValue(ResultState.CRITICAL);
						}
						else
						{
							sb.AppendLine("--OK: CPU " + i.ToString() + " average usage (5 mins) is " + perc.ToString() + " %");
							cpuVal = new ResultValue(ResultState.OK);
						}
						cpuVal.addValue("index", i);
						cpuVal.addValue("perc", perc);
						// Called once per CPU, each time under the same key.
						result.addValue("cpuList", cpuVal);

						result.MeasurementValues.setValue("CPU " + i.ToString(), (double)perc);
					}

					sb.AppendLine();

					//RAM Check
					ResultValue ramVal = null;

					int freeMB = int.Parse(snmpCon.getSNMPValue(miscIP, RAM_FREE_MB, community));
					int totalMB = int.Parse(snmpCon.getSNMPValue(miscIP, RAM_TOTAL_MB, community));
					// The used share is derived from free memory: freeMB 2048 and totalMB 8192
					// give 100 - 25 = 75.00 %, rounded to two places.
					double percen = Math.Round(100.0 - ((double)freeMB / (double)totalMB) * 100.0, 2);

					if (percen > perfThresh)
					{
						sb.AppendLine("--ERROR: RAM usage is " + percen.ToString() + " % ( " + freeMB.ToString() + " free / " + totalMB.ToString() + " MB )");

						ramVal = new ResultValue(ResultState.CRITICAL);
						result.State = ResultState.CRITICAL;
					}
					else
					{
						sb.AppendLine("--OK: RAM usage is " + percen.ToString() + " % ( " + freeMB.ToString() + " free / " + totalMB.ToString() + " MB )");

						ramVal = new ResultValue(ResultState.OK);
					}

					ramVal.addValue("perc", percen);
					ramVal.addValue("freeMB", freeMB);
					ramVal.addValue("totMB", totalMB);
					result.addValue("ramInfo", ramVal);

					result.MeasurementValues.setValue("RAM", percen);

					sb.AppendLine();
					sb.AppendLine("File System Overview");
					sb.AppendLine("--------------------------------------------------");
					// Rows are file systems, indexed by the column constants minus 1 just as in
					// the CPU table.
					ss = snmpCon.getSnmpTableViaWalk(miscIP, FILE_SYSTEM_TABLE, community, 1, 9);
					len = ss.GetLength(0);
					for (int i = 0; i < len; i++)
					{
						string fsDesc = ss[i, FS_DESC - 1].Data.ToString();
						int usedPerc = int.Parse(ss[i, SPACE_USED_PERCENT - 1].Data.ToString());
						int usedSpace = int.Parse(ss[i, SPACE_USED_MB - 1].Data.ToString());
						int totalSpace = int.Parse(ss[i, SPACE_TOTAL_MB - 1].Data.ToString());

						// Stays NO_INFO if the state cell does not parse, and NO_INFO adds no
						// state entries below.
						CommonStatus fsStateInt = CommonStatus.NO_INFO;
						try
						{
							fsStateInt = (CommonStatus)int.Parse(ss[i, FS_STATE - 1].Data.ToString());
						}
						catch (Exception) { }

						// Starts UNINITIALIZED; the outcome is carried by the percState and fState
						// entries rather than by this value's own state.
						ResultValue intArrVal = new ResultValue(ResultState.UNINITIALIZED);

						sb.AppendLine("--Check on " + fsDesc);
						//-Header
						intArrVal.addValue("desc", fsDesc);

						if (usedPerc > perfThresh)
						{
							sb.AppendLine("----ERROR: Usage is " + usedPerc.ToString() + " % ( " + usedSpace.ToString() + " used / " + totalSpace.ToString() + " MB )");

							result.State = ResultState.CRITICAL;
							intArrVal.addValue("percState", ResultState.CRITICAL);
						}
						else
						{
							sb.AppendLine("----OK: Usage is " + usedPerc.ToString() + " % ( " + usedSpace.ToString() + " used / " + totalSpace.ToString() + " MB )");
							intArrVal.addValue("percState", ResultState.OK);
						}
						intArrVal.addValue("percStateStr", usedPerc);
						intArrVal.addValue("usageMB", usedSpace);
						intArrVal.addValue("totMB", totalSpace);

						// default shares the FAILED branch, so UNKNOWN, DEGRADED and any unlisted
						// number all mark the result CRITICAL.
						switch (fsStateInt)
						{
							case CommonStatus.NO_INFO:
								break;
							case CommonStatus.OK:
								sb.AppendLine("----OK: State is " + fsStateInt.ToString());
								intArrVal.addValue("fState", ResultState.OK);
								intArrVal.addValue("fStateStr", fsStateInt.ToString());
								break;
							default:
							case CommonStatus.FAILED:
								sb.AppendLine("----ERROR: State is " + fsStateInt.ToString());
								result.State = ResultState.CRITICAL;
								intArrVal.addValue("fState", ResultState.CRITICAL);
								intArrVal.addValue("fStateStr", fsStateInt.ToString());
								break;
						}

						result.addValue("fSysInfo", intArrVal);
						result.MeasurementValues.setValue(fsDesc, (double)usedPerc);
					}
					// Reached only when every table and value was read and parsed; any exception
					// in this block goes to the catch instead and leaves the flag unchanged.
					snmpSuccessfull = true;
				}
				catch (Exception e)
				{
					HPSystemCheckFuns.log4.Error("HP System Health, funcs, exec", e);

					sb.AppendLine("An unknown error occured during the execution of our HP System Health check");
					result.addValue("unknownErr", new ResultValue(ResultState.CRITICAL));
					result.State = ResultState.CRITICAL;
				}
			}
			// Assigned on every path, replacing any message the caller's result already carried.
			result.Message = sb.ToString();                          
			return result;
        }

        #region OIDS
        private const string CPU_TABLE = ".1.3.6.1.4.1.232.11.2.3.1";
        private const int CPU_FIVE_MINUTES = 3;

        private const string FILE_SYSTEM_TABLE = ".1.3.6.1.4.1.232.11.2.4.1";
        private const int SPACE_USED_PERCENT = 5;
        private const int SPACE_USED_MB = 4;
        private const int SPACE_TOTAL_MB = 3;
        private const int FS_DESC = 2;
        private const int FS_STATE = 8;


        private const string RAM_TOTAL_MB = ".1.3.6.1.4.1.232.11.2.13.1.0";
        private const string RAM_FREE_MB = ".1.3.6.1.4.1.232.11.2.13.2.0";
        #endregion
    }

    /// <summary>
    /// Numeric status values from the file-system table are cast to this enum; any number outside 0
    /// to 4 falls to the switch's default.
    /// </summary>
    public enum CommonStatus : int
    {
        NO_INFO = 0,
        UNKNOWN = 1,
        OK = 2,
        DEGRADED = 3,
        FAILED = 4
    }

}
