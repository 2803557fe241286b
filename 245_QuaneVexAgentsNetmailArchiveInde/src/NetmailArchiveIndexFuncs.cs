/*
 * Queries a device over SNMP for a set of index-engine statistics and builds an AgentResult from
 * them. getNetmailArchiveIndexHealth first checks three things: the IP parses, the device answers,
 * and SNMP works with the "public" community. Any failure there sets IsError and skips all
 * queries. Otherwise it reads seven OID values, writes them into the report, and judges disk space
 * through parseDiskfree against a 5 GB threshold. The same values go into the shared json field,
 * which is reset early in each call and appended to the message at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System.Globalization;
using Newtonsoft.Json.Linq;
using log4net;

namespace QuaneVex.Agents.NetmailArchiveIndexHealthAgent
{
    class NetmailArchiveIndexFuncs
    {

        /// <summary>
        /// Logs under the agent class's type, so entries from this helper share the agent's logger
        /// name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetmailArchiveIndexHealthAgent));

        /// <summary>
        /// Returns a result whose IsError marks an unreachable device, a failed query block or low
        /// disk space; Message holds the readable report in every case.
        /// </summary>
        public AgentResult getNetmailArchiveIndexHealth(string ip)
        {
            AgentResult result = new AgentResult();
            result.MValues = new MeasurementValues(DataTypes.Enums.MeasurementUnit.Count);

            // Stays null if IPAddress.Parse throws, but the outer catch then sets IsError, so the
            // later blocks that read it never run.
            IPAddress am_do = null;
            SNMP snmp = new SNMP(1);
            snmp.Timeout = 10000;

            try
            {
                result.Message.AppendLine("Netmail Archive Overview");
                result.Message.AppendLine("--------------------------------------");

                //Checks if the device is online and snmp is working
                am_do = IPAddress.Parse(ip);
                // The else-if means at most one of the two reachability errors is written.
                if (!snmp.isDeviceOnline(am_do))
                {
                    result.Message.AppendLine("Device seems to be offline");
                    result.IsError = true;
                }
                else if(!snmp.isPossible(am_do.ToString(), "public"))
                {
                    result.IsError = true;
                    result.Message.AppendLine("Standard information from snmp could not be received. " +
                        "Please make sure snmp is working properly. Other possible reasons could be networking problems.");
                }
                // Reset for every call that gets past parsing, even when the SNMP check failed; it
                // is only read in the branch that runs without an error.
                try{
                   
                    json = new JObject();
                }catch(Exception ex){
                    log4.Error("Netmail--json init", ex);
                }


            }

            catch (Exception te)
            {
                log4.Error("NetMailArchive Index checkAvailability", te);
                result.Message.AppendLine("NetMail Archive device could not be contacted. Please make sure the ip is correct and snmp is activated.");
                result.IsError = true;
            }


            // Runs only when parsing, the online check and the SNMP check all passed.
            if (!result.IsError)
            {
                try
                {
                    // A failure to record the IP is ignored, so the Exalead queries still run.
                    json.Add("IP", am_do.ToString());
                }
                catch (Exception) 
                {
                 
                }

                try
                {
                    JObject exalead = null;
                    result.Message.AppendLine();
                    result.Message.AppendLine("  --Exalead");
                    try{
                        exalead = new JObject();
                    }catch(Exception ex){
                        log4.Error("Netmail--init exalead", ex);
                    }
                    // An exception from any of these reads skips the rest of this block, including
                    // the disk check, and the catch below reports the information as unavailable
                    // with IsError set.
                    string mem = snmp.getSNMPValue(am_do, EXA_MEM_USAGE);
                    string cpu = snmp.getSNMPValue(am_do, EXA_CPU_USAGE);
                    string indexsize = snmp.getSNMPValue(am_do, EXA_INDEX_SIZE);
                    string dictsize = snmp.getSNMPValue(am_do, EXA_DICT_SIZE);
                    string diskfree = snmp.getSNMPValue(am_do, EXA_DISK_FREE);
                    string diskavail = snmp.getSNMPValue(am_do, EXA_DISK_AVAIL);
                    string disktotal = snmp.getSNMPValue(am_do, EXA_DISK_TOTAL);

                    result.Message.AppendLine("    -INFO: Memory usage is " + mem + " KB");
                    result.Message.AppendLine("    -INFO: CPU usage is " + cpu + " %");
                    result.Message.AppendLine("    -INFO: Index size is " + indexsize);
                    result.Message.AppendLine("    -INFO: Dictionary size is " + dictsize);

                    // parseDiskfree returns -1 for text it can't parse, so an unreadable value
                    // also takes the error branch. Example: "3,5 GB" gives 3.5, below 5, so
                    // IsError is set; "120 GB" gives 120 and an OK line.
                    if(this.parseDiskfree(diskfree) < 5){
                         result.IsError = true;
                         result.Message.AppendLine("    -ERROR:  " + diskfree + " of " + disktotal + " (less than 5GB thresshold reached)");
                    }else{
                        result.Message.AppendLine("    -OK:  " + diskfree + " of " + disktotal);
                    }

                    // If exalead could not be created it is null, so Add throws; the exception is
                    // only logged, the report text above is kept, and json simply lacks the
                    // Exalead entry.
                    try{
                        exalead.Add("Memory" , mem);
                        exalead.Add("CPU" , cpu);
                        exalead.Add("IndexSize",indexsize);
                        exalead.Add("DictionarySize" ,dictsize);
                        exalead.Add("Disk-Free",diskfree);
                        exalead.Add("Disk-Available",diskavail);
                        exalead.Add("Disk-Total",disktotal);

                        json.Add("Exalead", exalead);

                    } catch(Exception ex){
                        log4.Error("Netmail--adding stuff to exalead,then to json",ex);
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("NetmailArchiveIndex, Exalead OIDS", ex);
                    result.IsError = true;
                    result.Message.AppendLine("    -INFO: Exalead information was not available!");
                }
                try{
                    // Blank lines separate the readable report from the JSON dump that follows it.
                    result.Message.AppendLine(Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine);
                    result.Message.AppendLine(json.ToString());
                    log4.Error("Json Netmail Archive Index Output:" + json.ToString());
                }catch(Exception ex){
                    log4.Error("Netmail--append json to message", ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Turns text such as "12,5 GB" into 12.5. It drops the GB suffix, swaps a decimal comma
        /// for a point, trims, and parses with the invariant culture. Any failure, including a null
        /// input, is logged and yields -1.
        /// </summary>
        private double parseDiskfree(string diskfree){
            double number = -1;
            try{
                if(diskfree.Contains("GB")){
                    diskfree = diskfree.Replace("GB","");
                }
                if(diskfree.Contains(",")){
                    diskfree = diskfree.Replace(",",".");

                }
                diskfree = diskfree.Trim();
                number = Double.Parse(diskfree, CultureInfo.InvariantCulture);
            } catch(Exception ex){
                log4.Error("Netmail Archive Index Exalead parsing", ex);
            }
            return number;
        }   

        /// <summary>
        /// Disk-free is the only value parsed; the others are copied as returned into the message
        /// and the JSON.
        /// </summary>
        const string EXA_MEM_USAGE = ".1.3.6.1.4.1.27912.1.1.6.1";
        const string EXA_CPU_USAGE = ".1.3.6.1.4.1.27912.1.1.6.2";
        const string EXA_INDEX_SIZE = ".1.3.6.1.4.1.27912.1.1.6.3";
        const string EXA_DICT_SIZE = ".1.3.6.1.4.1.27912.1.1.6.4";
        const string EXA_DISK_AVAIL = ".1.3.6.1.4.1.27912.1.1.6.6";
        const string EXA_DISK_FREE = ".1.3.6.1.4.1.27912.1.1.6.7";
        const string EXA_DISK_TOTAL = ".1.3.6.1.4.1.27912.1.1.6.8";
        /// <summary>
        /// Shared by all calls on this instance and replaced near the start of each call, so a
        /// report holds only its own call's values as long as calls on one instance don't run at
        /// the same time.
        /// </summary>
        private JObject json;
    }
}
