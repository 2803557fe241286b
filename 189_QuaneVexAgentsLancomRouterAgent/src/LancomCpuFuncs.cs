/*
 * Performs the SNMP side of the CPU check and writes its outcome into a caller-supplied Result.
 * The first guarded phase tests reachability by ping and then by a basic SNMP request, retrying
 * each once after a 10-second pause, and resolves a device-specific OID fragment. The second phase
 * runs only if the state is still ok: it reads the firmware version, the device name and the CPU
 * value, then compares the CPU value to the threshold. Each failure adds a named failure value and
 * sets the state to failure. Every step appends to a text report that finally replaces
 * result.Message.
 */
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agents.Helpers.Network.Lancom;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.LancomRouterAgent
{
    public class LancomCpuFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent type, so these entries appear under the agent's logger
        /// name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(LancomCpuAgent));

        private const string _SYS_DESC = ".1.3.6.1.2.1.1.2.0";
        private string CPU_USAGE_5 = ".1.3.6.1.4.1.2356.{0}1.47.15.0";
        private const string OID_BASE = ".1.3.6.1.4.1.2356.";

        public Result getLancomCPUInformation(string ip, int maxCpuUsage, string community, Result result) {
			StringBuilder sbMessage = new StringBuilder();
	        sbMessage.AppendLine("Lancom CPU Overview");
	        sbMessage.AppendLine("--------------------------------------");
	        // These are declared outside the try so the second phase can reuse the client, the
	        // resolved address and the OID fragment.
	        SNMP snmp = null;
	        IPAddress rIP = null;
	        string deviceOid = string.Empty;
	        try
	        {
                // The percent container is created before any network call, so it exists on every
                // failure path too.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);

                snmp = new SNMP(2);
                rIP = SNMP.getIPFromHostName(ip);
                snmp.Timeout = 15000;
                // A failed ping does not stop the flow. The SNMP probe still runs, so both
                // pingFail and snmpFail can be reported, after up to 20 seconds of sleeps plus
                // timeouts.
                if (!snmp.isDeviceOnline(rIP))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(rIP)) {
                    	sbMessage.AppendLine("Device seems to be offline (ping failed twice)");
                    	result.addValue("pingFail", new ResultValue(ResultState.failure));
                    	result.State = ResultState.failure;
                    }
                }
                if (!snmp.isPossible(ip, community))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community)) {
                    	sbMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                    	result.addValue("snmpFail", new ResultValue(ResultState.failure));
                    	result.State = ResultState.failure;
                    }
                }
                // deviceOid stays empty unless neither reachability check set the failure state.
                if (result.State == ResultState.ok)
                {
	                deviceOid = Lancom.initDeviceOID(rIP, community);
                }
	        } catch (Exception e) {
	            log4.Error("Lancom CPU , init snmp. ", e);
	            sbMessage.AppendLine("An unknown error occured during the initialisation of our Lancom CPU check.");
	            result.State = ResultState.failure;
	            result.addValue("unknownInitErr", new ResultValue(ResultState.failure));
	        }

	        try
	        {
	        	// This gate guarantees that snmp, rIP and deviceOid were set by the first phase
	        	// before they are used here.
	        	if (result.State == ResultState.ok)
	        	{
                    // The version is optional: any error simply leaves out the versionInfo value
                    // without affecting the state.
                    try
                    {
                        //http://man.lancom-systems.de/lcos_model9.30/de/snmp1/index.html#item_id_idx_2356_11_1_1_3_1_14
                        string version = snmp.getSNMPValue(rIP, ".1.3.6.1.4.1.2356.11.3.1.1.3.1", community);
                        ResultValue resVal = new ResultValue(ResultState.info);
                        resVal.addValue("vers", version);
                        result.addValue("versionInfo", resVal);
                    }
                    catch (Exception) { }

                    string deviceName = snmp.getSNMPValue(rIP, ".1.3.6.1.2.1.1.5.0", community);
		        	sbMessage.AppendLine("--Device: " + deviceName);
		        	// int.Parse throws on a non-integer reply. Control then passes to the outer
		        	// catch, which reports unknownErr and adds no cpuInf value.
		        	int resCpuUsage = int.Parse(snmp.getSNMPValue(rIP, string.Format(CPU_USAGE_5, deviceOid), community));
                    result.MeasurementValues.setValue("Cpu Usage", resCpuUsage);

                    ResultValue resValCpuUsage = null;
                    // The comparison is strict. With a threshold of 80, a reading of 80 is ok and
                    // a reading of 81 fails.
                    if (resCpuUsage > maxCpuUsage)
		        	{
			            resValCpuUsage = new ResultValue(ResultState.failure);
			            result.State = ResultState.failure;
			            sbMessage.AppendLine("--ERROR: CPU Usage is " + resCpuUsage.ToString() + "%");
			        }
		        	else
		        	{
			            resValCpuUsage = new ResultValue(ResultState.ok);
			            sbMessage.AppendLine("--OK: CPU Usage is " + resCpuUsage.ToString() + "%");
			        }
		        	
		        	// Both branches attach the reading and the device name, so cpuInf has the same
		        	// shape whether the check passes or fails.
		        	resValCpuUsage.addValue("perc5Mins", resCpuUsage);
                    resValCpuUsage.addValue("model", deviceName);
		            result.addValue("cpuInf", resValCpuUsage);
		        }
	        }
	        catch (Exception e2)
	        {
	            log4.Error("Lancom CPU , exec snmp. ", e2);
	            sbMessage.AppendLine("An unknown error occured during the execution of our Lancom CPU check.");
	            result.State = ResultState.failure;
	            result.addValue("unknownErr", new ResultValue(ResultState.failure));
	        }
			
			// The accumulated report replaces any Message the Result carried when it was passed
			// in.
			result.Message = sbMessage.ToString();
			return result;
        }
    }
}
