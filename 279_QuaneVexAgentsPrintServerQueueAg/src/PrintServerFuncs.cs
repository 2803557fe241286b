/*
 * Reads printers and print jobs from WMI (Win32_Printer, Win32_PrintJob) and checks each selected
 * printer's status, queue length, job age and job state against the configured limits, writing the
 * findings into a Result and a text message. Each printer's status is carried as a packed string
 * of two enum names joined by SPLIT_STRING; getPrintServerJobs splits it again and parses both
 * names, so every producer has to use the same format. The configured printer list is split on the
 * same separator. getPrintServers separately searches the domain directory over LDAP for servers
 * that host print queues.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Management;
using System.Text;
using log4net;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Utilities;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.PrintServerQueueAgent
{
    public class PrintServerFuncs
    {
        /// <summary>
        /// Used both to join the two status names and to split the configured printer list; the
        /// agent's getList hardcodes the same text when it cuts the label.
        /// </summary>
        private const string SPLIT_STRING = "|,|";
        private static readonly ILog log4 =
            LogManager.GetLogger(typeof (PrintServerQueueAgent));
        


        /// <summary>
        /// Returns every WMI printer keyed by name, with a value such as "Idle|,|NoError" when
        /// ExtendedPrinterStatus is 3 and ExtendedDetectedErrorState is 2. If the query itself
        /// fails, the error is logged and the dictionary holds whatever was added before the
        /// failure.
        /// </summary>
        public static Dictionary<string, string > GetPrintersCollection()
        {
            var collection = new Dictionary<string, string>();
                
            try
            {
                var searcher =
                    new ManagementObjectSearcher(
                        "SELECT * FROM Win32_Printer");
             
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    try
                    {
                        // A printer with a null property, a non-numeric code or a name already in
                        // the dictionary throws here and is skipped without logging. A code with
                        // no matching enum member still casts, and its text is the number itself.
                        collection.Add(
                            queryObj.Properties["Name"].Value.ToString(),((ExtendedPrinterStatus) int.Parse( queryObj.Properties["ExtendedPrinterStatus"].Value.ToString()) + SPLIT_STRING + (ExtendedErrorState) int.Parse(queryObj.Properties["ExtendedDetectedErrorState"].Value.ToString())).ToString());
                            
                    }
                    catch (Exception)
                    {
                         
                    }
                    
                    
                }
            }
            catch (Exception exp)
            {
                log4.Error("PrintServer funcs getPrinters", exp);
            }

            return collection;
        }

        /// <summary>
        /// Returns a default KeyValuePair, with null key and value, when no printer matches or the
        /// query throws.
        /// </summary>
        public static KeyValuePair<string,string> GetSinglePrinter(string name)
        {
            var printer = new KeyValuePair<string,string>();
            try
            {
                // Backslashes are doubled because WQL string literals treat the backslash as an
                // escape; for example, a\b becomes a\\b. Single quotes are escaped at the query
                // for the same reason.
                if (name.Contains(@"\")){
                    name = name.Replace(@"\", @"\\");
                }
                var searcher =
                   new ManagementObjectSearcher(
                       "SELECT * FROM Win32_Printer where Name like '" + name.Replace("'", @"\'") + "'");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    var printerName = queryObj.Properties["Name"].Value.ToString();
                    // Reverses the doubling so the name matches the unescaped form that WMI
                    // returns in Name.
                    if (name.Contains(@"\\"))
                    {
                        name = name.Replace(@"\\", @"\");
                    }
                    // The case-insensitive exact comparison filters the LIKE results. If several
                    // rows match, the last one is returned.
                    if (printerName.Equals(name,StringComparison.InvariantCultureIgnoreCase))
                    {
                        string printerStatus = ((ExtendedPrinterStatus)int.Parse(queryObj.Properties["ExtendedPrinterStatus"].Value.ToString()) + SPLIT_STRING + (ExtendedErrorState)int.Parse(queryObj.Properties["ExtendedDetectedErrorState"].Value.ToString())).ToString();
                        printer = new KeyValuePair<string, string>(printerName,printerStatus );
                    }
                }
            }
            catch (Exception exp)
            {
                log4.Error("PrintServer funcs getPrinters", exp);
            }
            return printer;

        }

        /// <summary>
        /// Fills the Result passed in and returns that same object with Message replaced. The
        /// printer set comes from printersNameRaw and jobMode. Any failed check on any printer sets
        /// result.State to Error, and the checks run only if the incoming state is Ok.
        /// </summary>
        public Result getPrintServerJobs(string printersNameRaw, int maxJobs, double maxMinutes, bool checkForPrintErrors, string jobMode, string ignoredPrinterStatesRAW, Result result)
        {
            var message = new StringBuilder();
            message.AppendLine("PrintServer Overview");
            message.AppendLine("-------------------------------------------------");

            //printers with their state
            Dictionary<string, string> printerDict = new Dictionary<string, string>();

            //parse state string to list enums to desable
            var ignoredStates = OCCRemoteListParser.parseRemoteList(ignoredPrinterStatesRAW);
            //gen selected printer list
            var printerNameList = new List<string>();

            // If parsing fails or the input is empty, the list stays empty, which means no filter:
            // every printer is checked.
            try
            {
                if (!string.IsNullOrEmpty(printersNameRaw))
                {
                    printerNameList = getSeletedPrinterList(printersNameRaw);
                }
            }
            catch (Exception exp){}
            
            
            try
            {
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new DataTypes.Agents.MeasurementValues(Convert.ToDouble(maxJobs), DataTypes.Enums.MeasurementUnit.NoUnit);
                }

                // "ALL" anywhere in the list selects every printer, whatever jobMode is.
                if (printerNameList.Contains("ALL"))
                {
                    printerDict = PrintServerFuncs.GetPrintersCollection();
                }
                else
                {
                    try
                    {
                        var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer");

                        foreach (ManagementObject queryObj in searcher.Get())
                        {
                            var printerName = queryObj.Properties["Name"].Value.ToString();
                            //filter by the selected printer list
                            if (printerNameList.Count > 0)
                            {
                                // "positive" keeps only the listed printers; any other jobMode
                                // treats the list as exclusions. For example, with the list
                                // ["A","B"], positive checks only A and B, and any other mode
                                // checks every printer except A and B.
                                if (jobMode == "positive")
                                {
                                    if (!(printerNameList.Contains(printerName) || printerNameList.Contains("ALL")))
                                    {
                                        continue;
                                    }
                                }
                                else if(printerNameList.Contains(printerName))
                                {
                                    continue;
                                }
            
                            }
                            // If this throws, the catch below ends the loop and keeps the printers
                            // added so far.
                            printerDict.Add(printerName, ((ExtendedPrinterStatus)int.Parse(queryObj.Properties["ExtendedPrinterStatus"].Value.ToString()) + SPLIT_STRING + (ExtendedErrorState)int.Parse(queryObj.Properties["ExtendedDetectedErrorState"].Value.ToString())).ToString());
                            
                        }
                    }
                    catch (Exception exp)
                    {
                        log4.Error("PrintServer funcs getPrinters", exp);
                    }
                }

            }
            catch (Exception exp)
            {
                // This catch sets State to Error, so the evaluation block below is skipped and
                // only the header and this line reach Message.
                log4.Error("PrintServer, init", exp);
                result.State = ResultState.Error;
                message.AppendLine("Could not init print server queue check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }


            // Everything below runs only while the state is Ok. Once a check sets Error, later
            // printers are still evaluated, because the test happens once, here.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    // complCount totals the jobs of all printers. succPrinterCount counts reported
                    // printers that had no printer-level error.
                    var complCount = 0;
                    var printerResults = new List<ResultValue>();
                    var succPrinterCount = 0;
                    foreach (KeyValuePair<string, string> item in printerDict)
                    {
                        // Each call runs a full Win32_PrintJob query and filters it by name, so
                        // the work grows with the number of printers times the number of jobs.
                        List<PrintJob> items = GetPrintJobsCollection(item.Key);
                        var printerResult = new ResultValue(ResultState.Unknown);
                        printerResult.addValue("name", item.Key);
                        bool isFaliled = false;
                        StringBuilder itemResultInfo = new StringBuilder();
                        bool isPrinterError = false;
                        //check printer state
                        if (checkForPrintErrors)
                        {
                            // Recovers the two enum names. Enum.Parse also accepts the numeric
                            // text produced for unknown codes. A value without the separator
                            // throws at index 1, and the outer catch turns the whole check into an
                            // error.
                            String[] stateString =item.Value.Split(new[] { SPLIT_STRING }, StringSplitOptions.None);
                            
                            ExtendedPrinterStatus printStat = (ExtendedPrinterStatus)Enum.Parse(typeof(ExtendedPrinterStatus),stateString[0]);
                            ExtendedErrorState printState = (ExtendedErrorState)Enum.Parse(typeof(ExtendedErrorState), stateString[1]);
                        
                            // Only Error and NotAvailable fail this test; states such as Offline
                            // or Paused pass.
                            if (printStat == ExtendedPrinterStatus.Error || printStat == ExtendedPrinterStatus.NotAvailable)
                            {
                                isFaliled = true;
                                itemResultInfo.AppendLine("----ERROR: Printer Status is " + printStat.ToString());
                                result.State = ResultState.Error;
                                printerResult.addValue("printStat", ResultState.Error);

                                isPrinterError = true;
                            }
                            else
                                printerResult.addValue("printStat", ResultState.Ok);

                            // NoError and Unknown never fail. Any other state fails unless it is
                            // in the ignore list; for example, with "LowToner" ignored, a printer
                            // in LowToner passes.
                            if (printState != ExtendedErrorState.NoError && printState != ExtendedErrorState.Unknown && !isExtendedErrorStateIgnored(ignoredStates,printState))
                            {
                                isFaliled = true;
                                itemResultInfo.AppendLine("----ERROR: Extended Printer Status is " + printState.ToString());
                                result.State = ResultState.Error;
                                printerResult.addValue("printExtStat", ResultState.Error);

                                isPrinterError = true;
                            }
                            else
                                printerResult.addValue("printExtStat", ResultState.Ok);

                            printerResult.addValue("printStatStr",  printStat.ToString());
                            printerResult.addValue("printExtStatStr", printState.ToString());
                        }else{
                            printerResult.addValue("printStat", ResultState.Unknown);
                            printerResult.addValue("printExtStat", ResultState.Unknown);
                        }
                        // The test is strictly greater than: with maxJobs 15, a queue of 15 passes
                        // and a queue of 16 fails.
                        if ( items.Count > maxJobs)
                        {
                            isFaliled = true;
                            itemResultInfo.AppendLine("----ERROR: Queue count is " + items.Count.ToString());
                            result.State = ResultState.Error;
                            printerResult.addValue("queueCntState", ResultState.Error);

                            isPrinterError = true;
                        }else{
                            printerResult.addValue("queueCntState", ResultState.Ok);
                        }	
                        printerResult.addValue("queueCnt", items.Count);
                        var failedCount = 0;
                        // failedCount counts only the failed jobs, so only the first three failed
                        // jobs in WMI order are reported as too old or in a bad state.
                        foreach (PrintJob job in items)
                        {
                            // A job whose submit time could not be read keeps DateTime.MinValue,
                            // so it appears older than any maxMinutes limit.
                            TimeSpan timeDiff = DateTime.Now - job.SubmitTime;
                            // maxMinutes -1 turns the age check off. With a limit of 30, a job
                            // submitted 45.23 minutes ago is reported with minutes set to 45.2.
                            if (maxMinutes != -1 && timeDiff.TotalMinutes > maxMinutes && failedCount < 3)
                            {
                                isFaliled = true;
                                result.State = ResultState.Error;
                                itemResultInfo.AppendLine("----Error: Document " + job.DocumentName + " is since " + Math.Round(timeDiff.TotalMinutes, 1).ToString() + " minutes in the queue");

                                var failedJobVal = new ResultValue(ResultState.Error);
                                failedJobVal.addValue("docName", job.DocumentName);
                                failedJobVal.addValue("minutes", Math.Round(timeDiff.TotalMinutes, 1));
                                failedJobVal.addValue("prntName", item.Key);
                                result.addValue("FailedJobs", failedJobVal);
                            }
                            // Job states "OK" and "UNKNOWN" pass; any other Status text counts as
                            // a bad job when printer errors are checked.
                            if (checkForPrintErrors && job.State != "OK" && job.State != "UNKNOWN" && failedCount < 3)
                            {
                                isFaliled = true;
                                result.State = ResultState.Error;
                                itemResultInfo.AppendLine("----Error: Document " + job.DocumentName + " state is " + job.State);

                                var failedJobVal = new ResultValue(ResultState.Error);
                                failedJobVal.addValue("docName",  job.DocumentName);
                                failedJobVal.addValue("docState", job.State);
                                failedJobVal.addValue("prntName", item.Key);
                                result.addValue("badJobs", failedJobVal);
                            }
                            
                            // A job that fails both tests is counted once but appears in both
                            // FailedJobs and badJobs. After three failed jobs, no further jobs are
                            // reported.
                            if ((maxMinutes != -1 && timeDiff.TotalMinutes > maxMinutes) || (checkForPrintErrors && job.State != "OK" && job.State != "UNKNOWN"))
                                failedCount++;
                        }

                        // The non-short-circuit | still works as a boolean OR here. A printer is
                        // reported if it failed, if it is the only printer, or if printer errors
                        // are checked. Printers that are not reported stay out of printerResults
                        // and succPrinterCount.
                        if ((isFaliled || printerDict.Count == 1) | checkForPrintErrors)
                        {
                            message.AppendLine("--Printer " + item.Key);
                            if (!string.IsNullOrEmpty(itemResultInfo.ToString()))
                            {
                                message.AppendLine(itemResultInfo.ToString());
                            }else
                            {
                                message.AppendLine("----OK: Currently " + items.Count.ToString() + " items in the queue");
                                if (checkForPrintErrors)
                                {
                                    message.AppendLine("----OK: No queue errors detected");
                                }
                            }
                            if (!isPrinterError)
                            {
                                succPrinterCount++;
                            }
                            printerResults.Add(printerResult);
                        }

                        // Jobs from unreported printers still count toward the total.
                        complCount += items.Count;

                    }

                    result.MeasurementValues.setValue("Total item count", complCount);

                    // No printers at all is an error, for example when the exclusion list removes
                    // every printer or a positive list matches none.
                    if (printerDict.Count == 0)
                    {
                        message.AppendLine("--ERROR: No printers found");
                        result.State = ResultState.Error;
                        result.addValue("noPrintFound", new ResultValue(ResultState.Error));
                    }

                    // With more than one printer and nothing failed, only the printSum summary is
                    // added and the per-printer values are dropped. Otherwise the reported
                    // printers go under "printers".
                    if (result.State == ResultState.Ok && printerDict.Count > 1)
                    {
                        message.AppendLine("All queues are OK. Check on " + printerDict.Count.ToString() + " printers.");
                        var resultVal = new ResultValue(ResultState.Ok);
                        resultVal.addValue("checked", printerDict.Count);
                        result.addValue("printSum", resultVal);
                    }
                    else if (printerResults.Count > 0)
                    {
                        ResultValue printOVVal = null;
                        // Any reported printer with a printer-level error makes the overview value
                        // Error.
                        if (succPrinterCount != printerResults.Count)
                        {
                            printOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            printOVVal = new ResultValue(ResultState.Ok);
                        }
                        printOVVal.addValue("succCnt", succPrinterCount);
                        printerResults.ForEach(item => printOVVal.addValue("items",item));
                        result.addValue("printers", printOVVal);
                    }

                    //check that all printer in selected list are available
                    if (printerNameList.Count > 0 && jobMode == "positive")
                    {
                        var printerNotFound = new List<string>();
                        foreach(var printerName in printerNameList)
                        {
                            if (!printerDict.ContainsKey(printerName) && printerName != "ALL")
                            {
                                printerNotFound.Add(printerName);
                            }
                        }
                        if (printerNotFound.Count > 0)
                        {
                            var selectNotFound = new ResultValue(ResultState.Error);
                            printerNotFound.ForEach(items =>
                            {
                                var val = new ResultValue(ResultState.Unknown);
                                val.addValue("name",items);
                                selectNotFound.addValue("items", val);
                            });
                            result.addValue("printersNotFound",selectNotFound);
                            result.State = ResultState.Error;
                        }


                    }
                    

                }
                catch (Exception exp)
                {
                    log4.Error("PrintServer, get queue and comparing", exp);
                    result.State = ResultState.Error;
                    message.AppendLine("Could not execute print server queue check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }
            // Message is set on every path, including when the checks were skipped.
            result.Message = message.ToString();
            return result;
        }

      

        /// <summary>
        /// Searches the whole current domain for printQueue objects that have a uncName and returns
        /// their distinct shortServerName values. Any error is swallowed, and the list collected so
        /// far is returned.
        /// </summary>
        public List<string> getPrintServers()
        {
            var collect = new List<string>();
            SearchResultCollection results = null;
            DirectorySearcher search=null;
            try
            {
                using (search = new DirectorySearcher(new DirectoryEntry("LDAP://" + NetworkTools.getDomainName())))
                {
                    // The format string has no placeholders, so the filter is used exactly as
                    // written.
                    search.Filter = string.Format("(&(&(&(uncName=*)(objectCategory=printQueue))))", new object[0]);
                    search.PropertiesToLoad.Add("shortServerName");
                    search.SearchScope = SearchScope.Subtree;
                    // A non-zero PageSize turns on paged searching, so results are not cut off at
                    // the directory's size limit.
                    search.PageSize = 1000;
                    results = search.FindAll();
                    foreach (SearchResult result in results)
                    {
                        // Duplicates are removed with case-sensitive list matching.
                        if (!collect.Contains(result.Properties["shortServerName"][0].ToString()))
                        {
                            collect.Add(result.Properties["shortServerName"][0].ToString());    
                        }
                    }
                    
                }
            }
            catch (Exception)
            {
                
            }
            finally
            {
                // Exceptions raised while disposing are swallowed, so cleanup never changes the
                // return value.
                try
                {
                    results.Dispose();
                    search.Dispose();
                }
                catch (Exception){  }
            }
            return collect;
        }

        /// <summary>
        /// Reads every print job on the machine and keeps those whose queue name matches
        /// printerName, ignoring case. A failure ends the loop, is logged, and returns the jobs
        /// collected so far.
        /// </summary>
        private List<PrintJob> GetPrintJobsCollection(String printerName)
        {
            var printJobs = new List<PrintJob>();
            try
            {
                var searcher =
                    new ManagementObjectSearcher(
                        "SELECT * FROM Win32_PrintJob");
             
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // The queue name is the part of Name before the first comma; for example,
                    // "HP1, 12" gives "HP1".
                    var queueName = queryObj.Properties["Name"].Value.ToString().Split(Convert.ToChar(","))[0];
                    var docName = queryObj.Properties["Document"].Value.ToString();
                    var submittedDate = DateTime.MinValue;
                    // A missing or unparseable TimeSubmitted leaves MinValue, which the age check
                    // treats as very old.
                    try
                    {
                        submittedDate = ManagementDateTimeConverter.ToDateTime(queryObj.Properties["TimeSubmitted"].Value.ToString());
                    }
                    catch (Exception)
                    {
                    }
                    
                    var state = queryObj.Properties["Status"].Value.ToString();

                    if (string.Compare(queueName, printerName, true) == 0)
                    {
                        PrintJob job = new PrintJob();
                        job.DocumentName = docName;
                        job.SubmitTime = submittedDate;
                        job.State = state;
                        printJobs.Add(job);
                    }                        
                }
            }
            catch (Exception exp)
            {
                log4.Error("PrintServer funcs getPrinterJobs", exp);
            }

            return printJobs;
        }

        /// <summary>
        /// Splits on SPLIT_STRING and drops empty entries, so "A|,|B|,|" gives ["A","B"]. Text
        /// without the separator becomes a single name. Names are not trimmed.
        /// </summary>
        private List<string> getSeletedPrinterList(string jobString)
        {
            string[] nameList=null;

            if (jobString.Contains(SPLIT_STRING))
                nameList = jobString.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            else
                nameList = new string[] { jobString };

            return new List<string>(nameList);

            
        }

        /// <summary>
        /// Matching is exact and case-sensitive against the enum member name.
        /// </summary>
        private bool isExtendedErrorStateIgnored(List<string> ignoredStates, ExtendedErrorState printState)
        {
            var isIgnored = false;
            if (ignoredStates.Contains(printState.ToString()))
                isIgnored = true;
            return isIgnored;
        }
    }

   

    /// <summary>
    /// Holds one job's data. Fields default to empty strings and DateTime.MinValue, and the age
    /// check relies on MinValue.
    /// </summary>
    public class PrintJob
    {
        private string documentName = string.Empty;
        private DateTime submitTime = DateTime.MinValue;
        private String state = String.Empty;

        public string DocumentName { get { return documentName; } set { documentName = value;} }
        public DateTime SubmitTime{get{return submitTime;} set{submitTime = value;}}
        public String State { get { return state; } set { state = value; } }
    }

    /// <summary>
    /// Member values match the integer codes cast from WMI's ExtendedPrinterStatus. Member names
    /// appear in the packed status strings and in messages, so renaming one changes the output.
    /// </summary>
    public enum ExtendedPrinterStatus
    {
        Other=1,
        Unknown=2,
        Idle = 3,
        Printing = 4,
        WarmingUp = 5,
        StoppedPrinting = 6,
        Offline = 7,
        Paused = 8,
        Error = 9,
        Busy = 10,
        NotAvailable= 11,
        Waiting = 12,
        Processing =13,
        Initialization = 14,
        PowerSave = 15,
        PendingDeletion=16,
        IO_Active = 17,
        ManualFeed = 18

    }

    /// <summary>
    /// Cast from ExtendedDetectedErrorState. Member names are what users list in
    /// ignoredPrinterStates, so renaming one breaks existing ignore lists.
    /// </summary>
    public enum ExtendedErrorState
    {
        Unknown=0,
        Other = 1,
        NoError = 2,
        LowPaper = 3,
        NoPaper =4,
        LowToner = 5,
        NoToner =6,
        DoorOpen = 7,
        Jammed =8,
        ServiceRequested = 9,
        OutputBinIsFull=10,
        PaperProblem=11,
        CannotPrintPage=12,
        UserInterventionRequired=13,
        OutOfMemory=14,
        ServerUnknown = 15


    }

}
