/*
 * Checks the health of a MediStar installation and writes both a readable report and structured
 * values into a Result. getMediStarHealth first calls isInstalled, which stores in installInfo
 * which of three service naming variants exists. The service checks then use that index to pick
 * the ISAM, RPCI and ISMON names before checking the fixed Oracle services. After that the method
 * checks the DDE process, pings the Oracle listener with tnsping, checks free space on C and on
 * the drive GetMediStarDrive derives, and gathers CPU and RAM results from CPUFuncs and
 * RAMFunctions. Each section catches its own exceptions, sets the result to Error and appends
 * lines to one shared StringBuilder, which becomes the result message at the end.
 */
using System;
using System.Text;


using log4net;

using QuaneVex.Agents.CPUAgent;
using QuaneVex.Agents.RAMAgent;

using QuaneVex.DataTypes.Agents;

using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent;

namespace QuaneVex.Agents.MediStarHealthAgent
{


    /// <summary>
    /// installInfo is instance state: isInstalled writes it and the service checks in the same
    /// getMediStarHealth call read it, so the install check must run before any service is queried.
    /// </summary>
    class MediStarFuncs
    {
        /// <summary>
        /// Helper instances for the CPU and RAM sections; they live as long as this object and are
        /// reused on every call.
        /// </summary>
        CPUFuncs cpuFuncs = new CPUFuncs();
        RAMFunctions ramFuncs = new RAMFunctions();

        /// <summary>
        /// The logger is keyed on the agent type, so this class logs under the same logger name as
        /// MediStarHealthAgent.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MediStarHealthAgent));

        /// <summary>
        /// Each service exists in three naming variants; installInfo 0 selects the first group, 1
        /// the _OLD group and 2 the _ANOTHER group.
        /// </summary>
        private const String MEDISTAR_ISAM = "Medistar ISAM";
        private const String MEDISTAR_ISAM_OLD = "MS_ISAM";
        private const String MEDISTAR_ISAM_ANOTHER = "MS ISAM";
        private const String MEDISTAR_RPCI = "Medistar RPCI";
        private const String MEDISTAR_RPCI_OLD = "MS_RPCI";
        private const String MEDISTAR_RPCI_ANOTHER = "MS RPCI";
        private const String MEDISTAR_ISMON_OLD = "MS_ISMON";
        private const String MEDISTAR_ISMON_ANOTHER = "MS ISMON";
        private const String MEDISTAR_ISMON = "Medistar ISMON";
        /// <summary>
        /// The Oracle database service is checked under this fixed name whatever installInfo holds.
        /// </summary>
        private const String ORACLE_SERVICE = "OracleServiceMEDISTAR";
        /// <summary>
        /// The 11g listener name is used only when querying the 19 listener throws.
        /// </summary>
        private const String ORACLE_LISTENER = "OracleOraDb11g_home1TNSListener";
        private const String ORACLE_LISTENER19 = "OracleOraDB19Home1TNSListener";
        private const String CG_PACS_DB = "CG PACS Database Server";
        private const String CG_PACS_DICOM = "CG PACS DICOM Master Server";
        private const String CG_PACS_DOCUMENT = "CG PACS Document Server";
        private const String CG_PACS_FAX = "CG PACS Fax Server";
        /// <summary>
        /// Process.GetProcessesByName takes a name without the .exe extension.
        /// </summary>
        private const String DDE_PROC = "DSCM";
        private const String MOVE_LX = "MovLX";

        int installInfo = 0;

