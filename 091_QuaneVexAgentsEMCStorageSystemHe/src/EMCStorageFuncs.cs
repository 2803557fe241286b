/*
 * Checks the health of a storage system by pinging its address and then running the uemcli.exe
 * command-line utility once for each area: overall system, storage pools, VMFS, NFS, Hyper-V,
 * Exchange 2007 and 2010 resources, iSCSI nodes, IO modules and network ports. getEMCStorageHealth
 * drives the run. For each area it fetches the utility's text through getOutputOfUemCLI, screens
 * it with checkResultOfUemCLIForErrorCodes or isEmptyResponse, cuts it into records keyed by ID,
 * and adds one ResultValue per finding to the caller's Result. It also builds a readable report
 * that becomes Result.Message. Each area has its own try/catch, except the two Exchange areas,
 * which share one; a failure marks the result Error without stopping later areas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using System.Net.NetworkInformation;
using System.Threading;
using System.IO;
using QuaneVex.DataTypes;
using System.Diagnostics;

namespace QuaneVex.Agents.EMCStorageSystemHealthAgent
{
    /// <summary>
    /// Holds no instance state of its own. Every method works only on its arguments and the shared
    /// static logger, so one instance can serve any number of device checks one after another.
    /// </summary>
    class EMCStorageFuncs
    {
        /// <summary>
        /// Log entries from this class are written under the logger of EMCStorageSystemHealthAgent,
        /// not under this class's own name, so a log configuration must target that type to see
        /// them.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(EMCStorageSystemHealthAgent));

        /// <summary>
        /// Fills in and returns the same Result object it was given, so the caller's object is
        /// changed in place. The state only ever moves to Error here, never back to OK. Because the
        /// utility checks run only while the state is OK or Info, a Result that arrives in any
        /// other state gets the ping check and a message, but no utility data. Each finding is
        /// added under a fixed key with its own ResultValue state, while result.State carries the
        /// worst outcome across all areas.
        /// </summary>
        public Result getEMCStorageHealth(string ip , string user , string password, Result result)
        {
            // Collects the human-readable report line by line. Every area appends to it, including
            // areas that fail, and it is copied into result.Message only at the very end.
            StringBuilder resultText = new StringBuilder();

            resultText.AppendLine("EMC Storage Overview");
            resultText.AppendLine("--------------------------------------");
            resultText.AppendLine("-check on host " + ip);

            //#################################################
            //Availability / Server answers?
            //#################################################
            try
            {
                // The first reachability test uses the Ping class's default settings. A failed
                // reply is not fatal at this point; only two failures in a row mark the device as
                // offline.
                Ping ping = new Ping();
                // Any status other than Success counts as a failure, including timeouts and
                // unreachable replies. If this first reply succeeds, the retry below is skipped
                // entirely.
                if(ping.Send(ip).Status != IPStatus.Success)
                {
                    // The ten-second pause runs on the calling thread, so a device that does not
                    // answer adds at least that much time to the check before the second attempt
                    // is made.
                    Thread.Sleep(10 * 1000); //wait 10 sec
                    if (ping.Send(ip).Status != IPStatus.Success)
                    {
                        // Setting Error here also makes the state test below fail, so none of the
                        // uemcli areas run for a device that failed both pings. The report then
                        // holds only the header and the offline line.
                        result.State = ResultState.Error;
                        ResultValue rv = new ResultValue(ResultState.Error);
                        rv.addValue("ip", ip);
                        result.addValue("pingfailed", rv);
                        resultText.AppendLine("-Device seeams to be offline (Ping failed twice)");
                    }
                }
            }
            catch(Exception e)
            {
                // Ping.Send throws instead of returning a status for some inputs, such as a host
                // name that cannot be resolved. That case is treated like an offline device, under
                // the same "pingfailed" key, but with a shorter report line.
                log4.Error("EMCStorage , check availability via ping", e);
                result.State = ResultState.Error;
                ResultValue rv = new ResultValue(ResultState.Error);
                rv.addValue("ip", ip);
                result.addValue("pingfailed", rv);
                resultText.AppendLine("-Device seeams to be offline");
            }


            //check if maybe overall state is degraded / failed
            if(result.State == ResultState.OK || result.State == ResultState.Info)
            {
                //#################################################
                //Overall Device health
                //#################################################
                try
                {
                    // This area and all the ones after it run only when the state is still OK or
                    // Info after the ping check. Each area first appends an empty line, so the
                    // report shows every area as its own paragraph.
                    resultText.AppendLine();

                    // Asks the utility for the general system details. An empty string comes back
                    // both when the utility printed nothing and when getOutputOfUemCLI caught an
                    // exception, so the branch below covers both cases.
                    string utilityoutput = getOutputOfUemCLI(ip, user, password, "/sys/general show -detail");
                    // When there is no output, the area records "nooverallinfo" and the parsing
                    // below is skipped. The later areas still run, because they only look at the
                    // state that was set before this area began.
                    if (String.IsNullOrEmpty(utilityoutput))
                    {
                        result.State = ResultState.Error;
                        ResultValue rv = new ResultValue(ResultState.Error);
                        result.addValue("nooverallinfo", rv);
                        resultText.AppendLine("   --ERROR: No overall information was available");
                    }
                    else
                    {
                        //check if output indicates an error
                        string errorcheck = checkResultOfUemCLIForErrorCodes(utilityoutput);
                        // checkResultOfUemCLIForErrorCodes returns an empty string when it finds
                        // none of its codes. Any other value is the message for the first code
                        // that matched. In this area the message is stored in the ResultValue but
                        // not appended to the report text.
                        if (errorcheck != String.Empty)
                        {
                            result.State = ResultState.Error;
                            ResultValue rv = new ResultValue(ResultState.Error);
                            rv.addValue("errormsg", errorcheck);
                            result.addValue("overallclierror", rv);
                        }
                        else
                        {

                            // Reads the whole output as one record. For each of the three fields,
                            // the last line that contains its keyword wins, so if a keyword
                            // appears more than once, only the final value is kept.
                            using (StringReader reader = new StringReader(utilityoutput))
                            {
                                string line = string.Empty;

                                string model = string.Empty;
                                string hstate = string.Empty;
                                string hdetail = string.Empty;

                                // The three keyword tests are separate if statements, not else-if,
                                // so one line can feed more than one field if it happens to
                                // contain more than one of the keywords.
                                while ((line = reader.ReadLine()) != null)
                                {
                                    if (line.Contains("Model"))
                                    {
                                        // Keeps the text between the first '=' and any second '=',
                                        // trimmed. A line that contains the keyword but has no '='
                                        // makes the [1] index throw; the catch below then reports
                                        // the overall information as unavailable.
                                        model = line.Split('=')[1].Trim();
                                    }
                                    if (line.Contains("Health state"))
                                    {
                                        hstate = line.Split('=')[1].Trim();
                                    }
                                    if (line.Contains("Health details"))
                                    {
                                        hdetail = line.Split('=')[1].Trim();
                                    }
                                }

                                //add the model to the result
                                if (model != String.Empty)
                                {
                                    ResultValue rv = new ResultValue(ResultState.Info);
                                    rv.addValue("model", model);
                                    result.addValue("modelinfo", rv);
                                }

                                //check overall state of device
                                if (hstate != String.Empty)
                                {
                                    // Health is judged by a case-sensitive substring test. Any
                                    // value that contains "OK", such as "OK (5)", counts as
                                    // healthy. A value without it, such as "Degraded", sets Error
                                    // and puts both the state and its detail into the report.
                                    if (!hstate.Contains("OK"))
                                    {
                                        result.State = ResultState.Error;
                                        ResultValue rv = new ResultValue(ResultState.Error);
                                        rv.addValue("hstate", hstate);
                                        rv.addValue("detail", hdetail);
                                        result.addValue("overallstate", rv);
                                        resultText.AppendLine("   --ERROR: Overall State is " + hstate);
                                        resultText.AppendLine("   ------Detail:" + hdetail);
                                    }
                                    else
                                    {
                                        ResultValue rv = new ResultValue(ResultState.OK);
                                        rv.addValue("hstate", hstate);
                                        rv.addValue("detail", hdetail);
                                        result.addValue("overallstate", rv);
                                        resultText.AppendLine("   --OK: Overall State is perfect!");
                                    }
                                }
                                else
                                {
                                    //something is wrong / possibly a parsing error?
                                    log4.Error("EmCStorage, check overall Info, no parsing error: "+utilityoutput);
                                    // Reached when the output had no "Health state" line, for
                                    // example when it contained unexpected text. The full output
                                    // has already been written to the log for inspection, and the
                                    // area is reported the same way as missing output.
                                    result.State = ResultState.Error;
                                    ResultValue rv = new ResultValue(ResultState.Error);
                                    result.addValue("nooverallinfo", rv);
                                    resultText.AppendLine("   --ERROR: No overall information was available");
                                }

                               
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    // Catches parse failures from this area only, such as a matched line with no
                    // '='. The area is reported as unavailable, and the pool area after it still
                    // runs.
                    log4.Error("EMCStorage , check overall status", e);
                    result.State = ResultState.Error;
                    ResultValue rv = new ResultValue(ResultState.Error);
                    result.addValue("nooverallinfo", rv);
                    resultText.AppendLine("   --ERROR: No overall information was available");
                }


                //#################################################
                //Worker for storage pool with UEMCli - utility
                //#################################################
                try
                {

                    resultText.AppendLine();

                    // The pool header entry is added before the utility is called, so it appears
                    // in the result even when the pool query fails or finds nothing.
                    ResultValue rvpoolhead = new ResultValue(ResultState.Info);
                    result.addValue("poolheader", rvpoolhead);

                    //get output of storage utility - about the Storage Pools
                    string utilityoutput = getOutputOfUemCLI(ip, user, password, "/stor/config/pool show -detail");
                    // An empty answer sets Error and writes "nopoolinfo". This is the same key the
                    // catch below uses, so readers of the result cannot tell the two causes apart
                    // by key alone.
                    if (String.IsNullOrEmpty(utilityoutput))
                    {
                        result.State = ResultState.Error;  
                        ResultValue rv = new ResultValue(ResultState.Error);
                        result.addValue("nopoolinfo", rv);
                        resultText.AppendLine("   --ERROR: No pool information was available");
                    }
                    else
                    {
                        //check if output indicates an error
                        string errorcheck = checkResultOfUemCLIForErrorCodes(utilityoutput);
                        if (errorcheck != String.Empty)
                        {
                            result.State = ResultState.Error;
                            ResultValue rv = new ResultValue(ResultState.Error);
                            rv.addValue("errormsg", errorcheck);
                            result.addValue("poolclierror", rv);
                            // Unlike the overall area, the pool area also writes the utility's
                            // error message into the report text, next to the ResultValue.
                            resultText.AppendLine("   --ERROR: " + errorcheck);
                        }
                        else
                        {
                            // Collects the parsed pools keyed by their ID text. The first record
                            // seen for an ID is kept and later duplicates are ignored, because
                            // every add is guarded by ContainsKey.
                            Dictionary<string, EMCStoragePool> pools = new Dictionary<string, EMCStoragePool>();

                            // The output is cut into blocks at every blank line, split on "\n\n".
                            // If the text uses "\r\n" line ends, no split happens and the whole
                            // output is one block. Records still stay apart, because each ID line
                            // below starts a fresh pool object.
                            string[] utilityoutputps = utilityoutput.Split(new string[] { "\n\n" }, StringSplitOptions.None);
                            foreach (string item in utilityoutputps)
                            {
                                using (StringReader reader = new StringReader(item))
                                {
                                    string line = string.Empty;
                                    // Gives lines that come before any ID line an object to write
                                    // into. That object is stored only if a health line is
                                    // reached, and then its key is whatever Id it holds at that
                                    // moment.
                                    EMCStoragePool pool = new EMCStoragePool();
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        // A line that holds both ':' and "ID" starts a new record,
                                        // and its value after '=' becomes the dictionary key. Any
                                        // line matching both tests counts, so a field whose label
                                        // contains "ID" and whose text contains ':' would also
                                        // start a record.
                                        if (line.Contains(":") && line.Contains("ID"))
                                        {
                                            pool = new EMCStoragePool();
                                            string poolid = line.Split('=')[1].Trim();
                                            pool.Id = poolid;
                                        }
                                        // Any line that contains "Name" overwrites the name, so in
                                        // a record with several such lines, the last one wins.
                                        if (line.Contains("Name"))
                                        {
                                            string poolname = line.Split('=')[1].Trim();
                                            pool.Name = poolname;
                                        }
                                        // Space values are kept as the raw text the utility
                                        // printed. They are only reshaped for display by
                                        // removeBytesFromRawSpaceString; no arithmetic is done on
                                        // them.
                                        if (line.Contains("Total space"))
                                        {
                                            string totalspace = line.Split('=')[1].Trim();
                                            pool.TotalSpace = totalspace;
                                        }
                                        if (line.Contains("Remaining space"))
                                        {
                                            string remspace = line.Split('=')[1].Trim();
                                            pool.RemainSpace = remspace;
                                        }
                                        if (line.Contains("Subscription percent"))
                                        {
                                            string suscpercent = line.Split('=')[1].Trim();
                                            // The percent sign is removed before parsing. For
                                            // example, "75%" becomes "75" and then 75.0.
                                            // double.Parse uses the current culture, and text it
                                            // cannot read throws into this area's catch, so the
                                            // whole pool list is reported as unavailable.
                                            suscpercent = suscpercent.Replace("%", "");
                                            pool.SubScriptionPercent = double.Parse(suscpercent);
                                        }
                                        if (line.Contains("Health state"))
                                        {
                                            string hstate = line.Split('=')[1].Trim();
                                            pool.HealthState = hstate;

                                            // When the block has no "Health details" line
                                            // anywhere, the pool is stored as soon as its health
                                            // state is read. Otherwise it is stored at the details
                                            // line below. Since the dictionary holds a reference,
                                            // fields read after the pool is stored still reach the
                                            // stored object.
                                            if (!item.Contains("Health details") && !pools.ContainsKey(pool.Id))
                                            {
                                                pools.Add(pool.Id, pool);
                                            }
                                        }
                                        if (line.Contains("Health details"))
                                        {
                                            string hdetail = line.Split('=')[1].Trim();
                                            pool.HealthDetail = hdetail;
                                            //add to list
                                            if (!pools.ContainsKey(pool.Id))
                                            {
                                                // Stores the pool when the details line is reached.
                                                // A record with neither a health state nor a health
                                                // details line is never stored, so it cannot show up
                                                // in the checks below.
                                                pools.Add(pool.Id, pool);
                                            }
                                        }
                                    }
                                }
                            }
                            
                            // No pools counts as information only, not as an error, and
                            // result.State is left unchanged.
                            if(pools.Count == 0)
                            {
                                ResultValue rv = new ResultValue(ResultState.Info);
                                result.addValue("nopoolfound", rv);
                                resultText.AppendLine("   --INFO: no pools found");
                            }
                            else
                            {

                                // Pools are reported in the dictionary's enumeration order. For
                                // each pool a "poolstatus" entry is added, whose own state is OK
                                // or Error.
                                foreach (KeyValuePair<string, EMCStoragePool> item in pools)
                                {
                                    //skip pools whose total and remaining space are both 0
                                    if (!(item.Value.TotalSpace == "0") ||
                                        !(item.Value.RemainSpace == "0"))
                                    {
                                        // A pool is skipped only when both TotalSpace and
                                        // RemainSpace are exactly "0". For example, "0" and "0" is
                                        // skipped, while "0" and "5G" is checked. HealthState is
                                        // never null here, because a pool is stored only after a
                                        // health line has been read.
                                        if (item.Value.HealthState.Contains("OK"))
                                        {
                                            ResultValue rv = new ResultValue(ResultState.OK);
                                            rv.addValue("id", item.Value.Id);
                                            rv.addValue("name", item.Value.Name);
                                            rv.addValue("totspace", item.Value.TotalSpace);
                                            rv.addValue("remspace", item.Value.RemainSpace);
                                            rv.addValue("subcpercent", item.Value.SubScriptionPercent);
                                            rv.addValue("hstate", item.Value.HealthState);
                                            rv.addValue("detail", item.Value.HealthDetail);
                                            result.addValue("poolstatus", rv);
                                            resultText.AppendLine("   ---OK:Check on " + item.Value.Id + " ( " + item.Value.Name + " )");
                                            // The percentage is printed through the double's
                                            // default ToString, so 75.0 shows as "75". Both space
                                            // strings are passed through
                                            // removeBytesFromRawSpaceString first, and that helper
                                            // returns its input unchanged when there is no bracket
                                            // pair.
                                            resultText.AppendLine("   ----------SubscriptionPercentage: " + item.Value.SubScriptionPercent + "% ( " + removeBytesFromRawSpaceString(item.Value.RemainSpace) + " remaining of " + removeBytesFromRawSpaceString(item.Value.TotalSpace) + " )");
                                            resultText.AppendLine("   ----------Status: " + item.Value.HealthState);
                                            resultText.AppendLine("   ----------Detail: " + item.Value.HealthDetail);
                                        }
                                        else
                                        {
                                            // A single unhealthy pool turns the whole result to
                                            // Error, while the other pools are still reported one
                                            // by one with their own states.
                                            result.State = ResultState.Error;
                                            ResultValue rv = new ResultValue(ResultState.Error);
                                            rv.addValue("id", item.Value.Id);
                                            rv.addValue("name", item.Value.Name);
                                            rv.addValue("totspace", item.Value.TotalSpace);
                                            rv.addValue("remspace", item.Value.RemainSpace);
                                            rv.addValue("subcpercent", item.Value.SubScriptionPercent);
                                            rv.addValue("hstate", item.Value.HealthState);
                                            rv.addValue("detail", item.Value.HealthDetail);
                                            result.addValue("poolstatus", rv);
                                            resultText.AppendLine("   ---ERROR:Check on " + item.Value.Id + " ( " + item.Value.Name + " )");
                                            resultText.AppendLine("   ----------SubscriptionPercentage: " + item.Value.SubScriptionPercent + "% ( " + removeBytesFromRawSpaceString(item.Value.RemainSpace) + " remaining of " + removeBytesFromRawSpaceString(item.Value.TotalSpace) + " )");
                                            resultText.AppendLine("   ----------Status: " + item.Value.HealthState);
                                            resultText.AppendLine("   ----------Detail: " + item.Value.HealthDetail);
                                        }
                                    }


                                }

                            }

                        }
                    }


                   


                }
                catch (Exception e)
                {
                    // Any exception during pool parsing or reporting ends up here. Entries and
                    // report lines already added for earlier pools stay in the result, and
                    // "nopoolinfo" with an Error line is appended after them.
                    log4.Error("EMCStorage , check storage pool status", e);
                    result.State = ResultState.Error;
                    ResultValue rv = new ResultValue(ResultState.Error);
                    result.addValue("nopoolinfo", rv);
                    resultText.AppendLine("   --ERROR: No pool information was available");
                }


                //#################################################
                //VMFS Worker for Storage System - using utility
                //#################################################
                try
                {
                  
                    //get output of storage utility 
                    string utilityoutput = getOutputOfUemCLI(ip, user, password, "/stor/prov/vmware/vmfs show -detail");
                    // isEmptyResponse returns true unless the text holds "HTTPS connection"
                    // followed by other non-blank text. So this whole area, including its header
                    // and blank line, is left out when the device returns nothing beyond that
                    // marker, when the marker is missing, or when the output is empty.
                    if (!isEmptyResponse(utilityoutput))
                    {
                        resultText.AppendLine();
                        //create headline on result page
                        ResultValue rvheader = new ResultValue(ResultState.Info);
                        result.addValue("vmfsheader", rvheader);

                        // When this branch is taken, an "novmfsinfo" entry with Error state is
                        // added and the report gets an error line; result.State itself is not
                        // changed here.
                        if (String.IsNullOrEmpty(utilityoutput))
                        {
                            ResultValue rv = new ResultValue(ResultState.Error);
                            result.addValue("novmfsinfo", rv);
                            resultText.AppendLine("   --ERROR: No vmfs information was available");
                        }
                        else
                        {
                            //check if output indicates an error
                            string errorcheck = checkResultOfUemCLIForErrorCodes(utilityoutput);
                            if (errorcheck != String.Empty)
                            {
                                result.State = ResultState.Error;
                                ResultValue rv = new ResultValue(ResultState.Error);
                                rv.addValue("errormsg", errorcheck);
                                result.addValue("vmfsclierror", rv);
                            }
                            else
                            {
                                // Uses the same block and ID parsing as the pool area, but keeps
                                // only ID, name, health state and health details for each VMFS
                                // record.
                                Dictionary<string, EMCStorageItem> vmfss = new Dictionary<string, EMCStorageItem>();

                                string[] utilityoutputps = utilityoutput.Split(new string[] { "\n\n" }, StringSplitOptions.None);
                                foreach (string item in utilityoutputps)
                                {
                                    string line = string.Empty;
                                    EMCStorageItem vmfs = new EMCStorageItem();
                                    using (StringReader reader = new StringReader(item))
                                    {
                                        while ((line = reader.ReadLine()) != null)
                                        {
                                            // The local names poolid and poolname are only holders
                                            // for the VMFS ID and name; what is stored is the text
                                            // after '=' on the matching line.
                                            if (line.Contains(":") && line.Contains("ID"))
                                            {
                                                vmfs = new EMCStorageItem();
                                                string poolid = line.Split('=')[1].Trim();
                                                vmfs.Id = poolid;
                                            }
                                            if (line.Contains("Name"))
                                            {
                                                string poolname = line.Split('=')[1].Trim();
                                                vmfs.Name = poolname;
                                            }
                                            if (line.Contains("Health state"))
                                            {
                                                string hstate = line.Split('=')[1].Trim();
                                                vmfs.HealthState = hstate;
                                                //add to list
                                                if (!item.Contains("Health details") && !vmfss.ContainsKey(vmfs.Id))
                                                {
                                                    // Follows the same rule as the pool area: the record
                                                    // is stored at its health state line only when its
                                                    // block has no "Health details" text; otherwise it
                                                    // is stored at the details line below.
                                                    vmfss.Add(vmfs.Id, vmfs);
                                                }
                                            }
                                            if (line.Contains("Health details"))
                                            {
                                                string hdetail = line.Split('=')[1].Trim();
                                                vmfs.HealthDetail = hdetail;
                                                //add to list
                                                if (!vmfss.ContainsKey(vmfs.Id))
                                                {
                                                    vmfss.Add(vmfs.Id, vmfs);
                                                }
                                            }
                                        }

                                    }
                                }

                                // An empty VMFS list adds "novmfsfound" with Info state but writes
                                // nothing to the report, so only the blank line remains for this
                                // area.
                                if (vmfss.Count == 0)
                                {
                                    ResultValue rv = new ResultValue(ResultState.Info);
                                    result.addValue("novmfsfound", rv);
                                }
                                else
                                {
                                    // isOK becomes true as soon as any VMFS is not healthy.
                                    // "vmfsallok" is added only when it is still false after the
                                    // loop, so exactly one of the two outcomes, bad entries or the
                                    // all-OK entry, is reported.
                                    bool isOK = false;
                                    foreach (KeyValuePair<string, EMCStorageItem> item in vmfss)
                                    {
                                        // Only unhealthy VMFS get their own "vmfsbad" entry and
                                        // report lines; healthy ones are not listed one by one.
                                        if (!item.Value.HealthState.Contains("OK"))
                                        {
                                            isOK = true;
                                            result.State = ResultState.Error;
                                            ResultValue rv = new ResultValue(ResultState.Error);
                                            rv.addValue("id", item.Value.Id);
                                            rv.addValue("name", item.Value.Name);
                                            rv.addValue("hstate", item.Value.HealthState);
                                            rv.addValue("detail", item.Value.HealthDetail);
                                            result.addValue("vmfsbad", rv);
                                            resultText.AppendLine("   ---ERROR: VMFS " + item.Value.Id + " (" + item.Value.Name + " ) status is " + item.Value.HealthState);
                                            resultText.AppendLine("   ----------Detail: " + item.Value.HealthDetail);
                                        }


                                    }
                                    if (!isOK)
                                    {
                                        ResultValue rv = new ResultValue(ResultState.OK);
                                        result.addValue("vmfsallok", rv);
                                        resultText.AppendLine("   ---OK: All VMFS are OK");
                                    }
                                }

                            }


                        }
                    }

                   

                }
                catch (Exception e)
                {
                    // An exception here marks Error and adds "novmfsinfo" with an Error line,
                    // after any VMFS entries that were already added.
                    log4.Error("EMCStorage , check vmfs  status", e);
                    result.State = ResultState.Error;
                    ResultValue rv = new ResultValue(ResultState.Error);
                    result.addValue("novmfsinfo", rv);
                    resultText.AppendLine("   --ERROR: No vmfs information was available");
                }


                //#################################################
                //NFS Worker for Storage System - using utility
                //#################################################
                try
                {

                    //get output of storage utility 
                    string utilityoutput = getOutputOfUemCLI(ip, user, password, "/stor/prov/sf/nfs show -detail");
                    // Like the VMFS area, the NFS area appears in the result only when
                    // isEmptyResponse finds data after the "HTTPS connection" marker.
                    if (!isEmptyResponse(utilityoutput))
                    {
                        resultText.AppendLine();
                        //create headline on result page
                        ResultValue rvheader = new ResultValue(ResultState.Info);
                        result.addValue("nfsheader", rvheader);

                        if (String.IsNullOrEmpty(utilityoutput))
                        {
                            result.State = ResultState.Error;
                            ResultValue rv = new ResultValue(ResultState.Error);
                            result.addValue("nonfsinfo", rv);
                            resultText.AppendLine("   --ERROR: No nfs information was available");
                        }
                        else
                        {
                            //check if output indicates an error
                            string errorcheck = checkResultOfUemCLIForErrorCodes(utilityoutput);
                            if (errorcheck != String.Empty)
                            {
                                result.State = ResultState.Error;
                                ResultValue rv = new ResultValue(ResultState.Error);
                                rv.addValue("errormsg", errorcheck);
                                result.addValue("nfsclierror", rv);
                            }
                            else
                            {
                                // NFS records are parsed with the same block, ID, name and health
                                // rules as the VMFS area, and stored in their own dictionary.
                                Dictionary<string, EMCStorageItem> nfss = new Dictionary<string, EMCStorageItem>();

                                string[] utilityoutputps = utilityoutput.Split(new string[] { "\n\n" }, StringSplitOptions.None);
                                foreach (string item in utilityoutputps)
                                {
                                    string line = string.Empty;
                                    EMCStorageItem nfs = new EMCStorageItem();
                                    using (StringReader reader = new StringReader(item))
                                    {
                                        while ((line = reader.ReadLine()) != null)
                                        {
                                            if (line.Contains(":") && line.Contains("ID"))
                                            {
                                                nfs = new EMCStorageItem();
                                                string poolid = line.Split('=')[1].Trim();
                                                nfs.Id = poolid;
                                            }
                                            if (line.Contains("Name"))
                                            {
                                                string poolname = line.Split('=')[1].Trim();
                                                nfs.Name = poolname;
                                            }
                                            if (line.Contains("Health state"))
                                            {
                                                string hstate = line.Split('=')[1].Trim();
                                                nfs.HealthState = hstate;
                                                //add to list
                                                if (!item.Contains("Health details") && !nfss.ContainsKey(nfs.Id))
                                                {
                                                    // Stores the NFS record at its health state line
                                                    // only when the block has no "Health details" text;
                                                    // later lines in the same record still update the
                                                    // stored object.
                                                    nfss.Add(nfs.Id, nfs);
                                                }
                                            }
                                            if (line.Contains("Health details"))
                                            {
                                                string hdetail = line.Split('=')[1].Trim();
                                                nfs.HealthDetail = hdetail;
                                                //add to list
                                                if (!nfss.ContainsKey(nfs.Id))
                                                {
                                                    nfss.Add(nfs.Id, nfs);
                                                }
                                            }
                                        }

                                    }
                                }
                                
                                // An empty NFS list adds "nonfsfound" with Info state and writes
                                // no report line.
                                if (nfss.Count == 0)
                                {
                                    ResultValue rv = new ResultValue(ResultState.Info);
                                    result.addValue("nonfsfound", rv);
                                }
                                else
                                {
                                    bool isOK = false;
                                    foreach (KeyValuePair<string, EMCStorageItem> item in nfss)
                                    {
                                        // Each unhealthy NFS adds one "nfsstatusbad" entry and two
                                        // report lines. The flag then keeps "nfsallgood" from
                                        // being added after the loop.
                                        if (!item.Value.HealthState.Contains("OK"))
                                        {
                                            isOK = true;
                                            result.State = ResultState.Error;
                                            ResultValue rv = new ResultValue(ResultState.Error);
                                            rv.addValue("id", item.Value.Id);
                                            rv.addValue("name", item.Value.Name);
                                            rv.addValue("hstate", item.Value.HealthState);
                                            rv.addValue("detail", item.Value.HealthDetail);
                                            result.addValue("nfsstatusbad", rv);
                                            resultText.AppendLine("   ---ERROR: NFS " + item.Value.Id + " (" + item.Value.Name + " ) status is " + item.Value.HealthState);
                                            resultText.AppendLine("   ----------Detail: " + item.Value.HealthDetail);
                                        }


                                    }
                                    if (!isOK)
                                    {
                                        ResultValue rv = new ResultValue(ResultState.OK);
                                        result.addValue("nfsallgood", rv);
                                        resultText.AppendLine("   ---OK: All NFS are OK");
                                    }
                                }

                            }


                        }
                    }

               

                }
                catch (Exception e)
                {
                    // An exception while reading NFS data sets Error, adds an Error entry and
                    // writes the NFS unavailable line to the report.
                    log4.Error("EMCStorage , check nfs  status", e);
                    result.State = ResultState.Error;
                    ResultValue rv = new ResultValue(ResultState.Error);
                    result.addValue("novmfsinfo", rv);
                    resultText.AppendLine("   --ERROR: No nfs information was available");
                }



                //#################################################
                //Hyper V Worker for Storage System - using utility
                //#################################################
                try
                {
                    //get output of storage utility 
                    string utilityoutput = getOutputOfUemCLI(ip, user, password, "/stor/prov/hyperv/res show -detail");
                    // The Hyper-V area follows the same rule: it is shown only when the utility
                    // returned data after the "HTTPS connection" marker. Here the header entry is
                    // added before the blank report line, in the reverse order of the other areas.
                    if (!isEmptyResponse(utilityoutput))
                    {
                        //create headline on result page
                        ResultValue rvheader = new ResultValue(ResultState.Info);
                        result.addValue("hypervheader", rvheader);

                        resultText.AppendLine();

                        if (String.IsNullOrEmpty(utilityoutput))
                        {
                            result.State = ResultState.Error;
                            ResultValue rv = new ResultValue(ResultState.Error);
                            result.addValue("nohypervinfo", rv);
                            resultText.AppendLine("   --ERROR: No hyper v information was available");
                        }
                        else
                        {

                           

                            // In this area the output goes straight to block parsing, with no
                            // error-code check. If the text holds none of the parsed fields,
                            // nothing is stored, and the count test below then reports
                            // "nohypervfound" as information.
                            Dictionary<string, EMCStorageItem> hypervs = new Dictionary<string, EMCStorageItem>();

                            string[] utilityoutputps = utilityoutput.Split(new string[] { "\n\n" }, StringSplitOptions.None);
                            foreach (string item in utilityoutputps)
                            {
                                string line = string.Empty;
                                EMCStorageItem hyperv = new EMCStorageItem();
                                using (StringReader reader = new StringReader(item))
                                {
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        if (line.Contains(":") && line.Contains("ID"))
                                        {
                                            hyperv = new EMCStorageItem();
                                            string poolid = line.Split('=')[1].Trim();
                                            hyperv.Id = poolid;
                                        }
                                        if (line.Contains("Name"))
                                        {
                                            string poolname = line.Split('=')[1].Trim();
                                            hyperv.Name = poolname;
                                        }
                                        if (line.Contains("Health state"))
                                        {
                                            string hstate = line.Split('=')[1].Trim();
                                            hyperv.HealthState = hstate;
                                            //add to list
                                            if (!item.Contains("Health details") && !hypervs.ContainsKey(hyperv.Id))
                                            {
                                                // Stores the Hyper-V record when its block lacks
                                                // "Health details"; otherwise it is stored when the
                                                // details line is read, two lines down.
                                                hypervs.Add(hyperv.Id, hyperv);
                                            }
                                        }
                                        if (line.Contains("Health details"))
                                        {
                                            string hdetail = line.Split('=')[1].Trim();
                                            hyperv.HealthDetail = hdetail;
                                            //add to list
                                            if (!hypervs.ContainsKey(hyperv.Id))
                                            {
                                                hypervs.Add(hyperv.Id, hyperv);
                                            }
                                        }
                                    }
                                }
                            }
                            
                            // No parsed Hyper-V records adds "nohypervfound" with Info state and
                            // no report line.
                            if(hypervs.Count == 0)
                            {
                                ResultValue rv = new ResultValue(ResultState.Info);
                                result.addValue("nohypervfound", rv);
                            }
                            else
                            {
                                bool isOK = false;
                                foreach (KeyValuePair<string, EMCStorageItem> item in hypervs)
                                {
                                    // Any Hyper-V record whose health state lacks "OK" sets Error
                                    // and adds a "hypervstatusbad" entry with its ID, name, state
                                    // and detail.
                                    if (!item.Value.HealthState.Contains("OK"))
                                    {
                                        isOK = true;
                                        result.State = ResultState.Error;
                                        ResultValue rv = new ResultValue(ResultState.Error);
                                        rv.addValue("id", item.Value.Id);
                                        rv.addValue("name", item.Value.Name);
                                        rv.addValue("hstate", item.Value.HealthState);
                                        rv.addValue("detail", item.Value.HealthDetail);
                                        result.addValue("hypervstatusbad", rv);
                                        resultText.AppendLine("   ---ERROR: Hyper V storage " + item.Value.Id + " (" + item.Value.Name + " ) status is " + item.Value.HealthState);
                                        resultText.AppendLine("   ----------Detail: " + item.Value.HealthDetail);
                                    }


                                }
                                if (!isOK)
                                {
                                    ResultValue rv = new ResultValue(ResultState.OK);
                                    result.addValue("hypervallgood", rv);
                                    resultText.AppendLine("   ---OK: All Hyper V storages are OK");
                                }


                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    // The catch adds "nohypervfound", the same key used above for an empty list,
                    // but here with Error state and an error line in the report.
                    log4.Error("EMCStorage , check hyper v status", e);
                    result.State = ResultState.Error;
                    ResultValue rv = new ResultValue(ResultState.Error);
                    result.addValue("nohypervfound", rv);
                    resultText.AppendLine("   --ERROR: No hyper v information was available");
                }




                //#################################################
                //Exchange 2007 Worker for Storage System - using utility
                //#################################################
                try
                {

                    //get output of storage utility 
                    string utilityoutput = getOutputOfUemCLI(ip, user, password, "/stor/prov/exchange/2007/res show -detail");
                    // The Exchange 2007 resources are shown only when the utility returned data
                    // after the "HTTPS connection" marker, and, as in the Hyper-V area, they are
                    // parsed with no error-code check.
                    if (!isEmptyResponse(utilityoutput))
                    {
                        resultText.AppendLine();
                        //create headline on result page
                        ResultValue rvheader = new ResultValue(ResultState.Info);
                        result.addValue("ex2007header", rvheader);

                        if (String.IsNullOrEmpty(utilityoutput))
                        {
                            result.State = ResultState.Error;
                            ResultValue rv = new ResultValue(ResultState.Error);
                            result.addValue("noex2007info", rv);
                            resultText.AppendLine("   --ERROR: No exchange 2007 information was available");
                        }
                        else
                        {
                            // Records are keyed by ID, with the same rules as the other resource
                            // areas: a new object at each ID line, the last name line wins, and
                            // each record is stored once, at its health line.
                            Dictionary<string, EMCStorageItem> ex2007 = new Dictionary<string, EMCStorageItem>();

                            string[] utilityoutputps = utilityoutput.Split(new string[] { "\n\n" }, StringSplitOptions.None);
                            foreach (string item in utilityoutputps)
                            {
                                string line = string.Empty;
                                EMCStorageItem ex2007it = new EMCStorageItem();
                                using (StringReader reader = new StringReader(item))
                                {
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        if (line.Contains(":") && line.Contains("ID"))
                                        {
                                            ex2007it = new EMCStorageItem();
                                            string poolid = line.Split('=')[1].Trim();
                                            ex2007it.Id = poolid;
                                        }
                                        if (line.Contains("Name"))
                                        {
                                            string poolname = line.Split('=')[1].Trim();
                                            ex2007it.Name = poolname;
                                        }
                                        if (line.Contains("Health state"))
                                        {
                                            string hstate = line.Split('=')[1].Trim();
                                            ex2007it.HealthState = hstate;
                                            //add to list
                                            if (!item.Contains("Health details") && !ex2007.ContainsKey(ex2007it.Id))
                                            {
                                                ex2007.Add(ex2007it.Id, ex2007it);
                                            }
                                        }
                                        if (line.Contains("Health details"))
                                        {
                                            string hdetail = line.Split('=')[1].Trim();
                                            ex2007it.HealthDetail = hdetail;
                                            //add to list
                                            if (!ex2007.ContainsKey(ex2007it.Id))
                                            {
                                                ex2007.Add(ex2007it.Id, ex2007it);
                                            }
                                        }
                                    }
                                }
                            }

                            
                            // An empty Exchange 2007 list is information only, added as
                            // "noex2007found" with no report line.
                            if (ex2007.Count == 0)
                            {
                                ResultValue rv = new ResultValue(ResultState.Info);
                                result.addValue("noex2007found", rv);
                            }
                            else
                            {
                                bool isOK = false;
                                foreach (KeyValuePair<string, EMCStorageItem> item in ex2007)
                                {
                                    // Each Exchange 2007 resource that is not healthy sets Error
                                    // and adds an "ex2007statusbad" entry. "ex2007allgood" is
                                    // added only if none was found.
                                    if (!item.Value.HealthState.Contains("OK"))
                                    {
                                        isOK = true;
                                        result.State = ResultState.Error;
                                        ResultValue rv = new ResultValue(ResultState.Error);
                                        rv.addValue("id", item.Value.Id);
                                        rv.addValue("name", item.Value.Name);
                                        rv.addValue("hstate", item.Value.HealthState);
                                        rv.addValue("detail", item.Value.HealthDetail);
                                        result.addValue("ex2007statusbad", rv);
                                        resultText.AppendLine("   ---ERROR: Exchange 2007 storage " + item.Value.Id + " (" + item.Value.Name + " ) status is " + item.Value.HealthState);
                                        resultText.AppendLine("   ----------Detail: " + item.Value.HealthDetail);
                                    }


                                }
                                if (!isOK)
                                {
                                    ResultValue rv = new ResultValue(ResultState.OK);
                                    result.addValue("ex2007allgood", rv);
                                    resultText.AppendLine("   ---OK: All Exchange 2007 storages are OK");
                                }


                            }
                        }
                    }



                    //#################################################
                    //Exchange 2010 Worker for Storage System - using utility
                    //#################################################

                    //get output of storage utility 
                    string utilityoutput2010 = getOutputOfUemCLI(ip, user, password, "/stor/prov/exchange/2010/res show -detail");
                    // Exchange 2010 runs inside the same try as Exchange 2007, so an exception
                    // while parsing the 2007 output skips this query entirely and both are
                    // reported by the single catch below.
                    if (!isEmptyResponse(utilityoutput2010))
                    {
                        resultText.AppendLine();
                        //create headline on result page
                        ResultValue rvheader = new ResultValue(ResultState.Info);
                        result.addValue("ex2010header", rvheader);

                        if (String.IsNullOrEmpty(utilityoutput2010))
                        {
                            result.State = ResultState.Error;
                            ResultValue rv = new ResultValue(ResultState.Error);
                            result.addValue("noex2010info", rv);
                            resultText.AppendLine("   --ERROR: No exchange 2010 information was available");
                        }
                        else
                        {
                            // Parsed the same way as the Exchange 2007 resources, into a separate
                            // dictionary, so IDs that appear in both versions do not collide.
                            Dictionary<string, EMCStorageItem> ex2010 = new Dictionary<string, EMCStorageItem>();

                            string[] utilityoutputps = utilityoutput2010.Split(new string[] { "\n\n" }, StringSplitOptions.None);
                            foreach (string item in utilityoutputps)
                            {
                                string line = string.Empty;
                                EMCStorageItem ex2010it = new EMCStorageItem();
                                using (StringReader reader = new StringReader(item))
                                {
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        if (line.Contains(":") && line.Contains("ID"))
                                        {
                                            ex2010it = new EMCStorageItem();
                                            string poolid = line.Split('=')[1].Trim();
                                            ex2010it.Id = poolid;
                                        }
                                        if (line.Contains("Name"))
                                        {
                                            string poolname = line.Split('=')[1].Trim();
                                            ex2010it.Name = poolname;
                                        }
                                        if (line.Contains("Health state"))
                                        {
                                            string hstate = line.Split('=')[1].Trim();
                                            ex2010it.HealthState = hstate;
                                            //add to list
                                            if (!item.Contains("Health details") && !ex2010.ContainsKey(ex2010it.Id))
                                            {
                                                ex2010.Add(ex2010it.Id, ex2010it);
                                            }
                                        }
                                        if (line.Contains("Health details"))
                                        {
                                            string hdetail = line.Split('=')[1].Trim();
                                            ex2010it.HealthDetail = hdetail;
                                            //add to list
                                            if (!ex2010.ContainsKey(ex2010it.Id))
                                            {
                                                ex2010.Add(ex2010it.Id, ex2010it);
                                            }
                                        }
                                    }
                                }
                            }

                            
                            // An empty Exchange 2010 list adds "noex2010found" with Info state
                            // only.
                            if (ex2010.Count == 0)
                            {
                                ResultValue rv = new ResultValue(ResultState.Info);
                                result.addValue("noex2010found", rv);
                            }
                            else
                            {
                                bool isOK = false;
                                foreach (KeyValuePair<string, EMCStorageItem> item in ex2010)
                                {
                                    // Each Exchange 2010 resource whose state lacks "OK" adds an
                                    // "ex2010statusbad" entry and two report lines, and sets the
                                    // overall state to Error.
                                    if (!item.Value.HealthState.Contains("OK"))
                                    {
                                        isOK = true;
                                        result.State = ResultState.Error;
                                        ResultValue rv = new ResultValue(ResultState.Error);
                                        rv.addValue("id", item.Value.Id);
                                        rv.addValue("name", item.Value.Name);
                                        rv.addValue("hstate", item.Value.HealthState);
                                        rv.addValue("detail", item.Value.HealthDetail);
                                        result.addValue("ex2010statusbad", rv);
                                        resultText.AppendLine("   ---ERROR: Exchange 2010 storage " + item.Value.Id + " (" + item.Value.Name + " ) status is " + item.Value.HealthState);
                                        resultText.AppendLine("   ----------Detail: " + item.Value.HealthDetail);
                                    }


                                }
                                if (!isOK)
                                {
                                    ResultValue rv = new ResultValue(ResultState.OK);
                                    result.addValue("ex2010allgood", rv);
                                    resultText.AppendLine("   ---OK: All Exchange 2010 storages are OK");
                                }


                            }
                        }
                    }

                   

                }
                catch (Exception e)
                {
                    // Covers both Exchange versions, adding "noexinfo" with Error state; entries
                    // already added for either version stay in place.
                    log4.Error("EMCStorage , check exchange status", e);
                    result.State = ResultState.Error;
                    ResultValue rv = new ResultValue(ResultState.Error);
                    result.addValue("noexinfo", rv);
                    resultText.AppendLine("   --ERROR: No exchange information was available");
                }


                //#################################################
                //Node ISCSITarget Worker for Storage System - using utility
                //#################################################
                try
                {

                    // Unlike the resource areas above, the iSCSI area always adds its header and
                    // blank line before querying, so it always appears in the report.
                    resultText.AppendLine();
                    //create headline on result page
                    ResultValue rvheader = new ResultValue(ResultState.Info);
                    result.addValue("iscsiheader", rvheader);

                    //get output of storage utility 
                    string utilityoutput = getOutputOfUemCLI(ip, user, password, "/net/iscsi/node show");
                    // The node query is run without -detail. An empty answer sets Error and adds
                    // "noisciinfo", which is a different key from the "noiscsiinfo" that the catch
                    // below uses.
                    if (String.IsNullOrEmpty(utilityoutput))
                    {
                        result.State = ResultState.Error;
                        ResultValue rv = new ResultValue(ResultState.Error);
                        result.addValue("noisciinfo", rv);
                        resultText.AppendLine("   --ERROR: No isci node information was available");
                    }
                    else
                    {
                        //check if output indicates an error
                        string errorcheck = checkResultOfUemCLIForErrorCodes(utilityoutput);
                        if (errorcheck != String.Empty)
                        {
                            result.State = ResultState.Error;
                            ResultValue rv = new ResultValue(ResultState.Error);
                            rv.addValue("errormsg", errorcheck);
                            result.addValue("iscsiclierror", rv);
                        }
                        else
                        {

                            // Nodes are keyed by ID, and each holds only an ID, an alias and a
                            // health state.
                            Dictionary<string, EMCIscsiNode> isci = new Dictionary<string, EMCIscsiNode>();

                            string[] utilityoutputps = utilityoutput.Split(new string[] { "\n\n" }, StringSplitOptions.None);
                            foreach (string item in utilityoutputps)
                            {

                                using (StringReader reader = new StringReader(item))
                                {
                                    string line = string.Empty;
                                    EMCIscsiNode iscii = new EMCIscsiNode();
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        if (line.Contains(":") && line.Contains("ID"))
                                        {
                                            iscii = new EMCIscsiNode();
                                            string poolid = line.Split('=')[1].Trim();
                                            iscii.Id = poolid;
                                        }
                                        // Any line that contains "Alias" overwrites the node's
                                        // alias, so the last such line in a record wins.
                                        if (line.Contains("Alias"))
                                        {
                                            string poolname = line.Split('=')[1].Trim();
                                            iscii.Alias = poolname;
                                        }
                                        // The node is stored only when its block contains no
                                        // "Health details" text. No branch here handles a details
                                        // line, so a block with that text adds no nodes, and if
                                        // that holds for every block, the area reports
                                        // "noiscsifound".
                                        if (line.Contains("Health state"))
                                        {
                                            string hstate = line.Split('=')[1].Trim();
                                            iscii.HealthState = hstate;
                                            //add to list
                                            if (!item.Contains("Health details") && !isci.ContainsKey(iscii.Id))
                                            {
                                                isci.Add(iscii.Id, iscii);
                                            }
                                        }
                                  
                                    }
                                }
                            }

                           

                            // No stored nodes is information only: "noiscsifound" is added and no
                            // report line is written.
                            if (isci.Count == 0)
                            {
                                ResultValue rv = new ResultValue(ResultState.Info);
                                result.addValue("noiscsifound", rv);
                            }
                            else
                            {
                                bool isOK = false;
                                foreach (KeyValuePair<string, EMCIscsiNode> item in isci)
                                {
                                    // An unhealthy node adds an "iscsinodestatusbad" entry with
                                    // ID, alias and state. Unlike the resource areas, no detail
                                    // line is written, because details are never parsed for nodes.
                                    if (!item.Value.HealthState.Contains("OK"))
                                    {
                                        result.State = ResultState.Error;
                                        isOK = true;
                                        ResultValue rv = new ResultValue(ResultState.Error);
                                        rv.addValue("id", item.Value.Id);
                                        rv.addValue("alias", item.Value.Alias);
                                        rv.addValue("hstate", item.Value.HealthState);
                                        result.addValue("iscsinodestatusbad", rv);
                                        resultText.AppendLine("   ---ERROR: isci node " + item.Value.Id + " (" + item.Value.Alias + " ) status is " + item.Value.HealthState);
                                    }


                                }
                                if (!isOK)
                                {
                                    ResultValue rv = new ResultValue(ResultState.OK);
                                    result.addValue("iscsiallgood", rv);
                                    resultText.AppendLine("   ---OK: All isci nodes are OK");
                                }


                            }
                        }

                    }

                    

                }
                catch (Exception e)
                {
                    log4.Error("EMCStorage , check isci  status", e);
                    result.State = ResultState.Error;
                    ResultValue rv = new ResultValue(ResultState.Error);
                    result.addValue("noiscsiinfo", rv);
                    resultText.AppendLine("   --ERROR: No isci node information was available");
                }


                //#################################################
                //IO Module Worker for Storage System - using utility
                //#################################################
                try
                {

                    // The IO module area also always adds its header and blank line, and queries
                    // the modules without -detail.
                    resultText.AppendLine();
                    //create headline on result page
                    ResultValue rvheader = new ResultValue(ResultState.Info);
                    result.addValue("iomoduleheader", rvheader);

                    //get output of storage utility 
                    string utilityoutput = getOutputOfUemCLI(ip, user, password, "/env/iomodule show");
                    // An empty answer sets Error and adds "noiomoduleinfo", while the catch below
                    // uses "noiomodinfo" for exceptions.
                    if (String.IsNullOrEmpty(utilityoutput))
                    {
                        result.State = ResultState.Error;
                        ResultValue rv = new ResultValue(ResultState.Error);
                        result.addValue("noiomoduleinfo", rv);
                        resultText.AppendLine("   --ERROR: No io module information was available");
                    }
                    else
                    {
                        //check if output indicates an error
                        string errorcheck = checkResultOfUemCLIForErrorCodes(utilityoutput);
                        if (errorcheck != String.Empty)
                        {
                            result.State = ResultState.Error;
                            ResultValue rv = new ResultValue(ResultState.Error);
                            rv.addValue("errormsg", errorcheck);
                            result.addValue("iomoduleclierror", rv);
                        }
                        else
                        {
                            // Modules are keyed by ID and hold an ID, a slot and a health state.
                            Dictionary<string, EMCIoModule> iomodule = new Dictionary<string, EMCIoModule>();

                            string[] utilityoutputps = utilityoutput.Split(new string[] { "\n\n" }, StringSplitOptions.None);
                            foreach (string item in utilityoutputps)
                            {

                                using (StringReader reader = new StringReader(item))
                                {
                                    string line = string.Empty;
                                    EMCIoModule iomdl = new EMCIoModule();
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        if (line.Contains(":") && line.Contains("ID"))
                                        {
                                            iomdl = new EMCIoModule();
                                            string poolid = line.Split('=')[1].Trim();
                                            iomdl.Id = poolid;
                                        }
                                        // Any line that contains "Slot" overwrites the slot value,
                                        // so the last such line in a record wins.
                                        if (line.Contains("Slot"))
                                        {
                                            string poolslot = line.Split('=')[1].Trim();
                                            iomdl.Slot = poolslot;
                                        }
                                        // The same rule as for iSCSI nodes: the module is stored
                                        // only when its block has no "Health details" text, and no
                                        // details line is handled, so such a block adds no
                                        // modules.
                                        if (line.Contains("Health state"))
                                        {
                                            string hstate = line.Split('=')[1].Trim();
                                            iomdl.HealthState = hstate;
                                            //add to list
                                            if (!item.Contains("Health details") && !iomodule.ContainsKey(iomdl.Id))
                                            {
                                                iomodule.Add(iomdl.Id, iomdl);
                                            }
                                        }
                                     
                                    }
                                }
                            }


                            

                            // No stored modules adds "noiomodufound" with Info state and no report
                            // line.
                            if (iomodule.Count == 0)
                            {
                                ResultValue rv = new ResultValue(ResultState.Info);
                                result.addValue("noiomodufound", rv);
                            }
                            else
                            {
                                bool isOK = false;
                                foreach (KeyValuePair<string, EMCIoModule> item in iomodule)
                                {
                                    if (!item.Value.HealthState.Contains("OK"))
                                    {
                                        result.State = ResultState.Error;
                                        isOK = true;
                                        ResultValue rv = new ResultValue(ResultState.Error);
                                        rv.addValue("id", item.Value.Id);
                                        // The module's Slot value is stored under the key "alias",
                                        // and the report line shows the slot in brackets after the
                                        // ID.
                                        rv.addValue("alias", item.Value.Slot);
                                        rv.addValue("hstate", item.Value.HealthState);
                                        result.addValue("iomodstatusbad", rv);
                                        resultText.AppendLine("   ---ERROR: io module " + item.Value.Id + " (" + item.Value.Slot + " ) status is " + item.Value.HealthState);
                                    }


                                }
                                if (!isOK)
                                {
                                    ResultValue rv = new ResultValue(ResultState.OK);
                                    result.addValue("iomodallgood", rv);
                                    resultText.AppendLine("   ---OK: All io modules are OK");
                                }


                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception here sets Error, adds "noiomodinfo" and writes the IO module
                    // unavailable line.
                    log4.Error("EMCStorage , check io module  status", e);
                    result.State = ResultState.Error;
                    ResultValue rv = new ResultValue(ResultState.Error);
                    result.addValue("noiomodinfo", rv);
                    resultText.AppendLine("   --ERROR: No io module information was available");
                }


                //#################################################
                //Network Port Worker for Storage System - using utility
                //#################################################
                try
                {

                    // The network port area always adds its header and queries the ports with
                    // -detail.
                    resultText.AppendLine();
                    //create headline on result page
                    ResultValue rvheader = new ResultValue(ResultState.Info);
                    result.addValue("networkheader", rvheader);

                    //get output of storage utility 
                    string utilityoutput = getOutputOfUemCLI(ip, user, password, "/net/port show -detail");
                    // An empty answer adds "nonetworkinfo" with Error, the same key the catch
                    // below uses.
                    if (string.IsNullOrEmpty(utilityoutput))
                    {
                        result.State = ResultState.Error;
                        ResultValue rv = new ResultValue(ResultState.Error);
                        result.addValue("nonetworkinfo", rv);
                        resultText.AppendLine("   --ERROR: No network information was available");
                    }
                    else
                    {
                        //check if output indicates an error
                        string errorcheck = checkResultOfUemCLIForErrorCodes(utilityoutput);
                        if (errorcheck != String.Empty)
                        {
                            result.State = ResultState.Error;
                            ResultValue rv = new ResultValue(ResultState.Error);
                            rv.addValue("errormsg", errorcheck);
                            result.addValue("networkclierror", rv);
                        }
                        else
                        {
                            // Ports are keyed by ID and hold a health state, health details and an
                            // operational state.
                            Dictionary<string, EMCNetworkPort> network = new Dictionary<string, EMCNetworkPort>();

                            string[] utilityoutputps = utilityoutput.Split(new string[] { "\n\n" }, StringSplitOptions.None);
                            foreach (string item in utilityoutputps)
                            {

                                using (StringReader reader = new StringReader(item))
                                {
                                    string line = string.Empty;
                                    EMCNetworkPort network1 = new EMCNetworkPort();
                                    while ((line = reader.ReadLine()) != null)
                                    {
                                        if (line.Contains(":") && line.Contains("ID"))
                                        {
                                            network1 = new EMCNetworkPort();
                                            string poolid = line.Split('=')[1].Trim();
                                            network1.Id = poolid;
                                        }
                                      
                                        // Health state and details are only recorded on these
                                        // lines; storing a port happens at its operational status
                                        // line instead.
                                        if (line.Contains("Health state"))
                                        {
                                            string hstate = line.Split('=')[1].Trim();
                                            network1.HealthState = hstate;
                                        }
                                        if (line.Contains("Health details"))
                                        {
                                            string hdetail = line.Split('=')[1].Trim();
                                            network1.HealthDetail = hdetail;
                                        }

                                        // A port is stored only when its record has an
                                        // "Operational status" line, and that is the only place
                                        // ports are stored. A port whose record has no such line
                                        // is never checked. Fields read after this line still
                                        // reach the stored object.
                                        if (line.Contains("Operational status"))
                                        {
                                            string op = line.Split('=')[1].Trim();
                                            network1.OperationalState = op;
                                            //add to list
                                            if (!network.ContainsKey(network1.Id))
                                            {
                                                network.Add(network1.Id, network1);
                                            }
                                        }
                                    }
                                }
                            }

                            
                            if (network.Count == 0)
                            {
                                ResultValue rv = new ResultValue(ResultState.Info);
                                result.addValue("nonetworkfound", rv);
                            }
                            else
                            {
                                bool isOK = false;
                                foreach (KeyValuePair<string, EMCNetworkPort> item in network)
                                {
                                    // A port fails when either its health state or its operational
                                    // state lacks "OK". If a stored port had no Health state line,
                                    // HealthState is null, Contains throws, and the whole area
                                    // falls into its catch.
                                    if (!item.Value.HealthState.Contains("OK") ||
                                        !item.Value.OperationalState.Contains("OK"))
                                    {
                                        // Each failing port adds a "networkstatusbad" entry with
                                        // all three values. The report shows the health state on
                                        // the first line and the operational state on its own line
                                        // below it.
                                        result.State = ResultState.Error;
                                        isOK = true;
                                        ResultValue rv = new ResultValue(ResultState.Error);
                                        rv.addValue("id", item.Value.Id);
                                        rv.addValue("operstate", item.Value.OperationalState);
                                        rv.addValue("hstate", item.Value.HealthState);
                                        rv.addValue("detail", item.Value.HealthDetail);
                                        result.addValue("networkstatusbad", rv);
                                        resultText.AppendLine("   ---ERROR: Network port " + item.Value.Id + " status is " + item.Value.HealthState);
                                        resultText.AppendLine("   ----------Operational State: " + item.Value.OperationalState);
                                        resultText.AppendLine("   ----------Detail: " + item.Value.HealthDetail);
                                    }


                                }
                                if (!isOK)
                                {
                                    ResultValue rv = new ResultValue(ResultState.OK);
                                    result.addValue("networkallgood", rv);
                                    resultText.AppendLine("   ---OK: All network ports are OK");
                                }


                            }
                        }
                    }

                   

                }
                catch (Exception e)
                {
                    // An exception here adds "nonetworkinfo" with Error, after any port entries
                    // that were already added.
                    log4.Error("EMCStorage , check network  status", e);
                    result.State = ResultState.Error;
                    ResultValue rv = new ResultValue(ResultState.Error);
                    result.addValue("nonetworkinfo", rv);
                    resultText.AppendLine("   --ERROR: No network information was available");
                }


            }



            // Replaces any message the Result already held with the full report. This runs even
            // when the ping failed and no area ran.
            result.Message = resultText.ToString();

            // Returns the same object that was passed in, now holding the final state, every
            // finding entry and the message.
            return result;
        }


        /// <summary>
        /// Prüft das Outputergebnis von uemcli.exe auf mögliche Fehlercodes
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private string checkResultOfUemCLIForErrorCodes(string result)
        {
            // Searches the whole output for four fixed codes, in a fixed order, and returns the
            // message for the first one found. Two of the codes share the same message. An empty
            // string means no known code was found. Callers only pass output they have already
            // checked to be non-empty.
            string checkstring = string.Empty;

            if (result.Contains("0x1000300")) { checkstring = "Could not execute given command"; }
            else if (result.Contains("0x1000017")) { checkstring = "Could not execute given command"; }
            else if (result.Contains("0x6000001")) { checkstring = "Could not connect, access denied"; }
            else if (result.Contains("0x100000a")) { checkstring = "Could not connect to storage server because timeout has occured"; }


            // Because the test is a plain substring search, a code that appears anywhere in the
            // output, even inside a data field, is treated as an error.
            return checkstring;
        }

        /// <summary>
        /// Wenn die Datenabfragen leer sind, bedeutet dies nicht gleich das keine Daten gefunden wurden.
        /// hier ist "HTTPS connection" unnötig und dieser Wert wird als einziger gesendet.
        /// Dann gibt es aber wirklich keine Daten (1 item)   -Offline Modus der vSphere Webseite
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        private bool isEmptyResponse(string rsp)
        {
            // Starts at true, so output without the "HTTPS connection" marker is treated as empty
            // and the calling area is skipped.
            bool emptyResp = true;

            try
            {
                // For null input, Contains throws. The empty catch below swallows that, and the
                // method returns true.
                if (rsp.Contains("HTTPS connection"))
                {
                    //remove till "HTTPS connection"
                    rsp = rsp.Remove(0, rsp.IndexOf("HTTPS connection"));

                    // Everything before the first marker is cut off, then every occurrence of the
                    // marker is removed and the rest is trimmed. For example, "HTTPS
                    // connection\n\n" becomes "", giving true, while "HTTPS connection\n1: ID = x"
                    // keeps "1: ID = x", giving false.
                    rsp = rsp.Replace("HTTPS connection", "").Trim();

                    // Trim removes line breaks and spaces, so output made only of the marker and
                    // blank lines still counts as empty.
                    if (rsp == string.Empty)
                    {
                        emptyResp = true;
                    }
                    else
                    {
                        emptyResp = false;
                    }

                }
            }
            catch (Exception) { }



            // The result is false only when the marker was found and some non-blank text remained
            // after it.
            return emptyResp;
        }


        /// <summary>
        /// Returns the text between the first '(' and the next ')'. For example, "abc (12.5G)"
        /// gives "12.5G". With no '(', IndexOf returns -1, so the substring starts at index 0.
        /// Then, with no ')', Remove(-1) throws, and the input is returned unchanged. The same
        /// happens when there is a '(' but no ')' after it.
        /// </summary>
        private string removeBytesFromRawSpaceString(string spaceString)
        {
            string rawsp = spaceString;
            try
            {
                // Adding one to the index of '(' drops the bracket itself. When there is no '(' at
                // all, this becomes 0 and keeps the whole string.
                rawsp = rawsp.Substring(rawsp.IndexOf("(") + 1);
                // Cuts from the first ')' that follows the opening bracket to the end, which
                // removes the closing bracket and any text after it.
                rawsp = rawsp.Remove(rawsp.IndexOf(")"));
            }
            catch (Exception)
            {
                // Any failure, including a null input, returns the caller's string as it was, so
                // report lines never fail because of an odd space value.
                return spaceString;
            }

            return rawsp;
        }



        /// <summary>
        /// Führt das Utility aus und liefert den std output zurück
        /// </summary>
        /// <param name="ip">Utility Argument</param>
        /// <param name="user">Utility Argument</param>
        /// <param name="pass">Utility Argument</param>
        /// <param name="arguments">Utility Argument</param>
        /// <returns>std output</returns>
        private string getOutputOfUemCLI(string ip, string user, string pass, string arguments)
        {
            // Stays empty when starting or reading the process throws, so callers see "" both when
            // the utility printed nothing and when it could not be run.
            string output = String.Empty;

            try
            {
                Process process = new Process();

                // The device address, user and password are each quoted with quoteArgument, so
                // spaces or quotes in them stay within one argument. The command text is added
                // unquoted, so its path and flags arrive as separate arguments. "uemcli.exe" is
                // found by the normal executable search, since no path is given.
                ProcessStartInfo startInfo = new ProcessStartInfo("uemcli.exe", "-d " + quoteArgument(ip) + " -u " + quoteArgument(user) + " -p " + quoteArgument(pass) + " "
                        + arguments);
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                // UseShellExecute must be false for RedirectStandardOutput to work. Only standard
                // output is captured; standard error is not redirected, so its text never reaches
                // the error-code check.
                startInfo.UseShellExecute = false;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                process.StartInfo = startInfo;
                process.Start();

                // Reading starts before the wait, so the output pipe keeps being drained while the
                // process runs. A child that fills the pipe buffer would otherwise block on
                // writing and never exit within the wait.
                var readTask = process.StandardOutput.ReadToEndAsync();

                //Warte bis zu 5 Sekunden auf die Antwort 
                if (!process.WaitForExit(5 * 1000))
                {
                    // Kill throws InvalidOperationException if the process has already exited
                    // between the timed-out wait and this call. That case is ignored, because the
                    // output is still read below.
                    try { process.Kill(); } catch (InvalidOperationException) { }
                }
                                
                // Blocks until the output stream ends, which happens when the process exits or is
                // killed. Output printed before a kill is still returned, so a timed-out run can
                // yield partial text.
                output = readTask.Result;
            }
            catch (Exception e)
            {
                // Only the command text is written to the log together with the exception; the
                // address, user and password are not included in the message.
                log4.Error("EMCStorage , get utility output, arguments" + arguments, e);
            }



            return output;
        }


        /// <summary>
        /// Quotes a single command line argument so that spaces and quotes stay inside it
        /// </summary>
        private static string quoteArgument(string value)
        {
            // Builds one argument in the Windows command-line form that Process passes on: wrapped
            // in double quotes, with embedded quotes and the backslashes before them escaped, so
            // the child process reads back the exact original text.
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            // A null value is treated as empty and comes out as "", two quote characters.
            foreach (char ch in value ?? string.Empty)
            {
                // Backslashes are only counted at first, because how many to write depends on what
                // follows: a quote, another character, or the end of the string.
                if (ch == '\\') { backslashes++; continue; }
                // Before a quote, the pending backslashes are doubled and one more is added to
                // escape the quote itself. For example, a\"b becomes a\\\"b inside the quotes.
                // Before any other character, the count is written unchanged; for example, C:\dir
                // keeps its single backslash.
                quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                quoted.Append(ch);
            }
            // Trailing backslashes are doubled so they cannot escape the closing quote. For
            // example, C:\dir\ becomes "C:\dir\\", which the child process reads back as C:\dir\.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

    }
}
