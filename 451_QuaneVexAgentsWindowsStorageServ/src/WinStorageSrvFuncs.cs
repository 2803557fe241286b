/*
 * Runs an embedded PowerShell script through a container link and turns its JSON output into a
 * health result for Windows storage, covering storage subsystems, storage pools, physical disks
 * and virtual disks. getWinStorageSrvHealth enqueues the script, waits for it and checks the
 * output for script errors. It then walks each JSON array in a fixed order, adds one summary
 * ResultValue per category and appends lines to a text report that becomes the result message.
 * getStorages runs a second embedded script directly and returns name-to-status pairs for one
 * category, and getUsedItemsList splits the selection strings into the filter lists. The report
 * builder, the three filter lists and the empty-output counter are instance fields, so their
 * values carry from one call to the next and are shared by all calls on one instance.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.WindowsStorageServerAgent
{
    /// <summary>
    /// The instance keeps state between calls: emptyCount decides whether an empty script output
    /// yields Pending or is evaluated. Both public methods replace oldMessage, so interleaved calls
    /// on one instance would mix their report text.
    /// </summary>
    class WinStorageSrvFuncs
    {
        /// <summary>
        /// One logger is shared by all instances; it gets a debug entry for wait timeouts and error
        /// entries for failed runs and parsing exceptions.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WindowsStorageServerAgent));

        /// <summary>
        /// Report text for the current call. getWinStorageSrvHealth replaces it at the start and
        /// copies it into result.Message at the end; getStorages overwrites it with the builder
        /// returned by getErrorMsg.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();
        
        /// <summary>
        /// Filters rebuilt on every health call; an empty list means every item of that kind is
        /// checked. Pools match by name or poolID, physical and virtual disks by name only, using
        /// exact, case-sensitive List.Contains.
        /// </summary>
        List<string> chosenPools = new List<string>();
        List<string> chosenPhys = new List<string>();
        List<string> chosenVirt = new List<string>();

        /// <summary>
        /// Separator between selected items in the used* strings; getUsedItemsList splits on it.
        /// </summary>
        private const string SPLIT_STRING = "|,|";
        /// <summary>
        /// Joins a pool name and its poolID into one dictionary key in getStorages, because the
        /// name alone may repeat.
        /// </summary>
        private const string SPLIT_POOL_STRING = "||";


        /// <summary>
        /// Counts consecutive empty script outputs across calls. At 0 an empty output makes the
        /// call return Pending; from 1 on, the empty output is passed on to getErrorMsg and
        /// parsing. Any non-empty output resets it to 0.
        /// </summary>
        private int emptyCount = 0;
        /// <summary>
        /// get the storage health of a windows storage server
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="link"></param>
        /// <returns></returns>
        public Result getWinStorageSrvHealth ( bool checkPrime, string usedPools, string usedPhysical, string usedVirtual, bool deactivateStorageCheck, int interval, string guid, IContainerLink link, Result result )
        {

            // A new builder per call keeps the previous run's report out of this one; the header
            // lines are written before anything else.
            oldMessage = new StringBuilder ( );
            oldMessage.AppendLine ( "Windows Storage Overview" );
            oldMessage.AppendLine ( "---------------------------------------------" );

            // The outer try catches exceptions raised before the inner try starts, such as while
            // loading the script, splitting the selections or enqueueing. It reports them the same
            // way as parsing failures, with psProcessErr.
            try
            {
                
                // MeasurementValues with unit NONE is created only when the caller passed none, so
                // existing values are kept.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new DataTypes.Agents.MeasurementValues(DataTypes.Enums.MeasurementUnit.NONE);
                }
                
                //split the given pool ids
                if (usedPools != string.Empty)
                    chosenPools = getUsedItemsList(usedPools);
                else
                    chosenPools = new List<string>();

                //split the given physical ids
                if (usedPhysical != string.Empty)
                    chosenPhys = getUsedItemsList(usedPhysical);
                else
                    chosenPhys = new List<string>();

                //split the given ids
                if (usedVirtual != string.Empty)
                    chosenVirt = getUsedItemsList(usedVirtual);
                else
                    chosenVirt = new List<string>();



                // Loads the health script from the assembly's manifest resources as bytes; these
                // bytes are what EnqueuePowerShell receives.
                byte[] scriptLocal = StreamTools.
                convertStreamToByteArray(Assembly.GetExecutingAssembly().
                GetManifestResourceStream("QuaneVex.Agents.WindowsStorageServerAgent.WindowsStorageServer.ps1"));


                //create dictionary of given local vars
                Dictionary<string, object> localVars = new Dictionary<string, object>();
                // Only UseRemote is set on the init arguments. localVars carries the single script
                // variable primordial, 1 when checkPrime is true and 0 otherwise.
                PSInitArgs initArg1 = new PSInitArgs();
                initArg1.UseRemote = 0;
                //Pass args direct in local variables as Integer
                if (checkPrime)
                    localVars.Add("primordial", 1);
                else
                    localVars.Add("primordial", 0);



                // psRes brings a fresh wait event and a 4-minute timeout into EnqueuePowerShell.
                // The returned object replaces it, and its CurrentState decides which branch below
                // runs.
                PSResult psRes = new PSResult();
                psRes.WaitEvent = new ManualResetEvent(false);
                psRes.TimeoutInMinutes = 4;
                psRes = link.EnqueuePowerShell(guid, scriptLocal, localVars, initArg1, ShellType.Default, psRes);

                // A recall state ends the call at once with Pending. result.Message is not set on
                // this path, so the report text built so far is dropped.
                if (psRes.CurrentState == QueueStatus.recall)
                {
                    result.State = ResultState.Pending;
                    return result;
                }
                
                // All evaluation of the script output, including the timeout branch, sits inside
                // this waiting branch. If EnqueuePowerShell returns any other state, the method
                // goes straight to setting the message, which then holds only the header.
                if (psRes.CurrentState == QueueStatus.waiting)
                {
                    // Blocks the calling thread for up to 1,200,000 ms, that is 20 minutes, until
                    // the event is signalled; the true argument exits the synchronization context
                    // before waiting. If the wait runs out, the state is forced to timeout so the
                    // next check reports it.
                    if (!psRes.WaitEvent.WaitOne(1200000, true))
                    {
                        log4.Debug(" Timeout waitOne");
                        psRes.CurrentState = QueueStatus.timeout;
                    }


                // A timeout, whether reported by the link or set by the wait above, gives an Error
                // result with the timeOutScript value and a hint line in the report; no JSON is
                // read.
                if (psRes.CurrentState == QueueStatus.timeout)
                {
                    result.State = ResultState.Error;
                    log4.Error("WindowsStorageServer, PowerShell result is: " + psRes.CurrentState);
                    oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                    result.addValue("timeOutScript", new ResultValue(ResultState.Error));
                }
                else
                {


                    string jsonString = psRes.Result;
                    //check if data is empty, on the first time return pending and retry once
                    if (string.IsNullOrEmpty(jsonString))
                    {
                        // First empty output in a row: the run is reported as Pending so the next
                        // call retries, and the message is left untouched. A second consecutive
                        // empty output only increments the counter and falls through to
                        // evaluation.
                        if (emptyCount == 0)
                        {
                            emptyCount++;
                            result.State = ResultState.Pending;
                            return result;
                        }

                        emptyCount++;
                    }
                    else
                        emptyCount = 0;

                    // getErrorMsg returns an object array with the result at index 0 and the
                    // report builder at index 1. Both replace the local references, so later
                    // appends go to whichever builder it returned.
                    var endResults = PScriptFuncs.getErrorMsg(jsonString, result, oldMessage);
                    result = (Result)endResults[0];
                    oldMessage = (StringBuilder)endResults[1];

                    // Parsing happens only when the state is still OK after the error check;
                    // otherwise the result and report from getErrorMsg are returned as they are.
                    if (result.State == ResultState.OK)
                    {

                        // The inner catch covers the conversion and every per-item parse below. A
                        // missing key, a null value or a number that Double.Parse rejects aborts
                        // the remaining categories, but entries already added to result stay.
                        try
                        {
                            //convert the result string into a powershell object
                            SimplePSObject powerOut = PowerShellAPI.convertJSONToSimpleObject(jsonString);



                            //if the converted object is valid, do the following
                            if (result.State == ResultState.OK)
                            {
                                // A null conversion result gives Error with exPSError and skips
                                // all four categories.
                                if (powerOut == null)
                                {
                                    result.State = ResultState.Error;
                                    result.addValue("exPSError", new ResultValue(ResultState.Error));
                                    oldMessage.AppendLine("--No information via powershell available!!");
                                }

                                else
                                {


                                    // extraData is serialised back to JSON and parsed into a
                                    // JObject so the arrays can be read by key: subsystems, Pools,
                                    // Physicals and Virtual. A key that exists but does not hold
                                    // an array makes the cast throw into the inner catch.
                                    var json_data = Newtonsoft.Json.Linq.JObject.Parse(powerOut.extraData.ToJsonString());
                                    var subsystems = (JArray)json_data["subsystems"];

                                    // Subsystems are optional: a missing or empty array adds
                                    // neither a section nor an error, unlike pools and physical
                                    // disks.
                                    if (subsystems != null)
                                    {
                                        if (subsystems.Count > 0)
                                        {
                                            oldMessage.AppendLine();
                                            oldMessage.AppendLine("Storage Subsystem Overview");
                                            oldMessage.AppendLine("---------------------------------");


                                            List<ResultValue> subsys = new List<ResultValue>();

                                            // fine counts the subsystems whose health and
                                            // operational status both passed.
                                            int fine = 0;

                                            foreach (JToken subsy in subsystems)

                                            {


                                                JObject subsyObj = (JObject)subsy;

                                                // The dynamic access reads the JValue's Value. A
                                                // missing key yields null, the member access on it
                                                // throws, and processing ends in the inner catch.
                                                string name = ((dynamic)subsyObj["name"]).Value.ToString();
                                                string opStateStr = ((dynamic)subsyObj["status"]).Value.ToString();
                                                string healthStr = ((dynamic)subsyObj["health"]).Value.ToString();


                                                ResultValue subsyValue = new ResultValue(ResultState.Info);


                                                oldMessage.AppendLine("--Check on Storage subsystem " + name);



                                                bool isErr = false;
                                                // Health passes only when it equals healthy,
                                                // ignoring case. Any other text, including an empty
                                                // one, marks both the subsystem and the whole result
                                                // as Error.
                                                if (!healthStr.ToLower().Equals("healthy"))
                                                {
                                                    result.State = ResultState.Error;
                                                    subsyValue.addValue("healthState", ResultState.Error);
                                                    oldMessage.AppendLine("------ERROR:     Health is " + healthStr);
                                                    isErr = true;
                                                }
                                                else
                                                {
                                                    subsyValue.addValue("healthState", ResultState.OK);
                                                    oldMessage.AppendLine("------OK:     Health is " + healthStr);

                                                }

                                                // Operational status passes only when it equals ok,
                                                // ignoring case. Both checks always run, so the
                                                // report lists every failing field of a subsystem.
                                                if (!opStateStr.ToLower().Equals("ok"))
                                                {
                                                    result.State = ResultState.Error;
                                                    subsyValue.addValue("opState", ResultState.Error);
                                                    oldMessage.AppendLine("------ERROR:     Operational status is " + (opStateStr));
                                                    isErr = true;
                                                }
                                                else
                                                {
                                                    subsyValue.addValue("opState", ResultState.OK);
                                                    oldMessage.AppendLine("------OK:     Operational status is " + opStateStr);
                                                }



                                                // The raw texts are stored beside the pass/fail
                                                // states, so each per-item value carries both.
                                                subsyValue.addValue("name", name);
                                                subsyValue.addValue("opStateStr", opStateStr.ToString());
                                                subsyValue.addValue("healthStr", healthStr.ToString());

                                                if (!isErr) fine++;

                                                subsys.Add(subsyValue);


                                            }

                                            //write summarized collection to own result value and add it to results
                                            if (subsys.Count > 0)
                                            {
                                                // Every subsystem adds exactly one entry in the loop
                                                // above, so this holds whenever the loop ran.
                                                ResultValue storOVVal = null;
                                                // Example: three subsystems, one reporting Warning
                                                // health, give fine 2 against subsys.Count 3. The
                                                // summary and the whole result then become Error;
                                                // with all three passing, the summary is OK.
                                                if (fine != subsys.Count)
                                                {
                                                    result.State = ResultState.Error;
                                                    storOVVal = new ResultValue(ResultState.Error);
                                                }
                                                else
                                                {
                                                    storOVVal = new ResultValue(ResultState.OK);
                                                }

                                                // The summary stores the pass count as succCnt, then
                                                // each item under the repeated key items, in JSON
                                                // order.
                                                storOVVal.addValue("succCnt", fine);

                                                subsys.ForEach(delegate (ResultValue item)
                                                {
                                                    storOVVal.addValue("items", item);
                                                });

                                                result.addValue("subsystems", storOVVal);
                                            }
                                        }
                                    }

                                    // Unlike subsystems, a missing or empty Pools array counts as
                                    // an error; it is reported after the loop through the error
                                    // flag.
                                    var pools = (JArray)json_data["Pools"];

                                    oldMessage.AppendLine();
                                    oldMessage.AppendLine("Storage Pool Overview");
                                    oldMessage.AppendLine("---------------------------------");

                                    // error marks only an absent or empty array. If the filter
                                    // excludes every pool, error stays false and neither poolInfo
                                    // nor noPool is added.
                                    bool error = false;

                                    if (pools == null)
                                        error = true;
                                    else if (pools.Count == 0)
                                        error = true;


                                    if (!error)
                                    {


                                        List<ResultValue> poolMaps = new List<ResultValue>();

                                        int cnt = 0;

                                        foreach (JToken pool in pools)

                                        {
                                            JObject poo = (JObject)pool;

                                            // poolID and name are read before filtering because
                                            // either may match a chosen entry. Status, sizes and
                                            // percentage are read only for kept pools, so bad
                                            // values in skipped pools raise no exception.
                                            string poolID = ((dynamic)poo["poolID"]).Value.ToString();
                                            string name = ((dynamic)poo["name"]).Value.ToString();
                                            //skip pool if it is not selected by user
                                            if (chosenPools.Count > 0)
                                            {
                                                // A pool is kept when the list holds its exact name
                                                // or its exact poolID.
                                                if (!chosenPools.Contains(name) && !chosenPools.Contains(poolID))
                                                    continue;
                                            }
                                            string poolStatus = ((dynamic)poo["status"]).Value.ToString();
                                            // allSize and size are parsed with the current culture
                                            // and without the separator swap applied to
                                            // percentUsed.
                                            double poolAllSize = Double.Parse(((dynamic)poo["allSize"]).Value.ToString());
                                            double poolSize = Double.Parse(((dynamic)poo["size"]).Value.ToString());
                                            string percUsed = ((dynamic)poo["percentUsed"]).Value.ToString();
                                            // Swapping the dot for the current culture's decimal
                                            // separator lets Double.Parse read the value. Example:
                                            // 87.46 on a culture that uses a comma becomes 87,46,
                                            // parses to 87.46 and rounds to 87.5.
                                            if (percUsed.Contains("."))
                                            {
                                                percUsed = percUsed.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                            }
                                            double poolPerc = Math.Round(Double.Parse(percUsed), 1);



                                            ResultValue poolValue = new ResultValue(ResultState.Info);

                                            // isErr collects status and space failures for this
                                            // pool; cnt counts only pools with neither.
                                            bool isErr = false;

                                            oldMessage.AppendLine("--Check on pool " + name + " | " + poolID);

                                            // Status passes only when it equals ok, ignoring case;
                                            // the raw text is stored as poolStateStr in both
                                            // branches.
                                            if (!poolStatus.ToLower().Equals("ok"))
                                            {
                                                result.State = ResultState.Error;
                                                poolValue.addValue("poolStateStr", poolStatus);
                                                poolValue.addValue("poolState", ResultState.Error);
                                                isErr = true;
                                                oldMessage.AppendLine("------ERROR:     Status is " + poolStatus);
                                            }
                                            else
                                            {
                                                poolValue.addValue("poolStateStr", poolStatus);
                                                poolValue.addValue("poolState", ResultState.OK);
                                                oldMessage.AppendLine("------OK:     Status is " + poolStatus);
                                            }

                                            poolValue.addValue("name", name);
                                            poolValue.addValue("poolID", poolID);

                                            // Divides by 1024 three times and rounds to one
                                            // decimal; for byte counts, 536870912000 becomes 500.
                                            // The report labels these values GB.
                                            poolAllSize = Math.Round((poolAllSize / 1024 / 1024 / 1024), 1);
                                            poolSize = Math.Round((poolSize / 1024 / 1024 / 1024), 1);

                                            // A pool whose name contains primordial, in any case,
                                            // gets only an Info space state, whatever its
                                            // percentage.
                                            if (name.ToLower().Contains("primordial"))
                                            {
                                                oldMessage.AppendLine("------INFO:     " + poolPerc.ToString() + " % used space (  " + poolAllSize.ToString() + " of " + poolSize.ToString() + " GB )");
                                                poolValue.addValue("spaceState", ResultState.Info);
                                            }
                                            else if (poolPerc > 90)
                                            {
                                                // For other pools the limit is strictly above 90
                                                // percent after rounding: 90.0 passes, 90.1 fails.
                                                // deactivateStorageCheck turns that failure into an
                                                // Info line and keeps the pool out of the error
                                                // count.
                                                if (deactivateStorageCheck)
                                                {
                                                    oldMessage.AppendLine("------INFO:     " + poolPerc.ToString() + " % used space (  " + poolAllSize.ToString() + " of " + poolSize.ToString() + " GB )");
                                                    poolValue.addValue("spaceState", ResultState.Info);
                                                }
                                                else
                                                {
                                                    oldMessage.AppendLine("------ERROR:     " + poolPerc.ToString() + " % used space (  " + poolAllSize.ToString() + " of " + poolSize.ToString() + " GB )");
                                                    result.State = ResultState.Error;
                                                    poolValue.addValue("spaceState", ResultState.Error);
                                                    isErr = true;
                                                }
                                            }
                                            else
                                            {
                                                // At or below 90 percent, the space state is OK.
                                                oldMessage.AppendLine("------OK:     OK: " + poolPerc.ToString() + " % used space (  " + poolAllSize.ToString() + " of " + poolSize.ToString() + " GB )");
                                                poolValue.addValue("spaceState", ResultState.OK);
                                            }

                                            


                                            // The rounded percentage and sizes are stored as
                                            // numbers, so the per-pool value does not depend on
                                            // the report text.
                                            poolValue.addValue("percUsed", poolPerc);
                                            poolValue.addValue("allSize", poolAllSize);
                                            poolValue.addValue("size", poolSize);

                                            if (!isErr)
                                                cnt++;

                                            poolMaps.Add(poolValue);

                                        }

                                        //write summarized collection to own result value and add it to results
                                        if (poolMaps.Count > 0)
                                        {
                                            // Same summary rule as for subsystems. Example: two
                                            // kept pools, one at 95 percent with the space check
                                            // active, give cnt 1 against 2 entries, so poolOVVal
                                            // and the result become Error.
                                            ResultValue poolOVVal = null;
                                            if (cnt != poolMaps.Count)
                                            {
                                                result.State = ResultState.Error;
                                                poolOVVal = new ResultValue(ResultState.Error);
                                            }
                                            else
                                            {
                                                poolOVVal = new ResultValue(ResultState.OK);
                                            }

                                            poolOVVal.addValue("succCnt", cnt);

                                            poolMaps.ForEach(delegate (ResultValue item)
                                            {
                                                poolOVVal.addValue("items", item);
                                            });
                                            // poolInfo is added only when at least one pool passed
                                            // the filter.
                                            result.addValue("poolInfo", poolOVVal);
                                        }

                                    }

                                    // An absent or empty Pools array gives Error with noPool.
                                    if (error == true)
                                    {
                                        result.State = ResultState.Error;
                                        result.addValue("noPool", new ResultValue(ResultState.Error));
                                        oldMessage.AppendLine("--ERROR: No pools found!");
                                    }


                                    // Reset so the pool outcome does not carry into the physical
                                    // disk check.
                                    error = false;



                                    // Physical disks follow the pool rule for presence: a missing
                                    // or empty Physicals array means Error with noPhy after the
                                    // block.
                                    var physicals = (JArray)json_data["Physicals"];

                                    oldMessage.AppendLine();
                                    oldMessage.AppendLine("Physical Device Overview");
                                    oldMessage.AppendLine("---------------------------------");

                                    if (physicals == null)
                                        error = true;

                                    else if (physicals.Count == 0)
                                        error = true;
                                    else
                                    {

                                        List<ResultValue> physMaps = new List<ResultValue>();
                                        int cnt = 0;

                                        foreach (JToken physical in physicals)
                                        {
                                            JObject phy = (JObject)physical;

                                            string name = ((dynamic)phy["name"]).Value.ToString();
                                            // Physical disks are filtered by exact name only.
                                            if (chosenPhys.Count > 0)
                                            {
                                                if (!chosenPhys.Contains(name))
                                                    continue;
                                            }
                                            string state = ((dynamic)phy["status"]).Value.ToString();
                                            double phyAllSize = Double.Parse(((dynamic)phy["allSize"]).Value.ToString());

                                            double phySize = Double.Parse(((dynamic)phy["size"]).Value.ToString());

                                            string phyUsed = ((dynamic)phy["percentUsed"]).Value.ToString();

                                            string serial = String.Empty;
                                            // serialNumber is optional. A missing key throws
                                            // inside this try and is swallowed, leaving the empty
                                            // string, which then becomes N/A.
                                            try
                                            {
                                                serial = ((dynamic)phy["serialNumber"]).Value.ToString();
                                            }
                                            catch (Exception ex)
                                            {

                                            }
                                            
                                            if (string.IsNullOrEmpty(serial))
                                                serial = "N/A";
                                            // Same dot-to-culture-separator swap as for pools
                                            // before percentUsed is parsed.
                                            if (phyUsed.Contains("."))
                                            {
                                                phyUsed = phyUsed.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                            }
                                            double phyPerc = Math.Round(Double.Parse(phyUsed), 1);


                                            ResultValue physicalValue = new ResultValue(ResultState.Info);


                                            oldMessage.AppendLine("--Check on physical device " + name);



                                            // Only the status decides pass or fail for a physical
                                            // disk; cnt is raised directly in the OK branch.
                                            if (!state.ToLower().Equals("ok"))
                                            {
                                                result.State = ResultState.Error;
                                                physicalValue.addValue("phyStateStr", state);
                                                physicalValue.addValue("phyState", ResultState.Error);
                                                oldMessage.AppendLine("------ERROR:     Status is " + state);
                                            }
                                            else
                                            {
                                                cnt++;
                                                physicalValue.addValue("phyStateStr", state);
                                                physicalValue.addValue("phyState", ResultState.OK);
                                                oldMessage.AppendLine("------OK:     Status is " + state);
                                            }



                                            physicalValue.addValue("name", name);
                                            physicalValue.addValue("serialNumber", serial);
                                            // Same division by 1024 cubed and rounding to one
                                            // decimal as for pools.
                                            phyAllSize = Math.Round((phyAllSize / 1024 / 1024 / 1024), 1);
                                            phySize = Math.Round((phySize / 1024 / 1024 / 1024), 1);

                                            // Used space is only reported: the state is always
                                            // Info and no threshold is applied to physical disks.
                                            oldMessage.AppendLine("------INFO:     OK: " + phyPerc.ToString() + " % used space (  " + phyAllSize.ToString() + " of " + phySize.ToString() + " GB )");
                                            physicalValue.addValue("spaceState", ResultState.Info);
                                            
                                            physicalValue.addValue("percUsed", phyPerc);

                                            physicalValue.addValue("allSize", phyAllSize);
                                            physicalValue.addValue("size", phySize);

                                            physMaps.Add(physicalValue);

                                        }

                                        //write summarized collection to own result value and add it to results
                                        if (physMaps.Count > 0)
                                        {
                                            ResultValue phyOVVal = null;
                                            // Any kept disk with a failed status makes the summary
                                            // and the result Error. When all pass, the summary is
                                            // OK with succCnt equal to the number of kept disks.
                                            if (cnt != physMaps.Count)
                                            {
                                                result.State = ResultState.Error;
                                                phyOVVal = new ResultValue(ResultState.Error);
                                            }
                                            else
                                            {
                                                phyOVVal = new ResultValue(ResultState.OK);
                                            }

                                            phyOVVal.addValue("succCnt", cnt);

                                            physMaps.ForEach(delegate (ResultValue item)
                                            {
                                                phyOVVal.addValue("items", item);
                                            });

                                            // phyInfo appears only when at least one disk passed
                                            // the filter.
                                            result.addValue("phyInfo", phyOVVal);
                                        }
                                    }

                                    if (error == true)
                                    {
                                        result.State = ResultState.Error;
                                        result.addValue("noPhy", new ResultValue(ResultState.Error));
                                        oldMessage.AppendLine("--ERROR: No physical devices found!");
                                    }

                                    // Reset before the virtual disk check.
                                    error = false;

                                    // Virtual disks are filtered by exact name and judged only by
                                    // status; their space is reported as Info.
                                    var virtual_disks = (JArray)json_data["Virtual"];

                                    oldMessage.AppendLine();
                                    oldMessage.AppendLine("Virtual Disk Overview");
                                    oldMessage.AppendLine("---------------------------------");

                                    if (virtual_disks == null)
                                        error = true;
                                    else if (virtual_disks.Count == 0)
                                        error = true;
                                    else
                                    {

                                        List<ResultValue> vdMaps = new List<ResultValue>();

                                        int cnt = 0;
                                        foreach (JToken virtu in virtual_disks)

                                        {
                                            JObject vt = (JObject)virtu;

                                            string name = ((dynamic)vt["name"]).Value.ToString();
                                            if (chosenVirt.Count > 0)
                                            {
                                                if (!chosenVirt.Contains(name))
                                                    continue;
                                            }
                                            string status = ((dynamic)vt["status"]).Value.ToString();
                                            double vtAllSize = Double.Parse(((dynamic)vt["allSize"]).Value.ToString());

                                            double vtSize = Double.Parse(((dynamic)vt["size"]).Value.ToString());

                                            string percUsed = ((dynamic)vt["percentUsed"]).Value.ToString();
                                            if (percUsed.Contains("."))
                                            {
                                                percUsed = percUsed.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                            }
                                            // Same dot swap and one-decimal rounding as for pools
                                            // and physical disks.
                                            double virtPerc = Math.Round(Double.Parse(percUsed), 1);


                                            ResultValue virtualValue = new ResultValue(ResultState.Info);


                                            oldMessage.AppendLine("--Check on virtual disk " + name);



                                            // A status other than ok, ignoring case, makes the
                                            // disk and the result Error; only passing disks raise
                                            // cnt.
                                            if (!status.ToLower().Equals("ok"))
                                            {
                                                result.State = ResultState.Error;
                                                virtualValue.addValue("virtStateStr", status);
                                                virtualValue.addValue("virtState", ResultState.Error);
                                                oldMessage.AppendLine("------ERROR:     Status is " + status);
                                            }
                                            else
                                            {
                                                virtualValue.addValue("virtStateStr", status);
                                                virtualValue.addValue("virtState", ResultState.OK);
                                                cnt++;
                                                oldMessage.AppendLine("------OK:     Status is " + status);
                                            }



                                            virtualValue.addValue("name", name);

                                            // Same division by 1024 cubed as for the other
                                            // categories.
                                            vtAllSize = Math.Round((vtAllSize / 1024 / 1024 / 1024), 1);
                                            vtSize = Math.Round((vtSize / 1024 / 1024 / 1024), 1);

                                            oldMessage.AppendLine("------INFO:      " + virtPerc.ToString() + " % used space (  " + vtAllSize.ToString() + " of " + vtSize.ToString() + " GB )");
                                            virtualValue.addValue("spaceState", ResultState.Info);
                                            
                                            virtualValue.addValue("percUsed", virtPerc);

                                            virtualValue.addValue("allSize", vtAllSize);
                                            virtualValue.addValue("size", vtSize);

                                            vdMaps.Add(virtualValue);

                                        }

                                        //write summarized collection to own result value and add it to results
                                        if (vdMaps.Count > 0)
                                        {
                                            ResultValue virtOVVal = null;
                                            // virtInfo is Error when any kept virtual disk failed
                                            // its status check, and OK otherwise.
                                            if (cnt != vdMaps.Count)
                                            {
                                                result.State = ResultState.Error;
                                                virtOVVal = new ResultValue(ResultState.Error);
                                            }
                                            else
                                            {
                                                virtOVVal = new ResultValue(ResultState.OK);
                                            }

                                            virtOVVal.addValue("succCnt", cnt);

                                            vdMaps.ForEach(delegate (ResultValue item)
                                            {
                                                virtOVVal.addValue("items", item);
                                            });

                                            result.addValue("virtInfo", virtOVVal);
                                        }

                                    }

                                    // Having no virtual disks is only informational: noVirt
                                    // carries Info and result.State is left as it was.
                                    if (error == true)
                                    {
                                        result.addValue("noVirt", new ResultValue(ResultState.Info));
                                        oldMessage.AppendLine("--INFO: No virtual disks found!");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The report gets a processing error line, and the result gets Error
                            // with psProcessErr. Text and values added before the exception
                            // remain.
                            log4.Error("WindowsStorageServer powershell handle api results", ex);
                            oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                            result.State = ResultState.Error;
                            result.addValue("psProcessErr", new ResultValue(ResultState.Error));
                        }
                    }
                }
                }

            }
            catch (Exception ex)
            {
                // Same reporting as the inner catch, for exceptions raised outside the inner try.
                log4.Error("WindowsStorageServer  powershell handle api results", ex);
                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                result.State = ResultState.Error;
                result.addValue("psProcessErr", new ResultValue(ResultState.Error));
            }
           

            // The report text, including any sections written before an error, becomes the result
            // message.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// get storage list as local variable
        /// </summary>
        /// <param name="category"></param>
        /// <param name="guid"></param>
        /// <param name="link"></param>
        /// <returns></returns>
        public Dictionary<string,string> getStorages(string category, string guid, IContainerLink link)
        {
            // Keys are item names, or for pools name plus SPLIT_POOL_STRING plus poolID; values
            // are the reported status texts.
            Dictionary<string,string> disks = new Dictionary<string, string>();


            try
            {
                //create dictionary of given local vars
                Dictionary<string, object> localVars = new Dictionary<string, object>();
                // The list script always receives primordial as 1.
                localVars.Add("primordial", 1);
                byte[] scriptLocal = StreamTools.
                convertStreamToByteArray(Assembly.GetExecutingAssembly().
                GetManifestResourceStream("QuaneVex.Agents.WindowsStorageServerAgent.WindowsStorageServer_getList.ps1"));

                // get result json string
                PSResult result = new PSResult();
                // DirectPowerShell is called without a wait event or timeout on PSResult, and its
                // state is checked right away. Any state other than ok is logged and thrown, then
                // replaced by the generic exception in the catch below.
                result = link.DirectPowerShell(guid, scriptLocal, localVars, result);
                //check if data could be fetched
                if (result.CurrentState != QueueStatus.ok)
                {
                    log4.Error("WindowsStorSrvFuncs getRemoteData failed PSResult, " + result.Result);
                    throw new Exception("Could not read information from powershell");

                }


                // A throwaway Result is passed to getErrorMsg only to collect error text.
                Result res = new Result("", -1, "");
                StringBuilder sb = new StringBuilder();
                var endResults = PScriptFuncs.getErrorMsg(result.Result, res, sb);
                res = (Result)endResults[0];
                // The returned builder is stored in the shared oldMessage field, replacing any
                // report a health call has built on this instance. Any text in it is treated as a
                // script error and thrown.
                oldMessage = (StringBuilder)endResults[1];

                if(oldMessage.ToString() != String.Empty)
                    throw new Exception(oldMessage.ToString());
                
                //convert the given string into a powershell object
                SimplePSObject powerOut = PowerShellAPI.convertJSONToSimpleObject(result.Result);


                //if the output is valid, put it in the result

                if (powerOut != null)
                {
                    JArray elements = null ;
                    var json_data = Newtonsoft.Json.Linq.JObject.Parse(powerOut.extraData.ToJsonString());
                    // Only physical, virtual and pools select an array. Any other category leaves
                    // elements null, and the method returns an empty dictionary.
                    switch(category)
                    {
                        case "physical":
                             elements = (JArray)json_data["Physicals"];
                            break;
                        case "virtual":
                             elements = (JArray)json_data["Virtual"];
                            break;
                        case "pools":
                             elements = (JArray)json_data["Pools"];
                            break;
                    }

                    if (elements != null)
                    {
                        foreach (JToken element in elements)

                        {
                            JObject physical = (JObject)element;

                            string name = ((dynamic)physical["name"]).Value.ToString();
                            //if its pool get also id and add it. otherwise there are some same names
                            if(category == "pools")
                            {
                                // Pool keys combine name and poolID, for example Pool1 and 42 give
                                // Pool1||42. Add throws on a repeated key, which the catch turns
                                // into the generic exception.
                                string itemID = ((dynamic)physical["poolID"]).Value.ToString();
                                disks.Add( name + SPLIT_POOL_STRING + itemID ,  ((dynamic)physical["status"]).Value.ToString()); 
                            }
                            else
                            { 
                                // For disks, the first item with a given name is kept and later
                                // items with the same name are dropped.
                                if (!disks.ContainsKey(name))
                                {
                                    disks.Add(name, ((dynamic)physical["status"]).Value.ToString());
                                }
                            }
                        }
                    
                    
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the explicit throws above, is logged and rethrown as a
                // new exception without the original attached.
                log4.Error("WinStorageSrvFuncs in powerShell funcs --list", ex);
                throw new Exception("--No information via powershell available!!");
            }
            

            return disks;
        }
        /// <summary>
        /// splits the selected ids string to separat strings in a list
        /// </summary>
        /// <param name="itemString"></param>
        /// <returns></returns>
        private List<string> getUsedItemsList ( string itemString )
        {
            // With the separator present, the string is split and empty pieces are dropped:
            // a|,|b|,| gives a and b. Pieces are not trimmed. Without the separator, the whole
            // string is one item. A null string reaches this point because it differs from
            // string.Empty; its Contains call throws, and the outer catch of the health method
            // reports psProcessErr.
            string[] array;
            if (itemString.Contains(SPLIT_STRING))
                array = itemString.Split(new string[] { SPLIT_STRING }, System.StringSplitOptions.RemoveEmptyEntries);
            else
                array = new string[] { itemString };

            return new List<string>(array);
        }

    }
}
