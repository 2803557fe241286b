/*
 * Produces a health report for an antivirus installation by reading registry keys and a WMI
 * namespace, turning each reading into named ResultValue entries plus a readable text.
 * AviraHealthAgent.execute hands in the configured thresholds and an existing Result.
 * getAviraUpdateInfo first calls isInstalled; only if the state is still Success does it query the
 * product, status, event log and licence objects, in that order. Every failed check sets
 * result.State to CriticalState and nothing here sets it back, so one failure makes the final
 * state Critical. The text gathered in a StringBuilder becomes result.Message at the end,
 * whichever path was taken.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Management; // needs wmi access rights ...
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Enums;
using System.Text;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.AviraHealthAgent
{
    public class AviraAntiVirusFuncs
    {
        /// <summary>
        /// The logger is keyed to the AviraHealthAgent type, so this class and the agent log under
        /// one logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AviraHealthAgent));
        /// <summary>
        /// gathers complete Information from Avira Products ( Free / Workstation / Business ) , ignores the "small" products
        /// </summary>
        /// <param name="daysLicense">max. Days left before an Error will be sent</param>
        /// <param name="daysUpdate">max. Days since last Pattern ( VDF = virus definition file </param>
        /// <param name="checkVirus">chek whether an virus there is in the scope of short time </param>
        /// <returns>Result object</returns>
        public Result getAviraUpdateInfo(int daysLicense, int daysUpdate, bool checkVirus, Result result)
        {
            // Values are added to the caller's Result rather than a new one, and a missing
            // MeasurementValues is created with Count as its unit first. daysLicense is compared
            // against days left on the licence, daysUpdate against the age of the pattern file.
            if (result.MeasurementValues == null)
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Count);
            // The message grows one section at a time (header, product, update, components,
            // viruses, licence) and is assigned to result.Message only at the very end.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Avira AntiVirus Health");
            sb.AppendLine("----------------------------------");

            try // detect install
            {
                // A false return and an exception are handled alike: a notInstalled entry,
                // Critical state and a text note. The Critical state then skips every WMI query
                // below.
                if (!isInstalled())
                {
                    result.addValue("notInstalled", new ResultValue(ResultState.CriticalState));
                    result.State = ResultState.CriticalState;
                    sb.AppendLine("Avira Antivir could not be found ( or the WMI feature is disabled)");
                }
            }
            catch (Exception e)
            {
                log4.Error("Avira Health detect install", e);
                result.addValue("notInstalled", new ResultValue(ResultState.CriticalState));
                result.State = ResultState.CriticalState;
                sb.AppendLine("Avira Antivir could not be found ( or the WMI feature is disabled)");
            }
      
            //read values via wmi => but avguard.exe must continue to run (?)
            if (result.State == ResultState.Success)
            {
                // The WMI section runs only if the state is still Success here, so it depends on
                // the Result arriving with Success, and a failed install check blocks it.
                ManagementScope connectScope = null;
                try
                {
                    // Building the scope does not connect. The connection is made on the first
                    // property read, so an absent namespace surfaces as an exception in the outer
                    // try and is reported as unknownErr.
                    connectScope = new ManagementScope("\\\\.\\root\\CIMV2\\Applications\\Avira_AntiVir");
                }
                catch (Exception)
                { }
                try
                {
                    if (connectScope != null)
                    {
                        string productName = "";
                        string productVersion = "";

                        DateTime lastLicenseUpdate = DateTime.MinValue;

                        DateTime vdfDate = DateTime.MinValue;
                        string vdfVersion = string.Empty;
                        int updateRequired = -1;

                        // The Product_Info instance with Identifier 0 is read with default
                        // options. Product_Name and Product_Version have no null guard, so a null
                        // value throws NullReferenceException and ends the whole WMI section in
                        // the outer catch.
                        ManagementPath pi = new ManagementPath("Product_Info.Identifier=\"0\"");
                        ManagementObject moni = new ManagementObject(connectScope, pi, new ObjectGetOptions());
                        productName = moni.Properties["Product_Name"].Value.ToString();
                        productVersion = moni.Properties["Product_Version"].Value.ToString();

                        // The date and pattern-version reads each have their own try, so a bad
                        // value only leaves the MinValue or empty default and is logged at debug
                        // level.
                        try
                        {
                            lastLicenseUpdate = ManagementDateTimeConverter.ToDateTime(moni.Properties["Last_Update_Date"].Value.ToString());
                        }
                        catch (Exception e)
                        {
                            log4.Debug("Avira last update parse err", e);
                        }
                        try
                        {
                            vdfVersion = moni.Properties["VDF_Version"].Value.ToString();
                        }
                        catch (Exception e)
                        {
                            log4.Debug("Avira vdf vers", e);
                        }
                        try
                        {
                            vdfDate = ManagementDateTimeConverter.ToDateTime(moni.Properties["VDF_Date"].Value.ToString());
                        }
                        catch (Exception e)
                        {
                            log4.Debug("Avira last update parse err", e);
                        }
                        // If Update_Required_State doesn't parse, TryParse sets updateRequired to
                        // 0, not the -1 above, which lands in the No branch. A null value throws
                        // to the outer catch instead.
                        int.TryParse(moni.Properties["Update_Required_State"].Value.ToString(), out updateRequired);
                        try
                        {
                            // Each WMI object is disposed as soon as its properties are copied
                            // into locals, and the variable is then reused for the next query.
                            moni.Dispose();
                            moni = null;
                            pi = null;
                        }
                        catch (Exception)
                        { }

                        sb.AppendLine("--Product: " + productName);
                        sb.AppendLine("--Version: " + productVersion);


                        ResultValue rvalProdInf = new ResultValue(ResultState.Unknown);
                        Version v = null;
                        try
                        {
                            v = new Version(productVersion);
                            rvalProdInf.addValue("shortVersion", v.Major + "." + v.Minor + "." + v.Build);
                        }
                        catch (Exception)
                        { }

                        rvalProdInf.addValue("name", productName);
                        rvalProdInf.addValue("version", productVersion);
                        result.addValue("prodInfo", rvalProdInf);

                        sb.AppendLine();
                        sb.AppendLine("Update Information");
                        sb.AppendLine("-------------------");
                        bool updateInfoOk = true;

                        // The update section fails if the product reports 2 for
                        // Update_Required_State or if the pattern is too old. updateInfoOk records
                        // either failure for summaryState.
                        ResultValue rvalUpdInfo = new ResultValue(ResultState.Unknown);
                        log4.Debug("Update required? " + updateRequired + " - Updatedate was " + vdfDate);
                        if (updateRequired == 2)
                        {
                            rvalUpdInfo.addValue("updReq", "Yes");
                            rvalUpdInfo.addValue("updReqState", ResultState.CriticalState);
                            updateInfoOk = false;
                            result.State = ResultState.CriticalState;
                            sb.AppendLine("Avira reports an required product update");

                        }
                        else
                        {
                            rvalUpdInfo.addValue("updReq", "No");
                            rvalUpdInfo.addValue("updReqState", ResultState.Success);
                        }
                        sb.AppendLine("--Pattern Version: " + vdfVersion);
                        // The age is rounded to one decimal before comparing. With daysUpdate 3,
                        // an age of 3.04 days rounds to 3.0 and passes, while 3.06 rounds to 3.1
                        // and fails. If VDF_Date never parsed, vdfDate is MinValue, the age is
                        // huge and this check fails.
                        if (Math.Round((DateTime.Now - vdfDate).TotalDays, 1) > daysUpdate) // days since last update, value from config
                        {
                            result.State = ResultState.CriticalState;
                            rvalUpdInfo.addValue("vdfState", ResultState.CriticalState);
                            updateInfoOk = false;
                            sb.AppendLine("--Pattern (VDF) Update is too old,  Last update was on " + vdfDate);

                        }
                        else
                        {
                            rvalUpdInfo.addValue("vdfState", ResultState.Success);
                            sb.AppendLine("--Pattern (VDF) Update OK,  Last update was on " + vdfDate);
                        }

                        if (updateInfoOk)
                            rvalUpdInfo.addValue("summaryState", ResultState.Success);
                        else
                            rvalUpdInfo.addValue("summaryState", ResultState.CriticalState);
                        rvalUpdInfo.addValue("vdfVers", vdfVersion);
                        rvalUpdInfo.addValue("vdfPatDate", vdfDate.ToString());
                        result.addValue("updateInfo", rvalUpdInfo);



                        log4.Debug("Component Info");
                        // Component status is read from the Status_Info instance with a 25-second
                        // timeout.
                        pi = new ManagementPath("Status_Info.Identifier=\"0\"");
                        ObjectGetOptions options = new ObjectGetOptions();
                        options.Timeout = new TimeSpan(0, 0, 25);
                        moni = new ManagementObject(connectScope, pi, options);

                        sb.AppendLine();
                        sb.AppendLine("Component Information");
                        sb.AppendLine("-------------------");
                        int rootkit = -1;
                        int guard = -1;
                        int scheduler = -1;
                        int shellextension = -1;
                        // A failed parse leaves 0, not -1, so it counts as an error in the checks
                        // below. A null property throws to the outer catch.
                        int.TryParse(moni.Properties["AntiRootkit_Status"].Value.ToString(), out rootkit);
                        int.TryParse(moni.Properties["Guard_Status"].Value.ToString(), out guard);
                        int.TryParse(moni.Properties["Scheduler_Status"].Value.ToString(), out scheduler);
                        int.TryParse(moni.Properties["ShellExtension_Status"].Value.ToString(), out shellextension);
                        try
                        {
                            moni.Dispose();
                            moni = null;
                            pi = null;
                        }
                        catch (Exception)
                        { }

                        ResultValue rvalComp = new ResultValue(ResultState.Unknown);
                        // Each component code is read the same way: 2 is OK and counted in ok, 1
                        // adds no entry and leaves result.State alone, and any other value marks
                        // it Critical. A 1 still keeps ok below 4, so summaryState turns Critical
                        // while the overall state may stay Success; e.g. guard 1 with the rest at
                        // 2 gives succCnt 3.
                        int ok = 0;
                        if (rootkit == 2)
                        {
                            sb.AppendLine("--AntiRootkit Status is OK");
                            rvalComp.addValue("rootKit", ResultState.Success);
                            ok++;
                        }
                        else if (rootkit != 1)
                        {
                            result.State = ResultState.CriticalState;
                            rvalComp.addValue("rootKit", ResultState.CriticalState);
                            sb.AppendLine("--AntiRootkit Status is ERROR");
                        }
                        if (guard == 2)
                        {
                            sb.AppendLine("--Guard Status is OK");
                            rvalComp.addValue("guard", ResultState.Success);
                            ok++;
                        }
                        else if (guard != 1)
                        {
                            result.State = ResultState.CriticalState;
                            rvalComp.addValue("guard", ResultState.CriticalState);
                            sb.AppendLine("--Guard Status is ERROR (deactivated)");
                        }
                        if (scheduler == 2)
                        {
                            sb.AppendLine("--Scheduler Status is OK");
                            rvalComp.addValue("scheduler", ResultState.Success);
                            ok++;
                        }
                        else if (scheduler != 1)
                        {
                            result.State = ResultState.CriticalState;
                            rvalComp.addValue("scheduler", ResultState.CriticalState);
                            sb.AppendLine("--Scheduler Status is Error ( no updates will be done, etc )");
                        }
                        if (shellextension == 2)
                        {
                            sb.AppendLine("--Web-Shell Extension Status is OK");
                            rvalComp.addValue("shellext", ResultState.Success);
                            ok++;
                        }
                        else if (shellextension != 1)
                        {
                            result.State = ResultState.CriticalState;
                            rvalComp.addValue("shellext", ResultState.CriticalState);
                            sb.AppendLine("--Web-Shell Extension Status is Error ( unsafe browsing )");
                        }
                        if (ok == 4)
                            rvalComp.addValue("summaryState", ResultState.Success);
                        else
                            rvalComp.addValue("summaryState", ResultState.CriticalState);

                        rvalComp.addValue("succCnt", ok);

                        result.addValue("compInfo", rvalComp);

                        log4.Debug("Virus Info");
                        // Events are read only when checkVirus is set. All Event_Log instances are
                        // enumerated and filtered here by date and type.
                        if (checkVirus)
                        {
                            sb.AppendLine();
                            sb.AppendLine("Virus Information");
                            sb.AppendLine("-------------------");
                            ManagementPath eventLog = new ManagementPath("Event_Log");
                            options = new ObjectGetOptions();
                            options.Timeout = new TimeSpan(0, 0, 25);
                            ManagementClass m = new ManagementClass(connectScope, eventLog, options);
                            ManagementObjectCollection eve = m.GetInstances();

                            // noVirusFound is added only for an empty log. A log whose entries are
                            // all older or of another type adds neither noVirusFound nor
                            // virusEvents.
                            if (eve.Count == 0)
                            {
                                sb.AppendLine("No detections in the last 24 hours");
                                ResultValue okVal = new ResultValue(ResultState.Success);
                                result.addValue("noVirusFound", okVal);
                            }
                            else
                            {
                                foreach (ManagementBaseObject mbl in eve)
                                {
                                    // Event_Date and Event_Type are parsed outside the inner try,
                                    // so a bad date or type throws to the outer catch, ending the
                                    // WMI section and skipping the licence check.
                                    DateTime dt = ManagementDateTimeConverter.ToDateTime(mbl.Properties["Event_Date"].Value.ToString());
                                    int type = int.Parse(mbl.Properties["Event_Type"].Value.ToString());
                                    try
                                    {
                                        string name = string.Empty;
                                        if (mbl.Properties["P1"].Value != null)
                                            name = mbl.Properties["P1"].Value.ToString(); // Virus name
                                        string file = string.Empty;
                                        if (mbl.Properties["P2"].Value != null)
                                            file = mbl.Properties["P2"].Value.ToString();
                                        string virusType = string.Empty;
                                        if (mbl.Properties["P3"].Value != null)
                                            virusType = mbl.Properties["P3"].Value.ToString();
                                        string action = string.Empty;
                                        if (mbl.Properties["P4"].Value != null)
                                            action = mbl.Properties["P4"].Value.ToString();
                                        // Only entries of type 4 dated within the past 24 hours
                                        // count. Each one sets Critical and adds a virusEvents
                                        // value, under the same key for every match, holding only
                                        // the non-empty P1 to P4 fields.
                                        if (dt > DateTime.Now.AddDays(-1) && type == 4)
                                        {
                                            result.State = ResultState.CriticalState;
                                            sb.AppendLine(" --on Date " + dt.ToString());
                                            ResultValue rvalEvents = new ResultValue(ResultState.CriticalState);
                                            rvalEvents.addValue("date", dt.ToString());
                                            if (!string.IsNullOrEmpty(name))
                                            {
                                                sb.AppendLine(" ----Name:" + name);
                                                rvalEvents.addValue("name", name);
                                            }
                                            if (!string.IsNullOrEmpty(file))
                                            {
                                                sb.AppendLine(" ----File:" + file);
                                                rvalEvents.addValue("file", file);
                                            }
                                            if (!string.IsNullOrEmpty(virusType))
                                            {
                                                sb.AppendLine(" ----Type:" + virusType);
                                                rvalEvents.addValue("type", virusType);
                                            }
                                            if (!string.IsNullOrEmpty(action))
                                            {
                                                sb.AppendLine(" ----Action:" + action);
                                                rvalEvents.addValue("action", action);
                                            }
                                            sb.AppendLine();
                                            result.addValue("virusEvents", rvalEvents);
                                        }
                                    }
                                    catch (Exception)
                                    { continue; }
                                    try
                                    {
                                        mbl.Dispose();
                                    }
                                    catch (Exception)
                                    { }
                                }
                            }
                            try
                            {
                                m.Dispose();
                                eve.Dispose();
                                eventLog = null;
                            }
                            catch (Exception)
                            { }
                        }

                        log4.Debug("License Info");
                        // Licence data is read with a 20-second timeout. License_Type goes through
                        // int.Parse, so a missing or non-numeric value throws to the outer catch.
                        ManagementPath lip = new ManagementPath("License_Info.Identifier=\"0\"");
                        options = new ObjectGetOptions();
                        options.Timeout = new TimeSpan(0, 0, 20);
                        moni = new ManagementObject(connectScope, lip, options);
                        sb.AppendLine();
                        sb.AppendLine("License Information");
                        sb.AppendLine("-------------------");
                        int licType = int.Parse(moni.Properties["License_Type"].Value.ToString());
                        string owner = string.Empty;
                        string users = string.Empty;
                        DateTime lastUpdate = DateTime.MinValue;
                        double licExpire = -1;
                        // Types below 7 carry an expiry date, and the days left are rounded to one
                        // decimal. A failed read keeps lastUpdate at MinValue, which is later
                        // reported as expired. Types below 6 also read owner and user count.
                        if (licType < 7)
                        {
                            try
                            {
                                lastUpdate = ManagementDateTimeConverter.ToDateTime(moni.Properties["License_Expiration"].Value.ToString());
                                licExpire = Math.Round((lastUpdate - DateTime.Now).TotalDays, 1);
                            }
                            catch
                            {
                                licExpire = -1;
                            }
                            if (licType < 6)
                            {
                                try
                                {
                                    owner = moni.Properties["License_Owner"].Value.ToString();
                                    users = moni.Properties["User_Count"].Value.ToString();
                                }
                                catch
                                { }
                            }
                        }
                        try
                        {
                            moni.Dispose();
                            moni = null;
                            lip = null;
                        }
                        catch (Exception)
                        { }

                        ResultValue rvalLic = null;
                        // Outcomes with daysLicense 30: 45.2 days left gives Success; 12.4 gives
                        // Critical with daysLeft 12.4; -2 gives Critical with Expired; no readable
                        // date gives Critical with Expired; type 7 or above gives Critical with
                        // Invalid.
                        if (licType < 7)
                        {
                            if (lastUpdate != DateTime.MinValue)
                            {
                                if (licExpire < daysLicense) // Days specified in configuration
                                {
                                    result.State = ResultState.CriticalState;
                                    rvalLic = new ResultValue(ResultState.CriticalState);
                                    if (licExpire < 0)
                                    {
                                        rvalLic.addValue("daysLeft", "Expired");
                                        sb.AppendLine("--Error: License is expired! Expired on " + lastUpdate.ToString());
                                    }
                                    else
                                    {
                                        rvalLic.addValue("daysLeft", licExpire);
                                        sb.AppendLine("--Error: License will expire in " + licExpire + " days, Expire date is " + lastUpdate.ToString());
                                    }
                                }
                                else
                                {
                                    rvalLic = new ResultValue(ResultState.Success);
                                    rvalLic.addValue("daysLeft", licExpire);
                                    sb.AppendLine("--OK: License has still " + licExpire + " days left, Expire date is " + lastUpdate.ToString());
                                }
                            }
                            else
                            {
                                result.State = ResultState.CriticalState;
                                rvalLic = new ResultValue(ResultState.CriticalState);
                                rvalLic.addValue("daysLeft", "Expired");
                                sb.AppendLine("--Error: License is expired!");
                            }
                        }
                        else // free
                        {
                            result.State = ResultState.CriticalState;
                            rvalLic = new ResultValue(ResultState.CriticalState);
                            rvalLic.addValue("daysLeft", "Invalid");
                            sb.AppendLine("--ERROR: Invalid License! ");
                        }
                        // Every branch above assigns rvalLic, so the date entry always goes onto
                        // an existing value.
                        if (lastUpdate != DateTime.MinValue)
                        {
                            rvalLic.addValue("date", lastUpdate.ToString());
                        }
                        else
                        {
                            rvalLic.addValue("date", "-not available-");
                        }
                        result.addValue("licInfo", rvalLic);
                    }
                }
                catch (Exception e)
                {
                    // Any exception in the WMI reads ends here. Values already added to result
                    // stay, and the text gets a closing note.
                    log4.Error("Avira Health get wmi Infos", e);
                    result.addValue("unknownErr", new ResultValue(ResultState.CriticalState));
                    result.State = ResultState.CriticalState;
                    sb.AppendLine("Avira Antivir were not available.");
                }
                finally
                {
                    // After every WMI run, successful or not, the scope reference is dropped and a
                    // full garbage collection is forced.
                    try
                    {
                        connectScope = null;
                        GC.Collect();
                    }
                    catch (Exception)
                    { }
                }
            }
            log4.Debug("Avira ending reached..");
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Checks three keys under HKEY_LOCAL_MACHINE and stops at the first one that exists. When
        /// OSTools.getArchitecture reports 64, the Wow6432Node paths are read instead. Any registry
        /// exception is swallowed and yields false.
        /// </summary>
        public bool isInstalled()
        {
            bool isInstalled = false;
            try
            {
                if (OSTools.getArchitecture() == 64)
                {
                    if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Avira\Enterprise Management Console") != null)
                        isInstalled = true;
                    else if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Avira\My Avira") != null)
                        isInstalled = true;
                    else if(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Avira\Antivirus")!=null)
                        isInstalled= true;
                }
                else
                {
                    if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Avira\Enterprise Management Console") != null)
                        isInstalled = true;
                    else if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Avira\My Avira") != null)
                        isInstalled = true;
                    else if (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Avira\Antivirus") != null)
                        isInstalled = true;
                }
            }
            catch (Exception)
            { }
            return isInstalled;
        }
    }
}
