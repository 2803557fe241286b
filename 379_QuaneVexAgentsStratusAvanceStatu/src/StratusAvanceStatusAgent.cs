/*
 * Checks a server over SNMP and reports the result through the agent's success or failure event.
 * action checks the ip and limit parameters, resolves the target and makes sure it answers, then
 * calls getStatus. getStatus reads the name, the overall status, virtual CPU use, storage use and
 * available RAM, one after another. Each reading has its own try block, so a failed read adds a
 * line to the message and marks an error but does not stop the other checks. getStatus fills the
 * mValues field that action creates just before the call, and action sends those measurements with
 * either event.
 */
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;
using System.Net;
using Microsoft.Win32;

namespace QuaneVex.Agents.StratusAvanceStatusAgent
{
    [Agent("StratusAvanceStatusAgent", "13F85A4D-6CB5-431c-B80A-50E3D38E9163", true
        , Author = "Alex Example", Version= "1.0", CreateDate= "10.11.2011", Category= "Network")]
    public class StratusAvanceStatusAgent : Agent.Generics.GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(StratusAvanceStatusAgent));

        /// <summary>
        /// Outcome that getStatus builds up: error starts false and a check only ever sets it to
        /// true, and message gets one line per check, which becomes the event text.
        /// </summary>
        private struct ElementResult
        {
            public bool error;
            public StringBuilder message;
        }
        
		/// <summary>
		/// Measurements sent with the event; action replaces them on every call, and only the CPU
		/// and storage checks in getStatus fill them.
		/// </summary>
		private MeasurementValues mValues;
        private const string SYSTEM_NAME = ".1.3.6.1.4.1.458.103.5.0";
        private const string OVERALL_STATUS = ".1.3.6.1.4.1.458.103.4.0";
        
        private const string STORAGE_TOTAL = ".1.3.6.1.4.1.458.110.1.5.0";
        private const string STORAGE_USED = ".1.3.6.1.4.1.458.110.1.6.0";
        /// <summary>
        /// Default storage limit in percent, used when the maxStorageUsage parameter is empty.
        /// </summary>
        private const int STORAGE_THRESH = 90;
        private const string VIRTUAL_CPU_TOTAL = ".1.3.6.1.4.1.458.110.1.2.0";
        private const string VIRTUAL_CPU_USED = ".1.3.6.1.4.1.458.110.1.3.0";
        private const string RAM_AVAILABLE = ".1.3.6.1.4.1.458.110.1.1.0";
        private const string RAM_FREE = ".1.3.6.1.4.1.2021.4.11.0";
        
        
        /// <summary>
        /// Entry point: it fires exactly one failure or success event, unless the required
        /// parameters are missing.
        /// </summary>
        public override void action()
        {
            // When ip or minFreeRAM is empty, the method returns without firing any event.
            if(no_arguments())
            {
                return;
            }
            System.Net.IPAddress targetIp = null;
            QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp;
            ElementResult result = new ElementResult();
            
            // Defaults for the limits: ramMin is always overwritten because minFreeRAM is
            // required, while the other two keep 100 and STORAGE_THRESH when their parameters are
            // empty.
            int ramMin = 100;
            int maxCpusInUse = 100;
            int maxStorageUsage = STORAGE_THRESH;
            
            try
            {
                result.message = new StringBuilder();
                result.error = false;
				
				mValues = new MeasurementValues(MeasurementUnit.Undefined);
                snmp = new Agent.Common.SnmpWrapper.SNMP();
                // A value that is not an IP literal is treated as a host name, and the first
                // address DNS returns is used; a lookup failure lands in the catch below and is
                // reported as the device being offline.
                if (!System.Net.IPAddress.TryParse(Parameter["ip"].ToString(), out targetIp))
                {
                    targetIp = System.Net.Dns.GetHostEntry(Parameter["ip"]).AddressList[0];
                }
                if (!int.TryParse(Parameter["minFreeRAM"], out ramMin))
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Could not read value for minimum RAM. Please enter a valid value."));
                    return;
                }
                // An empty optional parameter is skipped so its default stays; a non-empty value
                // that fails to parse ends the run with a failure event.
                if(!isParameterEmpty("maxStorageUsage") && !int.TryParse(Parameter["maxStorageUsage"], out maxStorageUsage))
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Could not read value for maximum storage usage. Please enter a valid value."));
                    return;
                }
                if(!isParameterEmpty("maxCpusInUse") && !int.TryParse(Parameter["maxCpusInUse"], out maxCpusInUse))
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Could not read value for max virtual cpus in use. Please enter a valid value from 0 to 100"));
                    return;
                }
                // Reachability is tested before any readings, so an unreachable device gives one
                // offline failure rather than a failed line for every check.
                if (!snmp.isDeviceOnline(targetIp))
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(ExecuteEventStatus.failedDefect), Guid, "Device seems to be offline."));
                    return;
                }
            }
            catch (Exception e)
            {
                log4.Error("StratusAvanceStatus IP Block", e);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(ExecuteEventStatus.failedDefect), Guid, "Device seems to be offline."));
                return;
            }
            
            try{
                // getStatus handles exceptions inside its own per-check blocks; this catch only
                // sees what escapes them.
                result = getStatus(targetIp, snmp, ramMin, maxCpusInUse, maxStorageUsage);
            }
            catch (Exception e)
            {
                log4.Error("StratusAvanceStatus main", e);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(ExecuteEventStatus.failedDefect), Guid, "Could not read status information."));
                return;
            }
            // Any check that set error turns the whole run into a failure, but the full message
            // and the collected measurements are still sent.
            if (result.error)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, result.message.ToString(), this.mValues));
                return;
            }
            FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, result.message.ToString(), this.mValues));
            return;
        }
        
       	/// <summary>
       	/// Runs the checks in a fixed order, appends one line for each and returns the combined
       	/// result; it writes into mValues, so action must create that first.
       	/// </summary>
       	private ElementResult getStatus(System.Net.IPAddress targetIp, QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp, int minFreeRAM, int maxCpusInUse, int maxStorageUsage)
        {
            ElementResult res = new ElementResult();
            res.message = new StringBuilder();
            res.error = false;
            try{
                string name = snmp.getSNMPValue(targetIp, SYSTEM_NAME);
                res.message.AppendLine("Check on Stratus Avance Server ( " + name + " )");
            }
            catch(Exception e)
            {
                // A missing name does not set error; the header line is just written without it.
                log4.Error("StratusAvanceStatus model", e);
                res.message.AppendLine("Check on Stratus Avance Server");
            }
            // Get the overall status
            try{
                OverallState state = OverallState.Unsupported;
                // int.Parse throws on a non-numeric reply, which the catch reports as unreadable.
                int c = int.Parse(snmp.getSNMPValue(targetIp, OVERALL_STATUS));
                // Codes outside 1 to 4 leave the state as Unsupported; for example 7 gives "No
                // status information available" and an error.
                if (Enum.IsDefined(typeof(OverallState), c))
                {
                    state = (OverallState) c;
                }
                if(state == OverallState.Unsupported)
                {
                    res.error = true;
                    res.message.AppendLine("No status information available");
                }
                else
                {
                    // Only Healthy counts as good; SystemFault and SystemDown set error but still
                    // print their names.
                    if (state != OverallState.Healthy)
                    {
                        res.error = true;
                    }
                    res.message.AppendLine("Status is " + state.ToString());
                }
            }
            catch(Exception e)
            {
                res.error = true;
                log4.Error("StratusAvanceStatus status", e);
                res.message.AppendLine("Status: Could not read value");
            }
            
            // Check the virtual CPUs
            try{
                int cpusInUse = int.Parse(snmp.getSNMPValue(targetIp, VIRTUAL_CPU_USED));
                int totalCpus = int.Parse(snmp.getSNMPValue(targetIp, VIRTUAL_CPU_TOTAL));
                // A total of zero is reported as an error here instead of being used as a divisor.
                if (totalCpus > 0)
                {
                    log4.Debug("CpusInUse:" + cpusInUse.ToString() + "? available: " + totalCpus.ToString() );
                    // Example: 3 of 4 virtual CPUs gives 75, which passes the default of 100 but
                    // fails a limit of 70; the test is strictly greater than.
                    double percentageUsed = ((double)cpusInUse / (double)totalCpus) * 100;
                    if(percentageUsed > maxCpusInUse)
                    {
                        res.error = true;
                        res.message.AppendLine("Virtual CPUs in use too high: " + cpusInUse.ToString() 
                                               + " , usage is " + percentageUsed.ToString() + "%");
                    }
                    else
                    {
                        res.message.AppendLine("Virtual CPUs in use OK: " + cpusInUse.ToString()
                                               + " , usage is " + percentageUsed.ToString() + "%");
                    }
					
					// Records the raw number of CPUs in use, not the percentage.
					mValues.setValue("Virtual CPU in use", cpusInUse);
                }
                else
                {
                    res.error = true;
                    res.message.AppendLine("No virtual cpus available");
                }
            }
            catch(Exception e)
            {
                res.error = true;
                log4.Error("StratusAvanceStatus virtualCPUs", e);
                res.message.AppendLine("Virtual CPUs in use : could not be read");
            }
            
            // Check the storage
            try{
                int totalStorage = int.Parse(snmp.getSNMPValue(targetIp, STORAGE_TOTAL));
                int usedStorage = int.Parse(snmp.getSNMPValue(targetIp, STORAGE_USED));
                // Example: 450 of 500 MB gives 90.0, which is not greater than the default of 90
                // and so is reported as OK.
                double percentageUsed = ((double)usedStorage / (double)totalStorage) * 100;
                if(percentageUsed > maxStorageUsage)
                {
                    res.error = true;
                    res.message.AppendLine("Storage used is too high : " + percentageUsed.ToString() 
                                           + " %, Total in MB : " + totalStorage.ToString() + " , Used in MB : " + usedStorage.ToString());
                }
                else
                {
                    res.message.AppendLine("Storage OK : " + percentageUsed.ToString() 
                                           + " %, Total in MB : " + totalStorage.ToString() + " , Used in MB : " + usedStorage.ToString());
                }
					
				// Storage is recorded as the percentage, unlike the CPU count.
				mValues.setValue("Storage usage", percentageUsed);
            }
            catch(Exception e)
            {
                res.error = true;
                log4.Error("StratusAvanceStatus storage", e);
                res.message.AppendLine("Storage : Could not read value");
            }
            
            // Check the RAM
            try{
                // RAM is compared in MB straight against minFreeRAM and is not added to mValues; a
                // value equal to the minimum passes.
                int availableMb = int.Parse(snmp.getSNMPValue(targetIp, RAM_AVAILABLE));
                if(availableMb < minFreeRAM)
                {
                    res.error = true;
                    res.message.AppendLine("RAM available is too low: " + availableMb.ToString() + " MB");
                }
                else
                {
                    res.message.AppendLine("RAM Available: " + availableMb.ToString() + " MB");
                }
            }
            catch(Exception e)
            {
                res.error = true;
                log4.Error("StratusAvanceStatus RAM", e);
                res.message.AppendLine("Available RAM : Could not read value");
            }
            
            return res;
        }
        
        private bool no_arguments()
        {
            // Only ip and minFreeRAM are required; the other limits have defaults in action.
            return isParameterEmpty("ip") || isParameterEmpty("minFreeRAM");
        }
    }
}
