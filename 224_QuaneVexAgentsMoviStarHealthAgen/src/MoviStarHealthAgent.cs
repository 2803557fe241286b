/*
 * Runs a health check of a MovieStar/CG PACS installation and reports it through the agent
 * framework's Result type. The agent class reads its parameters in execute and passes them to
 * MoviStarFuncs.getMovieStarHealth, which fills one Result and builds a text report in a
 * StringBuilder. That report covers install detection, Windows service states, required processes,
 * free space on the install and archive drives, and CPU and RAM load. Each section adds its own
 * keyed ResultValue and can lower the shared Result.State to Critical. Nothing resets the state to
 * Ok, so one failing section makes the whole check Critical. The agent class also lists fixed
 * drives for remote configuration and offers a default configuration when an installation is
 * detected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using log4net;
using System.ServiceProcess;
using Microsoft.Win32;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using QuaneVex.Agents.CPUAgent;
using QuaneVex.Agents.RAMAgent;
using System.Xml;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.MoviStarHealthAgent
{
    /// <summary>
    /// Holds the check logic apart from the agent, so the agent only maps parameters and wraps the
    /// result.
    /// </summary>
    public class MoviStarFuncs
    {
        /// <summary>
        /// Names passed to ServiceController. A service that is not present on the machine makes
        /// reading its Status throw, so it is skipped rather than reported.
        /// </summary>
        private const string CG_PACS_DB = "CG PACS Database Server";
        private const string CG_PACS_DICOM = "CG PACS DICOM Master Server";
        private const string CG_PACS_DOCUMENT = "CG PACS Document Server";
        private const string CG_PACS_FAX = "CG PACS Fax Server";
        /// <summary>
        /// Process names are given without the .exe extension, because Process.GetProcessesByName
        /// matches on names without it.
        /// </summary>
        private const string MOVE_LX = "MovLX";
        private const string LONG_TERM_ARCHIVE = "CDRecNG";
        /// <summary>
        /// Uses the agent type rather than MoviStarFuncs, so both classes log under the same logger
        /// name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MoviStarHealthAgent));
        /// <summary>
        /// The CPU and RAM helpers are kept as fields, so the same instances serve every call made
        /// on this object.
        /// </summary>
        private CPUFuncs cpuFuncs = new CPUFuncs();
        private RAMFunctions ramFuncs = new RAMFunctions();

        /// <summary>
        /// Builds the full report into result and returns that same instance. Each later section
        /// runs only if the install check left the state Ok. Every section sets Critical on its own
        /// failure and never sets it back. result.Message is assigned only at the end, so the text
        /// of all sections reaches the caller even after a caught error.
        /// </summary>
        public Result getMovieStarHealth(String archivePartition, bool ignoreCdRec, bool ignoreMovieLx, int interval,  Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("MovieStar Health Overview");
            sb.AppendLine("-------------------------------------------------");
            // The overall result carries no numeric unit. Its data is the set of named
            // ResultValues added below.
            result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.none);

            // check installations
            try
            {
                // If no install is found, or the check throws, the state becomes Critical. The
                // guard below then skips every other section, and the report holds only this
                // error.
                if (!isInstalled())
                {
                    sb.AppendLine("--ERROR: No MovieStar installation found!");
                    result.State = ResultState.Critical;
                    result.addValue("notInstalled", new ResultValue(ResultState.Critical));
                }
            }
            catch (Exception ex)
            {
                log4.Debug("MovieStar, install check", ex);
                sb.AppendLine("An unknown error occured during the initalisation of our MovieStar Health check");
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // The remaining sections run only when the install check left the state Ok. A state
            // that was not Ok on entry also skips them.
            if (result.State == ResultState.Ok)
            {
                try
                {                   

                    // servicesInstalled counts services that could be queried, and svcInfo counts
                    // those that are running. Both rise only inside a try that did not throw.
                    int servicesInstalled = 0;
                    List<ResultValue> svcVals = new List<ResultValue>();
                    int svcInfo = 0;


                    // The three service blocks have the same shape. If the service does not exist,
                    // reading Status throws, the empty catch swallows it, and the service is
                    // neither counted nor listed.
                    try
                    {
                        ResultValue val = null;
                        using (ServiceController svcDB = new ServiceController(CG_PACS_DB))
                        {
                            // Any status other than Running counts as a failure, including
                            // StartPending and Paused.
                            if (svcDB.Status != ServiceControllerStatus.Running)
                            {
                                //Check if service state has a none normal state, the service has crashed or someting went wrong
                                sb.AppendLine("--ERROR: Service " + svcDB.DisplayName + " has a bad state: " + svcDB.Status.ToString());
                                result.State = ResultState.Critical;
                                val = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                val = new ResultValue(ResultState.Ok);
                                svcInfo++;
                            }
                            // Each listed service records its real service name, its display name
                            // and its status text for the data view.
                            val.addValue("svcName", svcDB.ServiceName);
                            val.addValue("dispName", svcDB.DisplayName);
                            val.addValue("svcState", svcDB.Status.ToString());
                            svcVals.Add(val);
                            servicesInstalled++;
                        }
                    }
                    catch (Exception) { }


                    try
                    {
                        ResultValue val = null;
                        using (ServiceController svcDICOM = new ServiceController(CG_PACS_DICOM))
                        {
                            if (svcDICOM.Status != ServiceControllerStatus.Running)
                            {
                                //Check if service state has a none normal state, the service has crashed or someting went wrong
                                sb.AppendLine("--ERROR: Service " + svcDICOM.DisplayName + " has a bad state: " + svcDICOM.Status.ToString());
                                result.State = ResultState.Critical;
                                val = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                val = new ResultValue(ResultState.Ok);
                                svcInfo++;
                            }
                            val.addValue("svcName", svcDICOM.ServiceName);
                            val.addValue("dispName", svcDICOM.DisplayName);
                            val.addValue("svcState", svcDICOM.Status.ToString());
                            svcVals.Add(val);
                            servicesInstalled++;

                        }
                    }
                    catch (Exception) { }

                    
                    try
                    {
                        ResultValue val = null;
                        using (ServiceController svcFAX = new ServiceController(CG_PACS_FAX))
                        {
                            if (svcFAX.Status != ServiceControllerStatus.Running)
                            {
                                //Check if service state has a none normal state, the service has crashed or someting went wrong
                                sb.AppendLine("--ERROR: Service " + svcFAX.DisplayName + " has a bad state: " + svcFAX.Status.ToString());
                                result.State = ResultState.Critical;
                                val = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                val = new ResultValue(ResultState.Ok);
                                svcInfo++;
                            }
                            val.addValue("svcName", svcFAX.ServiceName);
                            val.addValue("dispName", svcFAX.DisplayName);
                            val.addValue("svcState", svcFAX.Status.ToString());
                            svcVals.Add(val);
                            servicesInstalled++;
                        }
                    }
                    catch (Exception) { }

                    // Skipped when none of the services exist, so no svcInfo entry is added in
                    // that case. Example: three services found with two running gives svcInfo 2,
                    // which is not 3, so the overview is Critical with startCnt 2.
                    if (svcVals.Count > 0)
                    {
                        ResultValue svcOVVal = null;
                        if (svcInfo != svcVals.Count)
                        {
                            //there were some services with errors
                            result.State = ResultState.Critical;
                            svcOVVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            //all services are fine
                            svcOVVal = new ResultValue(ResultState.Ok);
                        }

                        svcOVVal.addValue("startCnt", svcInfo);
                        // Every per-service value is added under the same "items" key, so the
                        // overview holds them as a list.
                        svcVals.ForEach(item => svcOVVal.addValue("items", item));
                        result.addValue("svcInfo", svcOVVal);
                    }

                    // This message and the OK message below only cover the service section, though
                    // the OK branch tests the overall state, which so far reflects only services.
                    if (servicesInstalled == 0)
                    {
                        sb.AppendLine("--INFO: Service Status skipped, CG services are not installed");
                    }
                    else if (result.State == ResultState.Ok && servicesInstalled > 0)
                    {
                        sb.AppendLine("Service Status: OK, all services are running! (" + servicesInstalled + " installed)");
                    }

                    #region proc

                    // Each process check is skipped when its ignore flag is set. A skipped check
                    // adds no ResultValue.
                    try
                    {
                        bool showOverviewMessage = false;
                        sb.AppendLine();
                        sb.AppendLine("Process Overview");
                        sb.AppendLine("-----------------------------------");
                        if (!ignoreCdRec)
                        {
                            ResultValue val = null;
                            // An empty array means no process with that name is running on this
                            // machine. One or more instances count as running.
                            if (Process.GetProcessesByName(LONG_TERM_ARCHIVE).Length == 0)
                            {
                                val = new ResultValue(ResultState.Critical);
                                sb.AppendLine("--ERROR: Longtime archiving is not running(CDRecNG.exe)!");
                                showOverviewMessage = true;
                                result.State = ResultState.Critical;
                            }
                            else
                            {
                                val = new ResultValue(ResultState.Ok);
                            }
                            result.addValue("procLongInfo", val);
                        }

                        if (!ignoreMovieLx)
                        {
                            ResultValue val = null;
                            if (Process.GetProcessesByName(MOVE_LX).Length == 0)
                            {
                                sb.AppendLine("--ERROR:MediStar//MoviStar interface is not running(MOvLX.exe)!");
                                showOverviewMessage = true;
                                result.State = ResultState.Critical;
                                val = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                val = new ResultValue(ResultState.Ok);
                            }
                            result.addValue("procMediInfo", val);
                        }

                        // The OK line is printed only when at least one process check ran and none
                        // failed. With both ignored, the section shows only its heading.
                        if (!ignoreMovieLx || !ignoreCdRec)
                        {
                            if (!showOverviewMessage)
                            {
                                sb.AppendLine("Process Status: OK, all processes are running");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("MovieStar, process status", ex);
                        result.State = ResultState.Critical;
                        sb.AppendLine("--ERROR: No process information available");
                        result.addValue("noProcInfo", new ResultValue(ResultState.Critical));
                    }
                    #endregion

                    sb.AppendLine("");
                    sb.AppendLine("Performance Information");
                    sb.AppendLine("------------------------------------");

                    #region drvSpace
                    try
                    {
                        List<ResultValue> diskVals = new List<ResultValue>();
                        int diskInfo = 0;

                        // Both drives must resolve before any size is read. A failure in resolving
                        // them is caught just below and sets hasError, so the space checks are
                        // skipped.
                        DriveInfo driveInstall = null, driveArchive = null;
                        bool hasError = false;

                        //Get installation drive
                        string drvLetter = "Q";
                        string drvLTALetter= "R";
                        try
                        {
                            // Returns a bare drive letter such as "Q", which DriveInfo accepts as
                            // well as "Q:\".
                            drvLetter = getMovieStarInstallPath();
                            driveInstall = new DriveInfo(drvLetter);
                            // Reads the archive drive from the document server settings first. A
                            // non-empty archivePartition parameter then takes precedence.
                            drvLTALetter = getMovieStarClosedPath();
                            if (archivePartition != String.Empty)
                            {
                                drvLTALetter = archivePartition;
                                // Strips ":\" so that a value like "R:\" becomes "R", matching the
                                // letter form used in the report.
                                if (drvLTALetter.Contains(":\\"))
                                {
                                    drvLTALetter = drvLTALetter.Replace(":\\", "");
                                }
                            }
                            driveArchive = new DriveInfo(drvLTALetter);
                        }
                        catch (Exception ex)
                        {
                            log4.Error("MovieSTar, no access, network drives", ex);
                            hasError = true;
                            result.State = ResultState.Critical;
                            result.addValue("noAccess", new ResultValue(ResultState.Critical));
                            sb.AppendLine("--ERROR: In order to monitor network drives like Q and R you have to start the QuaneVex Sensorhub service with administrative priviliges");
                        }

                        if (!hasError)
                        {
                            //Calc available diskspace in percent
                            double driveInstallAvailableSpacePerc = Math.Round(((double)driveInstall.AvailableFreeSpace / driveInstall.TotalSize) * 100, 1);
                            double driveClosedAvailableSpacePerc = Math.Round((double)driveArchive.AvailableFreeSpace / driveArchive.TotalSize * 100, 1);

                            //Available space in Gigabytes
                            double driveInstallAvailableSpace = Math.Round(driveInstall.AvailableFreeSpace / 1024d / 1024d / 1024d, 1);
                            double driveInstallTotalSpace = Math.Round(driveInstall.TotalSize / 1024d / 1024d / 1024d, 1);

                            double driveClosedAvailableSpace = Math.Round(driveArchive.AvailableFreeSpace / 1024d / 1024d / 1024d, 1);
                            double driveClosedTotalSpace = Math.Round(driveArchive.TotalSize / 1024d / 1024d / 1024d, 1);


                            #region driveInstall
                            ResultValue driveInstallVal = null;
                            //Set state of drive
                            if (driveInstallAvailableSpace < 2)
                            {
                                driveInstallVal = new ResultValue(ResultState.Critical);
                                //No space free anymore, drive is full!
                                result.State = ResultState.Critical;
                                sb.AppendLine("--ERROR: Drive " + drvLetter + " (MOVISTAR), Free space is too low: " + driveInstallAvailableSpacePerc + " % (" + driveInstallAvailableSpace + " / " + driveInstallTotalSpace + " GB)");
                            }
                            else
                            {
                                driveInstallVal = new ResultValue(ResultState.Ok);
                                // diskInfo counts drives above their threshold, and the overview
                                // later compares it with the number of drives checked.
                                diskInfo++;
                                sb.AppendLine("--OK: Drive " + drvLetter + " (MOVISTAR), Free space is OK: " + driveInstallAvailableSpacePerc + " % (" + driveInstallAvailableSpace + " / " + driveInstallTotalSpace + " GB)");
                            }
                            driveInstallVal.addValue("drvLetter", drvLetter);
                            driveInstallVal.addValue("isMovieStr", "MOVISTAR");
                            driveInstallVal.addValue("perc", driveInstallAvailableSpacePerc);
                            driveInstallVal.addValue("availGB", driveInstallAvailableSpace);
                            driveInstallVal.addValue("totGB", driveInstallTotalSpace);
                            diskVals.Add(driveInstallVal);
                            #endregion

                            #region drivecClosed
                            ResultValue driveClosedVal = null;
                            //Set state of drive
                            if (driveClosedAvailableSpace < 9)
                            {
                                driveClosedVal = new ResultValue(ResultState.Critical);
                                //No space free anymore, drive is full!
                                result.State = ResultState.Critical;
                                sb.AppendLine("--ERROR: Drive " + drvLTALetter + " (MV LongtermArchiving), Free space is too low: " + driveClosedAvailableSpacePerc + " % (" + driveClosedAvailableSpace + " / " + driveClosedTotalSpace + " GB)");
                            }
                            else
                            {
                                driveClosedVal = new ResultValue(ResultState.Ok);
                                diskInfo++;
                                sb.AppendLine("--OK: Drive " + drvLTALetter + " (MV LongtermArchiving), Free space is OK: " + driveClosedAvailableSpacePerc + " % (" + driveClosedAvailableSpace + " / " + driveClosedTotalSpace + " GB)");
                            }
                            driveClosedVal.addValue("drvLetter", drvLTALetter);
                            driveClosedVal.addValue("isMovieStr", "MV LongtermArchiving");
                            driveClosedVal.addValue("perc", driveClosedAvailableSpacePerc);
                            driveClosedVal.addValue("availGB", driveClosedAvailableSpace);
                            driveClosedVal.addValue("totGB", driveClosedTotalSpace);
                            diskVals.Add(driveClosedVal);
                            #endregion

                            // Both drive values are always added when this point is reached.
                            // succCnt is 2 when both pass, 1 or 0 otherwise, and any value below 2
                            // makes the overview Critical.
                            if (diskVals.Count > 0)
                            {
                                //there were drives detected                                
                                    //check if all disks have passed, if not set the overall check to critcal
                                    ResultValue diskOVVal = null;
                                    if (diskInfo != diskVals.Count)
                                    {
                                        result.State = ResultState.Critical;
                                        diskOVVal = new ResultValue(ResultState.Critical);
                                    }
                                    else
                                    {
                                        diskOVVal = new ResultValue(ResultState.Ok);
                                    }
                                    diskOVVal.addValue("succCnt", diskInfo);
                                    diskVals.ForEach(item => diskOVVal.addValue("items", item));
                                    result.addValue("diskInfo", diskOVVal);
                                
                            }

                        }

                        
                    }
                    catch(Exception ex)
                    {
                        log4.Error("MoviStar driveSpace", ex);
                        result.addValue("noDrvSpace", new ResultValue(ResultState.Critical));
                        sb.AppendLine("--ERROR: Drivespace: No information was available");
                        result.State = ResultState.Critical;
                    }
                    #endregion

                    #region cpuram
                    try
                    {

                        // Starts with no state. cpuState, ramState and summaryState are added as
                        // values, and Critical from either helper also lowers the overall state.
                        ResultValue val = new ResultValue(ResultState.none);
                        bool cpuRamOk = true;
                      


                        //CPU
                        Result cpuResult = new Result("", 1, Guid.Empty.ToString());
                        cpuResult = cpuFuncs.getCPUHealth(90, false, cpuResult,interval,false,true);
                        if (cpuResult.State == ResultState.Critical)
                        {
                            result.State = ResultState.Critical;
                            cpuRamOk = false;
                            val.addValue("cpuState", ResultState.Critical);
                        }
                        else
                        {
                            val.addValue("cpuState", ResultState.Ok);
                        }
                        sb.AppendLine("");
                        sb.AppendLine("CPU Information");
                        // The CPU helper's own message text is copied into this report before its
                        // JSON is inspected. A later parse failure therefore keeps the CPU text
                        // but loses the RAM text.
                        sb.AppendLine(cpuResult.Message.ToString());

                        JObject cpuJson = cpuResult.toJson();
                        JObject data = null;
                        log4.Debug("CPU JSON: " + cpuJson.ToString());
                        // When the helper's JSON has no monstarted entry, the indexing throws and
                        // the empty catch leaves data null. That case is then treated as
                        // monitoring already running.
                        try
                        {
                            data = (JObject)cpuJson["data"]["monstarted"][0];
                        }
                        catch (Exception) { }
                        //Monitoring was just start, no info available  
                        if (data != null)
                        {
                            val.addValue("cpuMonStarted", 1);
                        }
                        else
                        {
                            //Monitoring was already active
                            string cpuUsage = ((JValue)((JObject)cpuJson["data"]["cpuTable"][0])["load"]).Value.ToString();
                            val.addValue("cpuUsage", cpuUsage);
                        }
                            

                        //RAM
                        sb.AppendLine("");
                        sb.AppendLine("RAM information");
                        Result ramResult = new Result("", 100, Guid.Empty.ToString());
                        // The threshold string is passed as is to the RAM helper, which parses it.
                        string ramThreshold = "10|%";
                        ramResult = ramFuncs.getRAMResult(ramThreshold, ramResult,false,true);
                        if (ramResult.State == ResultState.Critical)
                        {
                            result.State = ResultState.Critical;
                            val.addValue("ramState", ResultState.Critical);
                            cpuRamOk = false;
                        }
                        else
                        {
                            val.addValue("ramState", ResultState.Ok);
                        }

                        // Reuses cpuJson and data for the RAM result, so data must be reset to
                        // null before the next probe. Otherwise an earlier CPU value would count
                        // as RAM monitoring having started.
                        cpuJson = ramResult.toJson();
                        data = null;
                        
                        try
                        {
                            data = (JObject)cpuJson["data"]["monstarted"][0];
                        }
                        catch (Exception) { }
                        //Monitoring was just start, no info available    
                        if (data !=null)
                        {
                            val.addValue("ramMonStarted", 1);
                        }
                        else
                        {
                            //Monitoring was already active
                            string ramUsage = ((JValue)((JObject)cpuJson["data"]["ramInfo"][0])["valuePerc"]).Value.ToString();
                            val.addValue("ramUsage", ramUsage);
                        }

                        sb.AppendLine(ramResult.Message.ToString());

                        
                        // summaryState is Critical if either CPU or RAM was Critical, and Ok only
                        // when both passed.
                        if (cpuRamOk)
                        {
                            val.addValue("summaryState", ResultState.Ok);
                        }
                        else
                        {
                            val.addValue("summaryState", ResultState.Critical);
                        }

                        result.addValue("perfInfo", val);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("MoviStar cpu,ram", ex);
                        result.addValue("noCpuRamInfo", new ResultValue(ResultState.Critical ));
                        sb.AppendLine("--ERROR: CPU\\RAM, No information was available");
                        result.State = ResultState.Critical;
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    log4.Debug("MovieStar, unknown error funcs", ex);
                    sb.AppendLine("An unknown error occured during the execution of our MovieStar Health check");
                    result.State = ResultState.Critical;
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                }
            }            
            // Always runs, even when the install check failed, so the caller gets whatever report
            // was built so far.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Func to get the MovieStar closed data partition letter
        /// </summary>
        /// <returns></returns>
        private string getMovieStarClosedPath()
        {
            // The default "R" is returned when the settings file is missing or unreadable, or when
            // it lists no folder of type 1.
            string moviePath = "R"; //default
            try
            {
                // The settings file is looked up under the machine-wide application data folder,
                // not under a user profile.
                string mSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"CG\Archive\Configuration\settings_documentserver.xml");
                if (File.Exists(mSettings))
                {
                    log4.Debug("Settings found");
                    XmlDocument xmldoc = new XmlDocument();
                    // Setting XmlResolver to null stops the document from loading external DTDs or
                    // entities while it is parsed.
                    xmldoc.XmlResolver = null;
                    string xmlText = string.Empty;

                    // The file is opened read-only with FileShare.ReadWrite, so it can still be
                    // read while another process holds it open for writing.
                    using (StreamReader file = new StreamReader(File.Open(mSettings, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        xmlText = file.ReadToEnd();
                    }

                    xmldoc.LoadXml(xmlText);


                    if (xmldoc != null)
                    {
                        // Each child of DataFolders is expected to have its path as first child
                        // and its type as last child. A node with no children throws a null
                        // reference, the catch below logs it, and the letter found so far is
                        // returned.
                        foreach (XmlNode node in xmldoc.SelectNodes("/DocServer/DataFolders/*"))
                        {
                            log4.Debug("entered xml node");
                            string xmlPath = node.FirstChild.InnerText;
                            string xmlType = node.LastChild.InnerText;
                            log4.Debug("path: " + xmlPath + " type: " + xmlType);
                            // Only entries of type "1" are used. If several match, the last one in
                            // document order wins. Example: "R:\Closed" has root "R:\", which
                            // becomes "R".
                            if (xmlType == "1")
                            {
                                log4.Debug("type1");
                                moviePath = Path.GetPathRoot(xmlPath);
                                // A UNC path has a root such as \\server\share, which contains no
                                // ":\", so it is returned unchanged.
                                if (moviePath.Contains(":\\"))
                                {
                                    moviePath = moviePath.Replace(":\\", "");
                                }
                            }
                        }
                    }
                }
                else
                {
                    log4.Debug("MovieStarConfig not found at " + mSettings);
                }
            }
            catch (Exception ex)
            {
                log4.Error("MoviStar closedPath dir", ex);
            }
            log4.Debug("path return: " + moviePath);
            return moviePath;
        }

        /// <summary>
        /// Func to get the MovieStar installation path
        /// </summary>
        /// <returns></returns>
        public string getMovieStarInstallPath()
        {
            RegistryKey rkMInfo = null;
            string moviePath = "Q";
            try
            {
                // On a machine reported as 64-bit, the 32-bit registry view under Wow6432Node is
                // tried first and the native key second.
                if (OSTools.getArchitecture() == 64)
                {
                    rkMInfo = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\CG\PACS");
                    if (rkMInfo == null)
                    {
                        rkMInfo = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CG\PACS");
                    }
                    // If neither key can be opened, rkMInfo is null and this line throws. The
                    // empty catch then leaves the default "Q" in place.
                    moviePath = Path.GetPathRoot(rkMInfo.GetValue("InstallDir", "Q").ToString());
                    // A value with no root yields an empty string from GetPathRoot, so ServerPath
                    // is tried next. The "Q" default passed to GetValue is a bare letter and also
                    // has no root.
                    if (moviePath == String.Empty)
                    {
                        moviePath = Path.GetPathRoot(rkMInfo.GetValue("ServerPath", "Q").ToString());
                    }
                    // Turns "Q:\" into "Q" so the result is a bare drive letter.
                    if (moviePath.Contains(":\\"))
                    {
                        moviePath = moviePath.Replace(":\\", "");
                    }
                    
                }
                else
                {
                    rkMInfo = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CG\PACS");
                    moviePath = Path.GetPathRoot(rkMInfo.GetValue("InstallDir", "Q").ToString());
                    if (moviePath == String.Empty)
                    {
                        moviePath = Path.GetPathRoot(rkMInfo.GetValue("ServerPath", "Q").ToString());
                    }
                    if (moviePath.Contains(":\\"))
                    {
                        moviePath = moviePath.Replace(":\\", "");
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The key is always closed, whether the lookup succeeded or not. A failure while
                // closing is ignored so that the letter found is still returned.
                try
                {
                    if (rkMInfo != null)
                    {
                        rkMInfo.Close();
                        rkMInfo = null;
                    }
                }
                catch (Exception) { }
            }

            return moviePath;
        }
        /// <summary>
        /// Detects an install only by the fixed directory Q:\Moviestar. It returns false when that
        /// directory is missing or cannot be checked.
        /// </summary>
        public bool isInstalled()
        {
            bool hasInstall = false;
            try
            {
                    try
                    {
                        //Check if Movie Star Installation exists
                        if (Directory.Exists(@"Q:\Moviestar"))
                        {
                            hasInstall = true;
                        }                           
                    }
                    catch (Exception) { }                    
            }
            catch (Exception)
            {
                hasInstall = false;
            }
            return hasInstall;
        }
    }
    /// <summary>
    /// A class to monitor MovieStar health checks
    /// </summary>
    [AgentAttribute("MoviStarHealthAgent", "CFABDC12-C3F0-4b9b-AB44-696EB988F5F2", true, Author = "Alex Sample", Version = "1.0", CreateDate = "30.04.2013", Category = "Operating System")]
    public class MoviStarHealthAgent : GenericAgent
    {
        /// <summary>
        /// Logs under the same name as MoviStarFuncs, so both classes appear as one source in the
        /// log.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MoviStarHealthAgent));
        /// <summary>
        /// One MoviStarFuncs per agent instance, reused by execute and getConfigurations.
        /// </summary>
        private MoviStarFuncs funcs = new MoviStarFuncs();
        /// <summary>
        /// Execute all checks in this function
        /// </summary>
        /// <returns>The result of the execution</returns>
        public override Result execute()
        {
            // The result is created as "main" with the agent's Guid. getMovieStarHealth then fills
            // this same instance.
            Result result = new Result("main", 100, Guid);
            try
            {
                //Get the Params
                String archPart = String.Empty;
                // Both flags stay false when a parameter is missing or is not a valid boolean,
                // because TryParse yields false on failure. In that case the process checks still
                // run.
                Boolean mstar = false, cd = false;
               
                if(!isParameterEmpty("movieLX")){
                    Boolean.TryParse(Parameter["movieLX"] , out mstar);                    
                }

                if (!isParameterEmpty("ignoreCDRec"))
                {                    
                    Boolean.TryParse(Parameter["ignoreCDRec"], out cd);
                }

                if (!isParameterEmpty("archivePart"))
                {
                    archPart = Parameter["archivePart"];                    
                }

                //Execute the checks
                result = funcs.getMovieStarHealth(archPart,cd, mstar, Interval, result);
               
            }
            catch (Exception ex)
            {
                log4.Debug("MovieStarHealth, execute", ex);
                result.Message = "An unknown error occured during the initalisation of our MovieStar Health check";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }
            // Added on every path, including the error path, so consumers always find a summary
            // with the final state.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }
        /// <summary>
        /// Ignores the information argument and lists every fixed, ready drive. Each drive is keyed
        /// by its letter, so "C:\" gives "C", and its text is the volume label plus the total size,
        /// or the size alone when the label is empty.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();

            try
            {
              List<DriveInfo> drives = getDrives();
              if (drives.Count == 0)
              {
                  data.setError("No drives found!");
              }
              else
              {
                  foreach (DriveInfo d in drives)
                  {
                      GenericUnit totalSpace = new GenericUnit(d.TotalSize, QuaneVex.DataTypes.Enums.MeasurementUnit.Bytes);
                      string radeText = d.VolumeLabel == String.Empty ? totalSpace.ToString(MeasurementUnit.Byte) : d.VolumeLabel + " - " + totalSpace.ToString(MeasurementUnit.Byte);
                      data.addValue(d.Name[0].ToString(), radeText);                    
                  }                 
              }
            }
            catch(Exception ex)
            {
                log4.Debug("MovieStarHealth, getRemoteData", ex);
                data.setError("No drive data available!");
            }

            return data;
        }

        /// <summary>
        /// Builds the same key and text pairs as getRemoteData, passes each through keyLabelToJson,
        /// joins them with commas, and trims the last comma before adding the closing bracket.
        /// </summary>
        private String getDrivesAsJson()
        {            
            List<DriveInfo> drives = getDrives();
            
            //Json
            string json = "[";
            foreach (DriveInfo d in drives)
            {
                GenericUnit totalSpace = new GenericUnit(d.TotalSize, QuaneVex.DataTypes.Enums.MeasurementUnit.Bytes);
                string driveText = d.VolumeLabel == String.Empty ? totalSpace.ToString(MeasurementUnit.Byte) : d.VolumeLabel + " - " + totalSpace.ToString(MeasurementUnit.Byte);
                json += keyLabelToJson(d.Name[0].ToString(), driveText);
                json += ",";
            }
            json = json.Substring(0, json.Length - 1);
            json += "]";

            return json;
        }

        private List<DriveInfo> getDrives()
        {
            List<DriveInfo> used_drives = new List<DriveInfo>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Only fixed drives that report IsReady are kept, so removable, network and
                // not-ready drives never reach a TotalSize read.
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                {
                    used_drives.Add(drive);
                }
            }

            return used_drives;
        }

        
        /// <summary>
        /// Offers one default configuration, with archivePart set to "R", only when isInstalled
        /// finds the install directory. Any error yields an empty list.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();

            try
            {
                if (funcs.isInstalled())
                {
                    AgentConfiguration config = new AgentConfiguration(AgentType, "Movie Star Health", 120);
                    config.addSetting("archivePart", "R");                    
                    configs.Add(config);
                }
            }
            catch(Exception)
            {

            }
            return configs;
        }
    }
}
