/*
 * Checks the health of an installed product by running its command-line tool and reading the XML
 * summary it leaves in the tool's folder. RDXManagerFuncs finds the product in the
 * installed-programs list, checks its version and picks a tool path. It then runs the tool and
 * walks every Drive entry in the XML, filling RDXDrive and RDXCartrigde objects and comparing them
 * with the caller's limits. Each failed check sets the shared Result to critical, and no step sets
 * it back, while a text report is built alongside and stored as the message at the end. A separate
 * method runs the same tool to list cartridge serials.
 */
namespace QuaneVex.Agents.TandbergRDXManagerAgent
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Xml;
    using log4net;
    using QuaneVex.Agents.Helpers.Software;
    using QuaneVex.DataTypes.Agents;
    using QuaneVex.DataTypes.Enums;
    using QuaneVex.Utilities;
    /// <summary>
    /// Holds one drive's values as read from the XML. Strings start empty and the load count starts
    /// at 0, so a value that is never set prints as empty text or zero.
    /// </summary>
    public class RDXDrive
    {
        private string vendor = string.Empty;
        private string model = string.Empty;
        private string serial = string.Empty;
        private string status = string.Empty;
        /// <summary>
        /// Also stays 0 when the LoadCount text is not an integer, because the parser catches the
        /// FormatException and stores 0.
        /// </summary>
        private int loadCnt = 0;
        private string mode = string.Empty;

        /// <summary>
        /// Gets or sets the vendor
        /// </summary>
        public string Vendor
        {
            get
            {
                return this.vendor;
            }

            set
            {
                this.vendor = value;
            }
        }

        /// <summary>
        /// Gets or sets the model
        /// </summary>
        public string Model
        {
            get
            {
                return this.model;
            }

            set
            {
                this.model = value;
            }
        }

        /// <summary>
        /// Gets or sets the status
        /// </summary>
        public string Status
        {
            get
            {
                return this.status;
            }

            set
            {
                this.status = value;
            }
        }

        /// <summary>
        /// Gets or sets the load count
        /// </summary>
        public int LoadCnt
        {
            get
            {
                return this.loadCnt;
            }

            set
            {
                this.loadCnt = value;
            }
        }

        /// <summary>
        /// Gets or sets the mode
        /// </summary>
        public string Mode
        {
            get
            {
                return this.mode;
            }

            set
            {
                this.mode = value;
            }
        }

        /// <summary>
        /// Gets or sets the serial
        /// </summary>
        public string Serial
        {
            get
            {
                return this.serial;
            }

            set
            {
                this.serial = value;
            }
        }
    }

    /// <summary>
    /// Holds one cartridge's values as read from the XML. Capacity and free space are kept as raw
    /// text and only turned into a percentage during the status check.
    /// </summary>
    public class RDXCartrigde
    {
        private string vendor = string.Empty;
        private string model = string.Empty;
        private string serial = string.Empty;
        private string type = string.Empty;
        private string status = string.Empty;
        private int loadCnt = 0;
        private string encryptionStatus = string.Empty;
        /// <summary>
        /// Becomes "n/a" when the FreeSpace element is missing. The capacity check treats that text
        /// as "not available" rather than as a failure.
        /// </summary>
        private string freeSpaceRaw = string.Empty;
        private string totalCapacityRaw = string.Empty;
        /// <summary>
        /// Stays 0 when the Temperature text is not an integer. It is reported and stored as a
        /// measurement but never compared with any limit.
        /// </summary>
        private int temperature = 0;
        /// <summary>
        /// Set from the WriteProtect element and then from WriteProtectSwitch. It ends up false
        /// when neither element can be read.
        /// </summary>
        private bool writeProtectEnabled = false;

        /// <summary>
        /// Gets or sets the vendor
        /// </summary>
        public string Vendor
        {
            get
            {
                return this.vendor;
            }

            set
            {
                this.vendor = value;
            }
        }

        /// <summary>
        /// Gets or sets the model
        /// </summary>
        public string Model
        {
            get
            {
                return this.model;
            }

            set
            {
                this.model = value;
            }
        }

        /// <summary>
        /// Gets or sets the serial
        /// </summary>
        public string Serial
        {
            get
            {
                return this.serial;
            }

            set
            {
                this.serial = value;
            }
        }

        /// <summary>
        /// Gets or sets the load count
        /// </summary>
        public int LoadCnt
        {
            get
            {
                return this.loadCnt;
            }

            set
            {
                this.loadCnt = value;
            }
        }

        /// <summary>
        /// Gets or sets the status
        /// </summary>
        public string Status
        {
            get
            {
                return this.status;
            }

            set
            {
                this.status = value;
            }
        }

        /// <summary>
        /// Gets or sets the type
        /// </summary>
        public string Type
        {
            get
            {
                return this.type;
            }

            set
            {
                this.type = value;
            }
        }

        /// <summary>
        /// Gets or sets the write protection
        /// </summary>
        public bool WriteProtectEnabled
        {
            get
            {
                return this.writeProtectEnabled;
            }

            set
            {
                this.writeProtectEnabled = value;
            }
        }

        /// <summary>
        /// Gets or sets the encryption status
        /// </summary>
        public string EncryptionStatus
        {
            get
            {
                return this.encryptionStatus;
            }

            set
            {
                this.encryptionStatus = value;
            }
        }

        /// <summary>
        /// Gets or sets the temperature
        /// </summary>
        public int Temperature
        {
            get
            {
                return this.temperature;
            }

            set
            {
                this.temperature = value;
            }
        }

        /// <summary>
        /// Gets or sets the free space
        /// </summary>
        public string FreeSpaceRaw
        {
            get
            {
                return this.freeSpaceRaw;
            }

            set
            {
                this.freeSpaceRaw = value;
            }
        }

        /// <summary>
        /// Gets or sets the total capacity
        /// </summary>
        public string TotalCapacityRaw
        {
            get
            {
                return this.totalCapacityRaw;
            }

            set
            {
                this.totalCapacityRaw = value;
            }
        }
    }

    /// <summary>
    /// Holds no state besides the logger. It is created per agent, and each public method does its
    /// own product lookup.
    /// </summary>
    public class RDXManagerFuncs
    {
        /// <summary>
        /// Uses the agent's type as the logger name, so these messages appear under the same logger
        /// as the agent's own.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(TandbergRDXManagerAgent));

        /// <summary>
        /// Fills and returns the Result passed in, and replaces its Message with the report built
        /// here. maxDrvLoadCnt and maxCartLoadCnt of -1 turn the load checks off, and a negative
        /// minFreeSpaceRaw turns off the free-space check. writeProtectMode "noCheck" only reports
        /// the flag, "ON" requires protection on, and any other text requires it off.
        /// </summary>
        public Result getRDXManagerStatus(int maxDrvLoadCnt, int maxCartLoadCnt, string writeProtectMode, int minFreeSpaceRaw, Result result)
        {
            StringBuilder tmpStr = new StringBuilder();
            tmpStr.AppendLine("RDX Manager Overview");
            tmpStr.AppendLine("---------------------------------------");
            // Replaces any measurement values the Result already had. The drive and cartridge
            // loops below add their load counts and temperatures to it.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.number);
            try
            {
                var data = this.getProductData();
                // If the version check fails, data is not used further and the report only carries
                // the error line. When the check passes, data.VersionInfo and InstallLocation are
                // read next.
                if (!this.isRequiredVersionInstalled(data))
                {
                    result.State = ResultState.critical;
                    tmpStr.AppendLine("--ERROR: Product is not installed (or the required version of at least 0.1.0.28 was not found)!");
                    result.addValue("notInstalled", new ResultValue(ResultState.critical));
                }
                else
                {
                    tmpStr.AppendLine("--Installed version: " + data.VersionInfo);
                    tmpStr.AppendLine();
                    ResultValue v = new ResultValue(ResultState.informal);
                    v.addValue("vers", data.VersionInfo);
                    result.addValue("versionInfo", v);
                    log4.Debug("Installpath: " + data.InstallLocation);
                    // Two tool locations are tried under the install folder. The "Manager" folder
                    // is checked first, so if both exist the classic tool wins.
                    String classicRdxCli = Path.Combine(data.InstallLocation, "Manager\\RdxCmdLine.exe");
                    String thirdGenRdxCli = Path.Combine(data.InstallLocation, "ManagerV2\\RdxCmdLine.exe");
                    String pathToCli = string.Empty;
                    String pathWorkDir = string.Empty;

                    bool cliFound = false;
                    if (File.Exists(classicRdxCli))
                    {
                        log4.Debug("Using classic (V1 or V2) CLI path " + classicRdxCli);
                        pathToCli = classicRdxCli;
                        cliFound = true;
                    }
                    else if (File.Exists(thirdGenRdxCli))
                    {
                        log4.Debug("Using V3 CLI path " + thirdGenRdxCli);
                        pathToCli = thirdGenRdxCli;
                        cliFound = true;
                    }

                    if (cliFound)
                    {
                        log4.Debug("Setting WorkingDirectory to " + Path.GetDirectoryName(pathToCli));
                        // The tool's own folder becomes both the working directory and the place
                        // where the XML summary is looked for.
                        pathWorkDir = Path.GetDirectoryName(pathToCli);
                    }

                    if (!cliFound)
                    {
                        result.State = ResultState.critical;
                        tmpStr.AppendLine("--ERROR: The required CLI (RdxCmdLine.exe) was not found!");
                        result.addValue("noCLI", new ResultValue(ResultState.critical));
                    }
                    else
                    {
                        // rdx_info.xml is preferred and quanevex.xml is the fallback. The name is
                        // chosen before the tool runs, based on which file already exists at that
                        // moment.
                        String pathToFile = Path.Combine(pathWorkDir, "rdx_info.xml");
                        if (!System.IO.File.Exists(pathToFile))
                        {
                            pathToFile = Path.Combine(pathWorkDir, "quanevex.xml");
                        }
                        log4.Debug("CLI Path: " + pathToCli);
                        log4.Debug("WorkingDirectory: " + pathWorkDir);
                        log4.Debug("XML Path: " + pathToFile);
                        
                        // The tool runs with "-s" and is given up to 25 seconds. The code goes on
                        // whether it finished or not and does not look at its exit code or its
                        // redirected output. Success is judged only by the XML file checked next.
                        // The Process object is disposed when the block ends.
                        using (Process createXmlProc = new Process())
                        {
                            createXmlProc.StartInfo = new ProcessStartInfo(pathToCli, "-s");
                            createXmlProc.StartInfo.UseShellExecute = false;
                            createXmlProc.StartInfo.RedirectStandardOutput = true;
                            createXmlProc.StartInfo.CreateNoWindow = true;
                            createXmlProc.StartInfo.WorkingDirectory = pathWorkDir;
                            createXmlProc.Start();
                            createXmlProc.WaitForExit(25000);
                        }
                        // A missing file is one critical outcome. A file that exists but is stale
                        // is another, checked below.
                        if (!File.Exists(pathToFile))
                        {
                            result.State = ResultState.critical;
                            tmpStr.AppendLine("--ERROR: RDX Manager health summary file not found!");
                            result.addValue("noSummary", new ResultValue(ResultState.critical));
                        }
                        else
                        {
                            FileInfo summaryFile = new FileInfo(pathToFile);

                            // The file's age in hours is rounded to one decimal. For example, 30 h
                            // 6 min gives 30.1, which is over 24 and fails. An age of 24.04 h
                            // rounds to 24.0 and passes, because the comparison is strictly
                            // greater than 24.
                            double hoursLastfile = Math.Round((DateTime.Now - summaryFile.LastWriteTime).TotalHours, 1);
                            if (hoursLastfile > 24d)
                            {
                                result.State = ResultState.critical;
                                ResultValue v2 = new ResultValue(ResultState.critical);
                                v2.addValue("lastWriteTime", summaryFile.LastWriteTime.ToString());
                                v2.addValue("hoursAgo", hoursLastfile);
                                result.addValue("summaryTooOld", v2);
                                tmpStr.AppendLine("--ERROR: RDX Manager system summary file is older than " + hoursLastfile.ToString() + " hours ago!");
                                tmpStr.AppendLine("----Last write time is " + summaryFile.LastWriteTime.ToString());
                            }
                            else
                            {
                                // Malformed XML makes LoadXml throw. That exception, like a
                                // missing RDX root element below, ends up in the outer catch,
                                // which marks the whole check critical.
                                string content = FileTools.ReadAllText(pathToFile);
                                XmlDocument verifyXml = new XmlDocument();
                                verifyXml.LoadXml(content);

                                ////
                                ////General Info RDX Manager
                                ////
                                tmpStr.AppendLine("RDX Device Overview");
                                tmpStr.AppendLine("-------------------------------------");
                                log4.Debug("XML Data: " + content);
                                // A NoRDXDevicesFound element under RDX means there is nothing to
                                // check. No drive or cartridge overview values are added in that
                                // case.
                                if (verifyXml["RDX"]["NoRDXDevicesFound"] != null)
                                {
                                    result.State = ResultState.critical;
                                    result.addValue("noRDX", new ResultValue(ResultState.critical));
                                    tmpStr.AppendLine("--ERROR: No RDX devices found!");
                                }
                                else
                                {

                                    //
                                    // Current RDX
                                    //
                                    XmlNodeList drives = verifyXml["RDX"].SelectNodes("Drive");
                                    // The drive counters and cartridge counters feed the drvOV and
                                    // cartOV overviews after the loop. A drive or cartridge counts
                                    // as a success only when none of its checks failed.
                                    List<ResultValue> drvValLst = new List<ResultValue>();
                                    int succCnt = 0;
                                    int totCount = 0;
                                    List<ResultValue> cartValLst = new List<ResultValue>();
                                    int succCart = 0;
                                    int totCart = 0;

                                    foreach (XmlNode node in drives)
                                    {
                                        XmlNode driveNode = node.FirstChild;
                                        RDXDrive drv = new RDXDrive();
                                        drv.Vendor = driveNode["Vendor"].InnerText;
                                        drv.Model = driveNode["Model"].InnerText;
                                        drv.Serial = driveNode["SerialNumber"].InnerText;
                                        drv.Status = driveNode["Status"].InnerText;
                                        try
                                        {
                                            // A non-integer count is caught and stored as 0. A
                                            // missing LoadCount element instead throws
                                            // NullReferenceException, which is not caught here and
                                            // aborts the whole check through the outer catch. The
                                            // same holds for the other elements read with
                                            // InnerText.
                                            drv.LoadCnt = int.Parse(driveNode["LoadCount"].InnerText);
                                        }
                                        catch(FormatException)
                                        {
                                            log4.Debug("Could not parse LoadCount (Device) to int, set to 0");
                                            drv.LoadCnt = 0;
                                        }
                                        drv.Mode = driveNode["DeviceMode"].InnerText;
                                        totCount++;
                                        bool setCritical = false;
                                        ResultValue drvVal = null;
                                        //
                                        // Status
                                        //
                                        if (drv.Status.ToLower() != "good")
                                        {
                                            setCritical = true;
                                            result.State = ResultState.critical;
                                            drvVal = new ResultValue(ResultState.critical);
                                            tmpStr.AppendLine("--ERROR: " + drv.Vendor + "( " + drv.Model + " ) has a bad state " + drv.Status);
                                        }
                                        else
                                        {
                                            drvVal = new ResultValue(ResultState.ok);
                                            tmpStr.AppendLine("--OK: " + drv.Vendor + "( " + drv.Model + " ) has a positive state " + drv.Status);
                                        }
                                        tmpStr.AppendLine("-----Serial: " + drv.Serial);

                                        //
                                        // Load Count
                                        //
                                        if (maxDrvLoadCnt == -1)
                                        {
                                            drvVal.addValue("loadState", ResultState.informal);
                                            tmpStr.AppendLine("-----INFO: Load count: " + drv.LoadCnt.ToString());
                                        }
                                        else if (drv.LoadCnt > maxDrvLoadCnt)
                                        {
                                            setCritical = true;
                                            result.State = ResultState.critical;
                                            drvVal.addValue("loadState", ResultState.critical);
                                            tmpStr.AppendLine("-----ERROR: Load count: " + drv.LoadCnt.ToString());
                                        }
                                        else
                                        {
                                            drvVal.addValue("loadState", ResultState.ok);
                                            tmpStr.AppendLine("-----OK: Load count: " + drv.LoadCnt.ToString());
                                        }
                                        // Only a drive that passed both the status and the
                                        // load-count check counts toward succCnt.
                                        if (!setCritical)
                                        {
                                            succCnt++;
                                        }
                                        tmpStr.AppendLine("-----Mode: " + drv.Mode);
                                        tmpStr.AppendLine();
                                        drvVal.addValue("vendor", drv.Vendor);
                                        drvVal.addValue("model", drv.Model);
                                        drvVal.addValue("serial", drv.Serial);
                                        drvVal.addValue("loadCnt", drv.LoadCnt);
                                        drvVal.addValue("mode", drv.Mode);
                                        drvVal.addValue("stateStr", drv.Status);
                                        drvValLst.Add(drvVal);
                                        // The measurement name is built from the drive's serial,
                                        // for example "Drive X1 Load Count".
                                        result.MeasurementValues.setValue("Drive " + drv.Serial + " Load Count", drv.LoadCnt);

                                        ////
                                        ////Cartridge Overview
                                        ////
                                        XmlNode cartNode = node.LastChild;
                                        if (cartNode["NoMedia"] == null)
                                        {
                                            tmpStr.AppendLine();
                                            tmpStr.AppendLine("Cartridge Overview");
                                            tmpStr.AppendLine("-------------------------------------");
                                            RDXCartrigde cart = new RDXCartrigde();
                                            cart.Vendor = cartNode["Vendor"].InnerText;
                                            cart.Model = cartNode["Model"].InnerText;
                                            cart.Serial = cartNode["SerialNumber"].InnerText;
                                            bool setCriticalC = false;

                                            // Counted before any checks run, so every cartridge
                                            // that has media appears in the total even if all its
                                            // checks pass.
                                            totCart++;
                                            cart.Status = cartNode["Status"].InnerText;
                                            try
                                            {
                                                cart.Temperature = int.Parse(cartNode["Temperature"].InnerText);
                                            }
                                            catch (FormatException e)
                                            {
                                                log4.Debug("Could not parse temperature to int, maybe you should disable the loadcount-check", e);
                                                cart.Temperature = 0;
                                            }
                                            try
                                            {
                                                cart.LoadCnt = int.Parse(cartNode["LoadCount"].InnerText);
                                            }
                                            catch (FormatException e)
                                            {
                                                log4.Debug("Could not parse LoadCount (Cartridge) to int, maybe you should disable the loadcount-check", e);
                                                cart.LoadCnt = 0;
                                            }
                                            cart.Type = cartNode["CartridgeType"].InnerText;

                                            try
                                            {
                                                // A missing Capacity element makes the indexer
                                                // return null, and reading InnerText then throws.
                                                // The bare catch turns that into "n/a". FreeSpace
                                                // below works the same way.
                                                cart.TotalCapacityRaw = cartNode["Capacity"].InnerText;
                                            }
                                            catch
                                            {
                                                cart.TotalCapacityRaw = "n/a";
                                            }

                                            try
                                            {
                                                cart.FreeSpaceRaw = cartNode["FreeSpace"].InnerText;
                                            }
                                            catch
                                            {
                                                cart.FreeSpaceRaw = "n/a";
                                            }

                                            try
                                            {
                                                // Both flags are read, and WriteProtectSwitch is
                                                // read second, so its value, when the element is
                                                // present, always overrides WriteProtect.
                                                if (cartNode["WriteProtect"].InnerText == "ON")
                                                {
                                                    cart.WriteProtectEnabled = true;
                                                }
                                                else
                                                {
                                                    cart.WriteProtectEnabled = false;
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                // Reached when the WriteProtect element is missing.
                                                // The flag falls back to false, and the
                                                // WriteProtectSwitch step below may still change it.
                                                log4.Debug("Could not check WriteProtect. Setting to false. Please deactivate write protect check!");
                                                cart.WriteProtectEnabled = false;
                                            }

                                            try
                                            {
                                                // The comparison is exact, so only "ON" in capitals
                                                // counts as enabled. Any other text sets the flag to
                                                // false.
                                                if (cartNode["WriteProtectSwitch"].InnerText == "ON")
                                                {
                                                    cart.WriteProtectEnabled = true;
                                                }
                                                else
                                                {
                                                    cart.WriteProtectEnabled = false;
                                                }
                                            }
                                            catch(Exception)
                                            {
                                                // A missing WriteProtectSwitch element leaves
                                                // whatever the WriteProtect step decided.
                                                log4.Debug("Could not check WriteProtectSwitch. Keeping the WriteProtect value.");
                                            }


                                            // Unlike the drive value, this one is created without
                                            // a state of its own. Each check stores its outcome as
                                            // a named sub-value instead.
                                            ResultValue cartVal = new ResultValue();
                                            tmpStr.AppendLine("--Check on " + cart.Vendor + "( " + cart.Model + " ) ");
                                            tmpStr.AppendLine("-----Serial: " + cart.Serial);

                                            //
                                            // Status
                                            //
                                            if (!string.IsNullOrEmpty(cart.Status))
                                            {
                                                // This is reached only when Status text is present.
                                                // An empty status adds neither "status" nor
                                                // "statusStr" and does not count as a failure. A
                                                // status other than "good", ignoring case, fails.
                                                if (cart.Status.ToLower() != "good")
                                                {
                                                    result.State = ResultState.critical;
                                                    setCriticalC = true;
                                                    cartVal.addValue("status", ResultState.critical);
                                                    tmpStr.AppendLine("----ERROR: Status is " + cart.Status);
                                                }
                                                else
                                                {
                                                    cartVal.addValue("status", ResultState.ok);
                                                    tmpStr.AppendLine("----OK: Status is " + cart.Status);
                                                }
                                                cartVal.addValue("statusStr", cart.Status);
                                            }

                                            //
                                            // Write protection
                                            //
                                            if (writeProtectMode == "noCheck")
                                            {
                                                // In this mode the flag is only reported, and the
                                                // check can never fail.
                                                if(cart.WriteProtectEnabled)
                                                {
                                                    tmpStr.AppendLine("----INFO: Write protection is enabled");
                                                }
                                                else
                                                {
                                                    tmpStr.AppendLine("----INFO: Write protection is not enabled");
                                                }
                                                cartVal.addValue("writeProtectState", ResultState.informal);
                                            }
                                            else
                                            {
                                                // Only the exact text "ON" demands protection. Any
                                                // other mode text, such as "OFF" or "on", demands
                                                // that protection be off. A mismatch either way
                                                // fails the cartridge.
                                                bool mustBe = false;
                                                if(writeProtectMode == "ON")
                                                {
                                                    mustBe = true;
                                                }

                                                if (cart.WriteProtectEnabled != mustBe)
                                                {
                                                    result.State = ResultState.critical;
                                                    setCriticalC = true;

                                                    if (cart.WriteProtectEnabled)
                                                    {
                                                        tmpStr.AppendLine("----ERROR: Write protection is enabled");
                                                    }
                                                    else
                                                    {
                                                        tmpStr.AppendLine("----ERROR: Write protection is not enabled");
                                                    }
                                                    cartVal.addValue("writeProtectState", ResultState.critical);
                                                }
                                                else
                                                {
                                                    if (cart.WriteProtectEnabled)
                                                    {
                                                        tmpStr.AppendLine("----OK: Write protection is enabled");
                                                    }
                                                    else
                                                    {
                                                        tmpStr.AppendLine("----OK: Write protection is not enabled");
                                                    }
                                                    cartVal.addValue("writeProtectState", ResultState.ok);
                                                }
                                            }

                                            if(cart.WriteProtectEnabled)
                                            {
                                                // Added only when protection is on, so consumers see
                                                // the key present or absent rather than 0 or 1.
                                                cartVal.addValue("writeProtON", 1);
                                            }


                                            //
                                            // Load Count
                                            //
                                            if (maxCartLoadCnt == -1)
                                            {
                                                // Uses the same rule as the drive load count: -1
                                                // only reports, and with a limit set a count equal
                                                // to the limit passes while a higher one fails.
                                                cartVal.addValue("loadState", ResultState.informal);
                                                tmpStr.AppendLine("-----INFO: Load count: " + cart.LoadCnt.ToString());
                                            }
                                            else if (cart.LoadCnt > maxCartLoadCnt)
                                            {
                                                setCriticalC = true;
                                                result.State = ResultState.critical;
                                                cartVal.addValue("loadState", ResultState.critical);
                                                tmpStr.AppendLine("-----ERROR: Load count: " + cart.LoadCnt.ToString());
                                            }
                                            else
                                            {
                                                cartVal.addValue("loadState", ResultState.ok);
                                                tmpStr.AppendLine("-----OK: Load count: " + cart.LoadCnt.ToString());
                                            }

                                            //
                                            // Capacity
                                            //
                                            double totlaCapacity = -1;
                                            string percFree = "n/a";
                                            try
                                            {
                                                // Only the text before the first space is parsed,
                                                // using invariant culture, so "." is the decimal
                                                // separator and any unit after the space is ignored.
                                                // For example, a capacity of "931.5 GB" and free
                                                // space of "465.75 GB" give 465.75 / 931.5 × 100 =
                                                // 50, which rounds to 50.00.
                                                if (!cart.TotalCapacityRaw.Contains("n/a") && !cart.FreeSpaceRaw.Contains("n/a"))
                                                {
                                                    string[] capParts = cart.TotalCapacityRaw.Split(' ');
                                                    string[] freeSpaceParts = cart.FreeSpaceRaw.Split(' ');
                                                    totlaCapacity = double.Parse(capParts[0], CultureInfo.InvariantCulture);
                                                    double freeCapacity = double.Parse(freeSpaceParts[0], CultureInfo.InvariantCulture) / totlaCapacity * 100.0;
                                                    freeCapacity = Math.Round(freeCapacity, 2);
                                                    // Any value of 0 or more turns on the limit. For
                                                    // example, with a minimum of 10, a free space of
                                                    // 8.37 fails, while 10.00 passes because the
                                                    // comparison is strictly less than.
                                                    if (minFreeSpaceRaw >= 0)
                                                    {
                                                        if (freeCapacity < minFreeSpaceRaw)
                                                        {
                                                            setCriticalC = true;
                                                            result.State = ResultState.critical;
                                                            cartVal.addValue("spaceState", ResultState.critical);
                                                            tmpStr.AppendLine("-----ERROR: Free space " + freeCapacity.ToString() + "%");
                                                        }
                                                        else
                                                        {
                                                            cartVal.addValue("spaceState", ResultState.ok);
                                                            tmpStr.AppendLine("-----OK: Free space " + freeCapacity.ToString() + "%");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        cartVal.addValue("spaceState", ResultState.informal);
                                                        tmpStr.AppendLine("-----INFO: Free space " + freeCapacity.ToString() + "%");
                                                    }
                                                }
                                                else
                                                {
                                                    log4.Debug("Capacity and free space are not available, setting N/A");
                                                    cartVal.addValue("spaceState", ResultState.informal);
                                                    tmpStr.AppendLine("-----INFO: Free space not available");
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                // A parse failure or a missing split part lands
                                                // here. Like the "n/a" case, it only reports and
                                                // does not fail the cartridge.
                                                log4.Debug("Exception: Capacity and free space are not available, setting N/A");
                                                cartVal.addValue("spaceState", ResultState.informal);
                                                tmpStr.AppendLine("-----INFO: Free space not available");
                                            }

                                            // Only a cartridge whose status, write-protection,
                                            // load-count and free-space checks all passed counts
                                            // toward succCart.
                                            if (!setCriticalC)
                                            {
                                                succCart++;
                                            }

                                            tmpStr.AppendLine("----Temperature: " + cart.Temperature.ToString() + " C");
                                            tmpStr.AppendLine("----Type: " + cart.Type);
                                            cartVal.addValue("vendor", cart.Vendor);
                                            cartVal.addValue("model", cart.Model);
                                            cartVal.addValue("serial", cart.Serial);
                                            cartVal.addValue("loadCnt", cart.LoadCnt);
                                            cartVal.addValue("type", cart.Type);
                                            cartVal.addValue("temp", cart.Temperature);
                                            cartVal.addValue("freespace", cart.FreeSpaceRaw);
                                            cartVal.addValue("capacity", cart.TotalCapacityRaw);
                                            cartVal.addValue("freePerc", percFree);
                                            cartValLst.Add(cartVal);
                                            tmpStr.AppendLine();
                                            // Load count and temperature are stored under names
                                            // built from the cartridge serial, mirroring the drive
                                            // measurement above.
                                            result.MeasurementValues.setValue("Cart " + cart.Serial + " Load Count", cart.LoadCnt);
                                            result.MeasurementValues.setValue("Cart " + cart.Serial + " Temperature", cart.Temperature);
                                       }
                                    }
                                    ResultValue drvOVVal = null;
                                    // Any failed drive makes the overview critical. With no Drive
                                    // elements, both counters are 0 and the overview is OK. Each
                                    // drive's value is then added under the repeated key "items".
                                    if (succCnt != totCount)
                                    {
                                        drvOVVal = new ResultValue(ResultState.critical);
                                        result.State = ResultState.critical;
                                    }
                                    else
                                    {
                                        drvOVVal = new ResultValue(ResultState.ok);
                                    }
                                    drvOVVal.addValue("succCnt", succCnt);
                                    drvValLst.ForEach(item =>
                                    {
                                        drvOVVal.addValue("items", item);
                                    });
                                    result.addValue("drvOV", drvOVVal);
                                    
                                    ////
                                    ////Cartridge Overview
                                    ////

                                    if (totCart>0)
                                    {
                                        ResultValue cartOVVal = null;
                                        if (succCart != totCart)
                                        {
                                            cartOVVal = new ResultValue(ResultState.critical);
                                            result.State = ResultState.critical;

                                        }
                                        else
                                        {
                                            cartOVVal = new ResultValue(ResultState.ok);
                                        }
                                        cartOVVal.addValue("succCnt", succCart);
                                        cartValLst.ForEach(item =>
                                        {
                                            cartOVVal.addValue("items", item);
                                        });
                                        result.addValue("cartOV", cartOVVal);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catches every failure in the steps above, such as missing XML elements,
                // unreadable files or a failed tool start. The report lines written so far are
                // kept, and the error line is appended.
                log4.Debug("Tandberg RDX manager, funcs", e);
                result.State = ResultState.critical;
                tmpStr.AppendLine("--ERROR: An unknown error has occured during the execution of our RDX Manager check");
                result.addValue("unknownErr", new ResultValue(ResultState.critical));
            }
            // Overwrites the Message the caller set. The report therefore ends with whatever lines
            // the run reached before finishing or failing.
            result.Message = tmpStr.ToString();
            return result;
        } //end method

        /// <summary>
        /// Runs the same tool and returns a map from cartridge serial to "Vendor( Model )". The map
        /// is empty when the product is missing, too old, or has no tool. It reads a cartrigdeData
        /// element with lowercase child names, a different layout from the one the status check
        /// reads. Exceptions are not caught here and reach the caller.
        /// </summary>
        public Dictionary<string,string> getRDXCartrigdes()
        {
            Dictionary<string,string> returnWithSerials = new Dictionary<string, string>();
            var data = this.getProductData();
            if (this.isRequiredVersionInstalled(data))
            {
                String usedEXE = String.Empty;
                String pathToCLI = Path.Combine(data.InstallLocation, "Manager\\RdxCmdLine.exe");
                String pathToCLINew = Path.Combine(data.InstallLocation, "ManagerV2\\RdxCmdLine.exe");
                if(File.Exists(pathToCLI))
                {
                    usedEXE = pathToCLI;
                }else if (File.Exists(pathToCLINew))
                {
                    usedEXE = pathToCLINew;
                }
                // When neither tool path exists, usedEXE stays empty, this test fails, and the
                // empty map is returned.
                if(File.Exists(usedEXE))
                {
                    using (Process createXmlProc = new Process())
                    {
                        // Started and awaited like in the status check: "-s", up to 25 seconds,
                        // and the outcome judged only by the files that exist afterwards.
                        createXmlProc.StartInfo = new ProcessStartInfo(usedEXE, "-s");
                        createXmlProc.StartInfo.UseShellExecute = false;
                        createXmlProc.StartInfo.RedirectStandardOutput = true;
                        createXmlProc.StartInfo.CreateNoWindow = true;
                        createXmlProc.StartInfo.WorkingDirectory = Path.GetDirectoryName(usedEXE);
                        createXmlProc.Start();
                        createXmlProc.WaitForExit(25000);
                    }

                    String xmlPath = string.Empty;
                    // The search order here (quanevex.xml first) is the reverse of the one used in
                    // the status check. When none of the files exist the path stays empty and the
                    // read below fails.
                    if (File.Exists(Path.Combine(data.InstallLocation, "Manager\\quanevex.xml")))
                    {
                        xmlPath = Path.Combine(data.InstallLocation, "Manager\\quanevex.xml");
                    }
                    else if (File.Exists(Path.Combine(data.InstallLocation, "Manager\\rdx_info.xml")))
                    {
                        xmlPath = Path.Combine(data.InstallLocation, "Manager\\rdx_info.xml");
                    }else if (File.Exists(Path.Combine(data.InstallLocation, "ManagerV2\\rdx_info.xml")))
                    {
                        xmlPath = Path.Combine(data.InstallLocation, "ManagerV2\\rdx_info.xml");
                    }
                    string content = QuaneVex.Utilities.FileTools.ReadAllText(xmlPath);
                    XmlDocument verifyXml = new XmlDocument();
                    verifyXml.LoadXml(content);
                    // A missing RDX root or a missing cartrigdeData element throws here, and the
                    // exception is not caught.
                    if (verifyXml["RDX"]["NoRDXDevicesFound"] == null)
                    {
                        foreach (XmlNode node in verifyXml["RDX"]["cartrigdeData"].ChildNodes)
                        {
                            RDXCartrigde cart = new RDXCartrigde();
                            cart.Vendor = node["vendor"].InnerText;
                            cart.Model = node["model"].InnerText;
                            cart.Serial = node["serial"].InnerText;
                            // When a serial appears more than once, the first entry's label is
                            // kept and later ones are skipped.
                            if(!returnWithSerials.ContainsKey(cart.Serial))
                            {
                                returnWithSerials.Add(cart.Serial, cart.Vendor +"( " + cart.Model + " )");
                            }
                        }
                    }
                }
            }
                return returnWithSerials;
        }

        //get product info
        public ProductInfo getProductData()
        {
            // Takes the first installed entry whose key matches "RDX Manager" exactly, including
            // case. It returns null when there is none, and callers must handle that.
            var installedPrograms = InstalledPrograms.GetInstalledPrograms(true);

            foreach (KeyValuePair<string, ProductInfo> kvp in installedPrograms)
            {
                if (kvp.Key == "RDX Manager")
                {
                    return kvp.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks whether product is installed or not
        /// </summary>
        /// <param name="data">Product Info</param>
        /// <returns>true, if installed with min version</returns>
        public bool isRequiredVersionInstalled(ProductInfo data)
        {
            bool returnVal = false;
            try
            {
                // A null argument triggers a fresh lookup, which lets getConfigurations call this
                // without fetching the product first.
                if (data == null)
                {
                    data = this.getProductData();
                }

                if (data != null)
                {
                    Version requiredVers = new Version(0, 1, 0, 28);
                    Version actualVers = new Version(data.VersionInfo);
                    if (actualVers >= requiredVers)
                    {
                        returnVal = true;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("RDX Manager, isInstalled", e);
            }
            return returnVal;
        }
    }
}