        /// <summary>
        /// Runs every check section in order and returns the same Result it was given, with state,
        /// values, measurements and message filled in. An empty listenerName skips the tnsping
        /// section, interval is passed through to the CPU check, and maxLoad is used only to build
        /// the RAM limit.
        /// </summary>
        public Result getMediStarHealth(string listenerName,bool ignoreDDE, int maxLoad, int interval, Result result)
        {
            StringBuilder strBld = new StringBuilder();
            strBld.AppendLine("MediStar Health");
            strBld.AppendLine("-----------------------------------");


            try
            {
                // Replaces any earlier measurements, so the only measurement added later is the
                // listener latency.
                result.MeasurementValues = new DataTypes.Agents.MeasurementValues(MeasurementUnit.Seconds);


                    // A failed install check sets Error, which makes the check at the main block
                    // fail, so the message then holds only the header and this error line.
                    if (!this.isInstalled())
                    {
                        strBld.AppendLine("--ERROR: No MediStar installation found!");
                        result.State = ResultState.Error;
                        result.addValue("notInstalled", new ResultValue(ResultState.Error));
                    }

            }
            catch (Exception ex)
            {
                log4.Debug("MediStar, install check", ex);
                strBld.AppendLine("An unknown error occured during the initalisation of our MediStar Health check");
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }




            // The later sections run only if the state is still Success here. Once inside, a
            // failing section sets Error but does not stop the sections after it.
            if (result.State == ResultState.Success)
            {

                /// SERVICES
                try
                {
                    // Any exception while querying a service, such as reading Status of a service
                    // that does not exist, ends all remaining service checks at once and is
                    // recorded as noSvcInfo.
                    try{

                        List<ResultValue> svcLst = new List<ResultValue>();
                        // succCnt counts services found Running; it is compared with the number of
                        // list entries to build the overview value.
                        int succCnt = 0;

                        /// MedIStar
                        String svcName = String.Empty;
                        // Picks the ISAM name variant that isInstalled found.
                        switch (installInfo)
                        {
                            case 0:
                                svcName = MEDISTAR_ISAM;
                                break;
                            case 1:
                                svcName = MEDISTAR_ISAM_OLD;
                                break;
                            case 2:
                                svcName = MEDISTAR_ISAM_ANOTHER;
                                break;
                        }

                        // Each service follows one pattern: a state other than Running gives an
                        // Error entry and a report line, Running increments succCnt, and every
                        // entry records service name, display name and state.
                        using (ServiceController svc = new ServiceController(svcName))
                        {

                            ResultValue svcVal = null;
                            // Any status other than Running, including StartPending or Paused,
                            // counts as a failure.
                            if (svc.Status != ServiceControllerStatus.Running)
                            {
                                strBld.AppendLine("--ERROR: Service " + svc.DisplayName + " has a bad state: " + svc.Status);
                                result.State = ResultState.Error;
                                svcVal = new ResultValue(ResultState.Error);

                            }
                            else
                            {
                                succCnt++;
                                svcVal = new ResultValue(ResultState.Success);
                            }
                            svcVal.addValue("svcName", svc.ServiceName);
                            svcVal.addValue("dispName", svc.DisplayName);
                            svcVal.addValue("svcState", svc.Status.ToString());

                            svcLst.Add(svcVal);
                        }


                        /// MediStar RPCI Server
                        svcName = string.Empty;
                        // Same variant choice for the RPCI service.
                        switch (installInfo)
                        {
                            case 0:
                                svcName = MEDISTAR_RPCI;
                                break;
                            case 1:
                                svcName = MEDISTAR_RPCI_OLD;
                                break;
                            case 2:
                                svcName = MEDISTAR_RPCI_ANOTHER;
                                break;
                        }

                        using (ServiceController svcMSRPCI = new ServiceController(svcName))
                        {
                            ResultValue svcVal = null;
                            if (svcMSRPCI.Status != ServiceControllerStatus.Running)
                            {
                                strBld.AppendLine("--ERROR: Service " + svcMSRPCI.DisplayName + " has a bad state: " + svcMSRPCI.Status);
                                result.State = ResultState.Error;
                                svcVal = new ResultValue(ResultState.Error);

                            }
                            else
                            {
                                succCnt++;
                                svcVal = new ResultValue(ResultState.Success);
                            }
                            svcVal.addValue("svcName", svcMSRPCI.ServiceName);
                            svcVal.addValue("dispName", svcMSRPCI.DisplayName);
                            svcVal.addValue("svcState", svcMSRPCI.Status.ToString());

                            svcLst.Add(svcVal);
                        }


                        /// ISMon
                        svcName = string.Empty;
                        // Same variant choice for the ISMON service.
                        switch (installInfo)
                        {
                            case 0:
                                svcName = MEDISTAR_ISMON;
                                break;
                            case 1:
                                svcName = MEDISTAR_ISMON_OLD;
                                break;
                            case 2:
                                svcName = MEDISTAR_ISMON_ANOTHER;
                                break;
                        }
                        using (ServiceController svc = new ServiceController(svcName))
                        {

                            ResultValue svcVal = null;
                            if (svc.Status != ServiceControllerStatus.Running)
                            {
                                strBld.AppendLine("--ERROR: Service " + svc.DisplayName + " has a bad state: " + svc.Status);
                                result.State = ResultState.Error;
                                svcVal = new ResultValue(ResultState.Error);

                            }
                            else
                            {
                                succCnt++;
                                svcVal = new ResultValue(ResultState.Success);
                            }
                            svcVal.addValue("svcName", svc.ServiceName);
                            svcVal.addValue("dispName", svc.DisplayName);
                            svcVal.addValue("svcState", svc.Status.ToString());

                            svcLst.Add(svcVal);
                        }


                        /// Oracle Service
                        using (ServiceController svc = new ServiceController(ORACLE_SERVICE))
                        {

                            ResultValue svcVal = null;
                            if (svc.Status != ServiceControllerStatus.Running)
                            {
                                strBld.AppendLine("--ERROR: Service " + svc.DisplayName + " has a bad state: " + svc.Status);
                                result.State = ResultState.Error;
                                svcVal = new ResultValue(ResultState.Error);

                            }
                            else
                            {
                                succCnt++;
                                svcVal = new ResultValue(ResultState.Success);
                            }
                            svcVal.addValue("svcName", svc.ServiceName);
                            svcVal.addValue("dispName", svc.DisplayName);
                            svcVal.addValue("svcState", svc.Status.ToString());

                            svcLst.Add(svcVal);
                        }


                        /// Oracle Listener
                        Boolean pass = false;
                        // The 19 listener is tried first; if querying it throws, pass stays false
                        // and the 11g listener is checked instead.
                        try
                        {
                            using (ServiceController svc = new ServiceController(ORACLE_LISTENER19))
                            {
                                log4.Debug("Check for new Oracle listener... ");
                                ResultValue svcVal = null;
                                if (svc.Status != ServiceControllerStatus.Running)
                                {
                                    strBld.AppendLine("--ERROR: Service " + svc.DisplayName + " has a bad state: " + svc.Status);
                                    result.State = ResultState.Error;
                                    svcVal = new ResultValue(ResultState.Error);

                                }
                                else
                                {
                                    succCnt++;
                                    svcVal = new ResultValue(ResultState.Success);
                                }
                                svcVal.addValue("svcName", svc.ServiceName);
                                svcVal.addValue("dispName", svc.DisplayName);
                                svcVal.addValue("svcState", svc.Status.ToString());

                                svcLst.Add(svcVal);
                                // pass is set only after the entry has been added, so a listener
                                // that was checked successfully is never checked a second time
                                // under the old name.
                                pass = true;
                            }
                        }
                        catch (Exception)
                        {
                            log4.Debug("New Oracle listener not found. Using old one... ");
                            
                            pass = false;
                        }

                        if (!pass)
                        {
                            // This fallback has no catch of its own; if the old listener is
                            // missing as well, the outer service catch records noSvcInfo.
                            using (ServiceController svc = new ServiceController(ORACLE_LISTENER))
                            {
                                log4.Debug("Checking for old listener...  ");
                                ResultValue svcVal = null;
                                if (svc.Status != ServiceControllerStatus.Running)
                                {
                                    strBld.AppendLine("--ERROR: Service " + svc.DisplayName + " has a bad state: " + svc.Status);
                                    result.State = ResultState.Error;
                                    svcVal = new ResultValue(ResultState.Error);

                                }
                                else
                                {
                                    succCnt++;
                                    svcVal = new ResultValue(ResultState.Success);
                                }
                                svcVal.addValue("svcName", svc.ServiceName);
                                svcVal.addValue("dispName", svc.DisplayName);
                                svcVal.addValue("svcState", svc.Status.ToString());

                                svcLst.Add(svcVal);
                            }
                        }

                        // The state was Success on entry to this block, so it is still Success
                        // here only if no service check failed.
                        if (result.State == ResultState.Success)
                        {
                            strBld.AppendLine("Service Status: OK, all services are running!");
                        }

                        if (svcLst.Count > 0)
                        {

                            ResultValue svcOVVal = null;
                            // Example: five entries with four running gives succCnt 4, which
                            // differs from 5, so the overview is Error with startCnt 4.
                            if (succCnt != svcLst.Count)
                            {
                                result.State = ResultState.Error;
                                svcOVVal = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                svcOVVal = new ResultValue(ResultState.Success);
                            }
                            svcOVVal.addValue("startCnt", succCnt);
                            // Every service entry is added under the same key, "items".
                            svcLst.ForEach(item => svcOVVal.addValue("items", item));
                            result.addValue("svcInfo", svcOVVal);

                        }

                    }
                    catch (Exception ex)
                    {
                        log4.Error("MediStart serviceHealth", ex);
                        result.addValue("noSvcInfo", new ResultValue(ResultState.Error));
                        strBld.AppendLine("--ERROR: Service Status: No information was available");
                        result.State = ResultState.Error;
                    }

                /// PROCESSES
                strBld.AppendLine();
                strBld.AppendLine("Process Overview");
                strBld.AppendLine("-----------------------------------");

                if (!ignoreDDE)
                {
                    /// PROCESSES
                    try
                    {
                        ResultValue val = null;
                        Boolean erg = false;

                        // Any running process with this name counts; no process found means the
                        // DDE interface is reported as down.
                        if (Process.GetProcessesByName(DDE_PROC).Length == 0)
                        {
                            val = new ResultValue(ResultState.Error);
                            strBld.AppendLine("--ERROR: DDE interface is not running(DSCM.exe)!");
                            erg = true;
                        }
                        else
                        {
                            val = new ResultValue(ResultState.Success);
                            val.addValue("isRun", 1);
                        }
                        // isDDE is added in both cases, while isRun appears only when the process
                        // was found.
                        val.addValue("isDDE", 1);



                        result.addValue("procInfo", val);

                        if (erg)
                        {
                            result.State = ResultState.Error;
                        }
                        else
                        {
                            strBld.AppendLine("--OK: Process Status: OK, all processes are running");
                        }

                    }
                    catch (Exception ex)
                    {
                        log4.Error("MediStar processHealth", ex);
                        result.addValue("noProcInfo", new ResultValue(ResultState.Error));
                        strBld.AppendLine("--ERROR: Process Status: No information was available");
                        result.State = ResultState.Error;
                    }
                }
                else
                {
                    // With ignoreDDE set, no procInfo value is added at all.
                    strBld.AppendLine("--INFO: Process Status: ignored DDE status");
                }
                    /// LISTENER
                    try
                    {
                        strBld.AppendLine();
                        strBld.AppendLine("Oracle Listener");
                        strBld.AppendLine("-------------------------------------------");

                        // Only an exactly empty name skips the ping; execute supplies "MEDISTAR"
                        // when the parameter is empty.
                        if (listenerName == string.Empty)
                        {
                            strBld.AppendLine("Oracle Listener Status: skipped");
                        }
                        else
                        {

                            Process tnsProc = new Process();
                            // Quotes are stripped, trailing backslashes are removed and the name
                            // is wrapped in quotes; for example MEDI"STAR\ becomes "MEDISTAR".
                            ProcessStartInfo tnsStartInfo = new ProcessStartInfo("tnsping", "\"" + listenerName.Replace("\"", string.Empty).TrimEnd('\\') + "\"");
                            tnsStartInfo.UseShellExecute = false;
                            tnsStartInfo.CreateNoWindow = true;
                            tnsStartInfo.RedirectStandardOutput = true;
                            tnsProc.StartInfo = tnsStartInfo;
                            tnsProc.Start();
                            // ReadToEnd blocks until tnsping closes its output stream; the block
                            // below kills the process only if it is still running after that.
                            string output = tnsProc.StandardOutput.ReadToEnd();

                            try
                            {
                                if (tnsProc != null)
                                {
                                    if (tnsProc.HasExited == false)
                                    {
                                        tnsProc.Kill();
                                        tnsProc.Close();
                                        tnsProc = null;
                                    }
                                }
                            }
                            catch (Exception) { }

                            // lat -1 means no latency was parsed, and an empty status means no
                            // recognised line was found.
                            int lat = -1;
                            String status = string.Empty;
                            using (StringReader rd = new StringReader(output))
                            {
                                string line = string.Empty;

                                while ((line = rd.ReadLine()) != null)
                                {

                                    // Example: for "OK (30 msec)", IndexOf("(") is 3 and
                                    // IndexOf("ms") is 7, so Substring(4, 3) gives "30 ", which
                                    // trims to 30, and the status becomes "OK". The first line
                                    // that matches ends the loop.
                                    if ((line.Contains("OK") && line.Contains("ms") && line.Contains("(") && line.Contains(")")) || line.Contains("ORA-01017"))
                                    {
                                        //OK (30 msec)
                                        log4.Error("line:" + line);
                                        
                                        lat = Int32.Parse(line.Substring(line.IndexOf("(") + 1, line.IndexOf("ms") - line.IndexOf("(") - 1).Trim());
                                        status = line.Substring(0, line.IndexOf("(")).Trim();
                                        break;
                                    }
                                    else if (line.Contains("TNS"))
                                    {
                                        status = line;
                                        lat = -1;
                                    }

                                }

                            }

                            // With no recognised line, the whole tnsping output is stored under
                            // msg so it can be inspected.
                            if (status == string.Empty)
                            {
                                strBld.AppendLine("--ERROR: No status information was available. Output of tnsping is : " + output);
                                ResultValue noTnsPing = new ResultValue(ResultState.Error);
                                noTnsPing.addValue("msg",output);
                                result.addValue("noTnsPingAvail", noTnsPing);
                                result.State = ResultState.Error;
                            }
                            else
                            {
                                ResultValue orclVal = null;
                                // A status containing ORA-01017 is counted as success in the same
                                // way as OK.
                                if (status.Contains("OK")|| status.Contains("ORA-01017"))
                                {
                                    orclVal = new ResultValue(ResultState.Success);
                                    strBld.AppendLine("--OK: Oracle Listener status is OK, Latency is " + lat + " ms");
                                }
                                else
                                {
                                    orclVal = new ResultValue(ResultState.Error);
                                    result.State = ResultState.Error;
                                    strBld.AppendLine("--ERROR: Oracle Listener status is BAD (" + status + ")");
                                }

                                orclVal.addValue("status", status);
                                orclVal.addValue("latency", lat);

                                result.addValue("tnsPing", orclVal);
                            }

                            // The measurement is named from the listener, for example "Listener
                            // MEDISTAR", and is added only when a latency was parsed.
                            if (lat != -1)
                            {
                                result.MeasurementValues.setValue("Listener " + listenerName, lat);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        log4.Error("MediStar oracleListener", ex);
                        result.addValue("noListener", new ResultValue(ResultState.Error));
                        strBld.AppendLine("--ERROR: Oracle Listener Status: No information was available");
                        result.State = ResultState.Error;
                    }

                /// PRESSURE
                strBld.AppendLine("");
                strBld.AppendLine("Performance Information");
                strBld.AppendLine("------------------------------------");
                // An empty drive letter means MEDISTARDIR points to a UNC path, and the drive
                // section is skipped.
                String mDrive = GetMediStarDrive();


                log4.Debug("Driveletter: " + mDrive);

                if (!String.IsNullOrEmpty(mDrive))
                {   
                    ///// DRIVE SPACE
                    try
                    {
                        // C is always treated as the OS drive.
                        DriveInfo osDrive = new DriveInfo("C");
                        DriveInfo mDrv = null;
                        if (!mDrive.Equals("D"))
                        {
                            mDrv = new DriveInfo(mDrive);
                        }
                        else
                        {
                            mDrv = new DriveInfo("D");
                        }


                        // Free space as a percentage with one decimal; for example 20 GB free of
                        // 100 GB gives 20.0.
                        double osDrvFree = Math.Round(((double)osDrive.AvailableFreeSpace / (double)osDrive.TotalSize) * 100, 1);
                        double mDrvFree = Math.Round(((double)mDrv.AvailableFreeSpace / (double)mDrv.TotalSize) * 100, 1);

                        // Sizes use 1024^3 bytes per GB; 5368709120 bytes gives 5.0.
                        double osDrvAvailGB = Math.Round(osDrive.AvailableFreeSpace / 1024d / 1024d / 1024d, 1);
                        double osDrvTotGB = Math.Round(osDrive.TotalSize / 1024d / 1024d / 1024d, 1);

                        double mDrvAvailGB = Math.Round(mDrv.AvailableFreeSpace / 1024d / 1024d / 1024d, 1);
                        double mDrvTotGB = Math.Round(mDrv.TotalSize / 1024d / 1024d / 1024d, 1);


                        List<ResultValue> opVal = new List<ResultValue>();
                        int succCnt = 0;

                        ResultValue val = null;
                        // The limit is compared with the rounded value, so 1.96 GB rounds to 2.0
                        // and passes the 2 GB check.
                        if (osDrvAvailGB < 2)
                        {
                            val = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                            strBld.AppendLine("--ERROR: Drive C (OS): Free space is too low: " + osDrvFree + " % (" + osDrvAvailGB + " / " + osDrvTotGB + " GB)");
                        }
                        else
                        {
                            succCnt++;
                            val = new ResultValue(ResultState.Success);
                            strBld.AppendLine("--OK: Drive C (OS): Free space is OK: " + osDrvFree + " % (" + osDrvAvailGB + " / " + osDrvTotGB + " GB)");
                        }
                        val.addValue("drvLetter", "C");
                        val.addValue("isOS", 1);
                        val.addValue("perc", osDrvFree);
                        val.addValue("availGB", osDrvAvailGB);
                        val.addValue("totGB", osDrvTotGB);
                        opVal.Add(val);
                        ///

                        ResultValue val2 = null;
                        /// D (MediStar) usually
                        if (mDrvAvailGB < 9)
                        {
                            // The MediStar drive needs at least 9 GB free (rounded) to count as
                            // OK.
                            val2 = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                            strBld.AppendLine("--ERROR: Drive "+mDrive+" (MediStar): Free space is too low: " + mDrvFree + " % (" + mDrvAvailGB + " / " + mDrvTotGB + " GB)");
                        }
                        else
                        {
                            succCnt++;
                            val2 = new ResultValue(ResultState.Success);
                            strBld.AppendLine("--OK: Drive " + mDrive + " (MediStar): Free space is OK: " + mDrvFree + " % (" + mDrvAvailGB + " / " + mDrvTotGB + " GB)");
                        }
                        val2.addValue("drvLetter", "D");
                        val2.addValue("perc", mDrvFree);
                        val2.addValue("availGB", mDrvAvailGB);
                        val2.addValue("totGB", mDrvTotGB);
                        opVal.Add(val2);
                        ///
                            if (opVal.Count > 0)
                            {

                                ResultValue diskOVVal = null;
                                // There are two drive entries, so either drive below its limit
                                // makes the overview Error.
                                if (succCnt != opVal.Count)
                                {
                                    result.State = ResultState.Error;
                                    diskOVVal = new ResultValue(ResultState.Error);
                                }
                                else
                                {
                                    diskOVVal = new ResultValue(ResultState.Success);
                                }
                                diskOVVal.addValue("succCnt", succCnt);
                                opVal.ForEach(item => diskOVVal.addValue("items", item));
                                result.addValue("diskInfo", diskOVVal);

                            }

                    }
                    catch (Exception ex)
                    {
                        log4.Error("MediStar driveSpace", ex);
                        result.addValue("noDrvSpace", new ResultValue(ResultState.Error));
                        strBld.AppendLine("--ERROR: Drivespace: No information was available");
                        result.State = ResultState.Error;
                    }
                }
                else
                {
                    // The UNC case is recorded as a Warning value and leaves result.State
                    // unchanged.
                    result.addValue("noDrvSpaceUNC", new ResultValue(ResultState.Warning));
                    strBld.AppendLine("--INFO: Drivespace: UNC path detected, can not check drive.");
                }


                    /// CPU
                    /////////// CPU
                    try
                    {
                        // perfVals keeps its Warning state throughout; the outcomes are reported
                        // through cpuState, ramState and summaryState.
                        ResultValue perfVals = new ResultValue(ResultState.Warning);

                        bool cpuErr = false;


                        // A separate Result collects the CPU check, so only its state, message
                        // text and JSON values are carried into the main result.
                        Result cpuRes = new Result("",1,Guid.Empty.ToString());
                        // The first argument is fixed at 90, while interval comes from the agent.
                        cpuRes = cpuFuncs.getCPUHealth(90, false, cpuRes, interval, false, true);
                        if (cpuRes.State == ResultState.Error)                                     //If there were any issues with CPU Monitorings
                        {
                            result.State = ResultState.Error;
                            perfVals.addValue("cpuState", ResultState.Error);
                            cpuErr = true;
                        }
                        else
                        {
                            perfVals.addValue("cpuState", ResultState.Success);
                        }

                        strBld.AppendLine("");
                        strBld.AppendLine("CPU Information");
                        strBld.AppendLine(cpuRes.Message.ToString());
                        JObject cpuObj = cpuRes.toJson();
                        JObject haserror = null;
                        log4.Debug("CPU JSON: " + cpuObj.ToString());
                        try
                        {
                            // When data.monstarted[0] exists, usage is not read; a missing path
                            // throws, the exception is ignored here, and haserror stays null.
                            haserror = (JObject)cpuObj["data"]["monstarted"][0];
                        }
                        catch(Exception)
                        {

                        }

                        if (haserror != null)
                        {
                            perfVals.addValue("cpuMonStarted", 1);
                            
                        }
                        else
                        {
                            // This lookup of load in the first cpuTable row is not guarded, so a
                            // missing path throws into the CPU/RAM catch and the RAM part is lost
                            // too.
                            String cpuLD = ((JValue)((JObject)cpuObj["data"]["cpuTable"][0])["load"]).Value.ToString();
                            perfVals.addValue("cpuUsage", cpuLD);
                        }

                        /////////// RAM
                        strBld.AppendLine("");
                        strBld.AppendLine("RAM information");

                        Result ramRes = new Result("",1,Guid.Empty.ToString());
                        // The RAM limit is the inverse of maxLoad; maxLoad 90 gives the string
                        // "10|%".
                        int tmpRamMax = 100 - maxLoad;
                        ramRes = ramFuncs.getRAMResult(tmpRamMax.ToString()+"|%", ramRes, false, true);

                        if (ramRes.State == ResultState.Error)
                        {
                            result.State = ResultState.Error;
                            // cpuErr is set for RAM errors too, so summaryState covers both
                            // checks.
                            cpuErr = true;
                            perfVals.addValue("ramState", ResultState.Error);
                        }
                        else
                        {
                            perfVals.addValue("ramState", ResultState.Success);
                        }


                        // cpuObj is reused to hold the RAM JSON.
                        cpuObj = ramRes.toJson();
                        haserror = null;
                        try
                        {
                            haserror = (JObject)cpuObj["data"]["monstarted"][0];
                        }
                        catch (Exception)
                        {
                        }

                        if (haserror != null)
                        {
                            perfVals.addValue("ramMonStarted", 1);
                        }
                        else
                        {
                            // RAM usage comes from valuePerc in the first ramInfo row; this lookup
                            // is not guarded either.
                            String ramUsed = ((JValue)((JObject)cpuObj["data"]["ramInfo"][0])["valuePerc"]).Value.ToString();
                            perfVals.addValue("ramUsage", ramUsed);
                        }

                        if (cpuErr)
                        {
                            perfVals.addValue("summaryState", ResultState.Error);
                        }
                        else
                        {
                            perfVals.addValue("summaryState", ResultState.Success);
                        }


                        // The RAM text is appended only after the JSON handling, so an exception
                        // there leaves it out of the report.
                        strBld.AppendLine(ramRes.Message.ToString());


                        result.addValue("perfInfo", perfVals);


                    }
                    catch (Exception ex)
                    {
                        log4.Error("MediStar cpu,ram", ex);
                        result.addValue("noCpuRamInfo", new ResultValue(ResultState.Error));
                        strBld.AppendLine("--ERROR: CPU\\RAM, No information was available");
                        result.State = ResultState.Error;
                    }




                }
                catch (Exception ex)
                {
                    // Catches anything thrown in the main block outside the section handlers, such
                    // as from the report appends or the drive lookup call.
                    log4.Debug("MediStar, unknown error in funcs", ex);
                    strBld.AppendLine("An unknown error occured during the execution of our MediStar Health check");
                    result.State = ResultState.Error;
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }


            // The message is set on every path, including after a failed install check.
            result.Message = strBld.ToString();
            return result;
        }

        /// <summary>
        /// Probes the three ISAM names in order by reading Status, which throws for a service that
        /// does not exist. Each name found sets erg and overwrites installInfo, so the last variant
        /// found wins. If none is found, false is returned and installInfo keeps its earlier value.
        /// </summary>
        public Boolean isInstalled()
        {
            Boolean erg = false;
            /// IS-AM Check..
            try
            {
                ServiceController svc = new ServiceController(MEDISTAR_ISAM);
                try
                {
                    // Reading Status is the existence probe; the value itself is discarded.
                    svc.Status.ToString();
                    erg = true;
                    svc.Close();
                    svc = null;
                    installInfo = 0;
                }
                catch (Exception) { log4.Debug("Not found: Medistar ISAM"); svc = null; }

                try
                {
                    svc = new ServiceController(MEDISTAR_ISAM_OLD);
                    svc.Status.ToString();
                    erg = true;
                    svc.Close();
                    svc = null;
                    installInfo = 1;
                }
                catch (Exception) { log4.Debug("Not found: Medistar ISAM"); svc = null; }

                try
                {
                    svc = new ServiceController(MEDISTAR_ISAM_ANOTHER);
                    svc.Status.ToString();
                    erg = true;
                    svc.Close();
                    svc = null;
                    installInfo = 2;
                }
                catch (Exception) { log4.Debug("Not found: MS ISAM"); svc = null; }

            }
            catch (Exception ex)
            {
                log4.Debug("Exception common", ex);
                erg = false;
            }

            return erg;


        }
        /// <summary>
        /// Derives the drive letter from MEDISTARDIR: empty for a UNC path, "D" when the variable
        /// is unset or cannot be parsed, and otherwise its first character.
        /// </summary>
        private String GetMediStarDrive()
        {
            String drv = "D";

            try
            {
                // ExpandEnvironmentVariables leaves an unknown variable unchanged, so a result
                // that still starts with % means the variable is unset.
                string mPath = Environment.ExpandEnvironmentVariables("%MEDISTARDIR%");
                if (mPath != null && mPath.StartsWith(@"\\"))
                {
                    log4.Debug("UNC-Path detected. Not compatible! " + mPath);
                    return string.Empty;
                }
                if (mPath != null && mPath.StartsWith("%"))
                {
                    return drv;
                }
                // For example, "E:\MediStar" gives "E"; an empty value makes Substring throw, and
                // the catch keeps the default "D".
                drv = mPath.Substring(0, 1);
            }
            catch { }

            return drv;
        }

    }

}
