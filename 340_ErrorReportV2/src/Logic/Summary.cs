using ErrorReportV2.Properties;
using ErrorReportV2.UserControls.ReportSteps;
using log4net;
using log4net.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;

namespace ErrorReportV2.Logic
{
    // Summary Main Class -> collects anything with detail that takes time.
    class Summary
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Registry keys for installed programs
        private static readonly string INSTALL_KEY_32 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private static readonly string INSTALL_KEY_64 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        #region private variables

        /// <summary>
        /// Writestream of summary
        /// </summary>
        private StreamWriter summaryWriter = null;

        /// <summary>
        /// Not quit sure what domain is used for.
        /// </summary>
        private string domain;
        #endregion

        #region constants

        /// <summary>
        /// the Summaryfilename
        /// </summary>
        private const string summaryFilename = "summary.txt";

        /// <summary>
        /// Defines exceptiontext for directory-not-found-exceptions
        /// </summary>
        private const string errorDirectoryNotFound = "Directory not found: ";

        /// <summary>
        /// Defines exceptiontext for Unknown Errors thrown on constructor
        /// </summary>
        private const string errorConstructorError = "Summaryconstructor: Unknown error: ";

        /// <summary>
        /// String that is displayed if plugin could not be detected
        /// </summary>
        private const string errorPlugin = "Plugin-Error";

        /// <summary>
        /// String that is displayed if hashing a file failed
        /// </summary>
        private const string errorHash = "Hashing-Error";

        // Define Query to resolve Process Owner

        /// <summary>
        /// WMI-Query to get Owner of SE3Recover, MACService and CCService
        /// Dirty Hack to prevent false positive flags in AV Systems like FireEye or Q-Radar
        /// </summary>
        private const string wmiServiceOwnerQuery = "select name, startname, State, Status, StartMode, Started from Win32_Service where name = 'SE3Recovery' or name = 'MACService' or name = 'CCService'";

        /// <summary>
        /// WMI-Query to get Owner of SE3Recover, MACService and CCService
        /// Dirty Hack to prevent false positive flags in AV Systems like FireEye or Q-Radar
        /// </summary>
        private const string wmiService = "select name, startname, State, Status, StartMode, Started, DisplayName from Win32_Service";

        /// <summary>
        /// WMI-Query: temp.
        /// </summary>
        private const string wmiProcessOwnerQuery = "Select * From Win32_Process Where ProcessID ";

        // Define Strings for output writing
        /// <summary>
        /// Text that is displayed as Headline for module- and environmentdata
        /// </summary>
        private const string textHeading = "Systemsummary: ";

        /// <summary>
        /// Text that is displayed as Headline for Libraries
        /// </summary>
        private const string textDLLHeading = "DLL-Versions: ";

        /// <summary>
        /// Textblock for all DLLs instead of releated to QuaneVex-Essentials (!)
        /// </summary>
        private const string textAllDLLHeading = "\n\nOther DLL-Versions: ";

        /// <summary>
        /// Text block for welrato DLLs
        /// </summary>
        private const string textWelratoHeading = "\n\nWELRATO DLL-Versions: ";

        /// <summary>
        /// Text block for all executables, rPatch etc.
        /// </summary>
        private const string textExeHeading = "\n\nEXE-Versions: ";

        /// <summary>
        /// Text that is displayed as Headline for brief service list
        /// </summary>
        private const string textServiceListHeading = "\nServicelist: ";

        /// <summary>
        /// Text that is displayed as Headline for brief process list
        /// </summary>
        private const string textProcessListHeading = "\nProcesslist: ";

        /// <summary>
        /// Text to note that apparently an error occured because temp-folder exists
        /// </summary>
        private const string textTempfolderExists = "+-------------------+\n|Temp-Folder exists!|\n+-------------------+";

        /// <summary>
        /// Text that is displayed as Label for OS-data
        /// </summary>
        private const string textOS = "OS: ";

        /// <summary>
        /// Text that is displayed as Label for Date-data
        /// </summary>
        private const string textDate = "Date: ";

        /// <summary>
        /// Text that is displayed as Label for User-data (organisation)
        /// </summary>
        private const string textUser = "User: ";

        /// <summary>
        /// Text that is displayed as Label for CPU-data
        /// </summary>
        private const string textCPU = "CPU: ";

        /// <summary>
        /// Text that is displayed as Label for RAM-data
        /// </summary>
        private const string textRAM = "RAM: ";

        /// <summary>
        /// Text that is displayed as Label for BIOS-data
        /// </summary>
        private const string textBIOS = "BIOS: ";

        /// <summary>
        /// Text that is displayed as Label for harddisk status
        /// </summary>
        private const string textOSHDDStat = "OS-HDD-Status: ";

        /// <summary>
        /// Text that is displayed as Label for machine model-data
        /// </summary>
        private const string textManufacturer = "Manufacturer: ";

        /// <summary>
        /// Text that is displayed as Label for machines last startup time
        /// </summary>
        private const string textLastStartup = "Last Startuptime: ";

        /// <summary>
        /// Text that is displayed as Label for .NET Versions
        /// </summary>
        private const string textNETVersion = ".NET-Versions: ";

        /// <summary>
        /// Beginning of text-display of .NET Version
        /// </summary>
        private const string textNETFramework = ".NET-Framework ";

        /// <summary>
        /// End of text display of the gathered gigabytes of ram
        /// </summary>
        private const string textGB = " GB";

        /// <summary>
        /// Text to detect if WMIC can resolve NetOptimize Version
        /// </summary>
        private const string textNETVersionV = ".NET Framework v";

        /// <summary>
        /// Text that is displayed as Label for Plugin-information
        /// </summary>
        private const string textPluginHead = "Installed Plugins";

        /// <summary>
        /// Displayed as information when the QuaneVex Plugin Folder could not be found
        /// </summary>
        private const string textNoPluginsFolderFound = "Plugins Folder not found";

        /// <summary>
        /// Displayed as information for Files Missing
        /// </summary>
        private const string textNotFound = " not accessible\n";

        /// <summary>
        /// dmtf version info could not be read
        /// </summary>
        private const string versNotAvail = "Vers. n/a";

        /// <summary>
        /// text to display headlines with simple bar under it
        /// </summary>
        private const string textHeadline = "-------------- ";

        /// <summary>
        /// Text for Network Interface Information
        /// </summary>
        private const string textNetworkListHeading = "Network configuration";

        /// <summary>
        /// Label for domain name
        /// </summary>
        private const string textDomain = "Domain: ";

        /// <summary>
        /// Label for Machinename string
        /// </summary>
        private const string textMachineName = "Machine name: ";

        /// <summary>
        /// Label for detailed networkinformation
        /// </summary>
        private const string textDetailedNetworkInformation = "Detailed Networkinformation: ";

        /// <summary>
        /// Label for IP addresses
        /// </summary>
        private const string textIPAddresses = "IP-Addresses: ";

        /// <summary>
        /// Label for Fileversion information in the tool
        /// </summary>
        private const string textVersionInfo = "Versions: Filename...Version...(last access)..(last modified)";

        /// <summary>
        /// Label for external IP
        /// </summary>
        private const string textOwnIP = "External IP: ";

        /// <summary>
        /// Text-headline for SE Version(s)
        /// </summary>
        private const string textQuaneVexVersion = "QuaneVex-Version";

        private const string temporary = "temp";

        // search-querys
        private const string patternDLL = "*.dll";
        private const string patternRAM = "TotalPhysicalMemory";
        private const string patternDateFormat = "dd.MM.yyyy - HH:mm:ss";
        private const string win32OS = "Win32_OperatingSystem";
        private const string win32UserAccount = "Win32_UserAccount";
        private const string win32ComputerSystem = "Win32_ComputerSystem";

        private const string win32cpu = "Win32_Processor";

        private const string win32bios = "Win32_BIOS";
        private const string win32disk = "Win32_DiskDrive";

        // own query names to use them instead of naked strings

        private const string queryName = "Name";
        private const string queryArchitecture = "OSArchitecture";
        private const string queryBuildNumber = "BuildNumber";
        private const string queryStatus = "Status";
        private const string queryManufacturer = "Manufacturer";
        private const string queryLastBootUpTime = "LastBootUpTime";
        private const string queryOrga = "Organization";
        private const string queryDomain = "Domain";

        // own query needed because apparently the api cannot return RAM
        private const string searchqueryRAM = "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem";

        // Registry keys for .NET-versions
        private const string registryNETVersion = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";
        private const string regkeyClient = "Client";
        private const string regkeyFull = "Full";
        private const string regkeyInstall = "Install";
        private const string regkeyVersion = "Version";
        private const string regkeySP = "SP";

        #endregion constants

        // Versiondetailscollection for later output
        private List<string> versionOfDLL = new List<string>
            {
                "QuaneVex.Agent.dll",
                "QuaneVex.Client.Communicator.dll",
                "QuaneVex.Client.Container.dll",
                "QuaneVex.Database.dll",
                "QuaneVex.DataTypes.dll",
                "QuaneVex.Interfaces.dll",
                "QuaneVex.Client.UPnP.Connector.dll",
                "QuaneVex.Client.Controller.dll",
                "QuaneVex.Vendor.dll",
                "QuaneVex.Utilities.dll"
            };

        // Variables that are settable on constructor
        private string tempOutputDir = String.Empty;

        private string libraryFolder = String.Empty;

        private string pluginsFolder = String.Empty;
        private string welratoFolder = String.Empty;

        public ReportStep2Create reportStep2Create = null;

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="tempOutputDir">Defines Folder where all summary and many more detailinformation are written</param>
        /// <param name="libraryFolder">Defines Folder where all serv er-eye-library files are residing</param>
        /// <exception cref="IOException">Thrown when Folderdefinition is wrong, outputFolderpath is empty etc.</exception>
        /// <exception cref="Exception">Thrown when any other error occures</exception>
        /// <returns>nothing</returns>
        public Summary(string tempOutputDir, string libraryFolder)
        {
            // create summary folder if it does not already exist
            try
            {
                // Creating the folder first means the StreamWriter below does not fail on a
                // missing directory. Any failure is rethrown with the constructor prefix.
                if (!Directory.Exists(tempOutputDir))
                {
                    Directory.CreateDirectory(tempOutputDir);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while constructor of summary", ex);
                throw (new Exception(errorConstructorError + ex.Message, ex));
            }
            // save local OutputDirectory
            this.tempOutputDir = tempOutputDir;
            // save local library folder
            this.libraryFolder = libraryFolder;
            // define plugins folder
            this.pluginsFolder = libraryFolder + @"\Plugins";
            this.welratoFolder = libraryFolder + @"\welraTo";

            // The domain is resolved once here and reused by both the system data and the network
            // sections.
            getDomainName();

            // tempOutputDir and the file name are joined with no separator, so callers must pass a
            // folder path that already ends in a backslash. Otherwise the file lands beside the
            // folder, as a sibling named "<folder>summary.txt".
            summaryWriter = new StreamWriter(tempOutputDir + summaryFilename, false);
        }

        /// <summary>
        /// Method to write the important summary TXT file!, does NOT dump every information that is gathered, dumps
        /// - System Data (OS, RAM, Networkadapter, Organisation, Bios, Harddisks etc.)
        /// - SE-Version (from version.txt)
        /// - DLL-Versions from SE-related Libraries
        /// - Plugin-DLL-Versions
        /// - Service List
        /// - Process List
        /// - Network-Information
        /// Further dumps are done within the Client-Communicator platform
        /// </summary>
        /// <exception cref="IOException">Thrown when file could not be created</exception>
        /// <exception cref="Exception">Thrown on unknown exceptions</exception>
        /// <returns>nothing</returns>
        public void writeSummary()
        {
            // write system-environment information
            try
            {
                // The progress UI is optional. Without it, the summary is still written.
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummarySystemInfo, 2);
                }
                summaryWriter.WriteLine(textHeading);
                summaryWriter.WriteLine(textHeadline);
                string data = getSystemData();
                summaryWriter.WriteLine(data);
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("SUMMARY-ERROR - Could not gather system data");
                summaryWriter.WriteLine("Error in summary #1: " + ex.Message);
            }

            // write error report version that is used
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryQuaneVexVersion, 2);
                }
                summaryWriter.WriteLine(textQuaneVexVersion);
                summaryWriter.WriteLine(textHeadline);
                summaryWriter.WriteLine(getQuaneVexVersion());
                try
                {
                    // The hash has its own try so a missing cab file does not discard the version
                    // text already written.
                    summaryWriter.WriteLine("WSUS.cab Hash: " + getWsuscabHash());
                }
                catch (Exception)
                {
                    summaryWriter.WriteLine("WSUS.cab Hash not available!");
                }
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("SUMMARY-ERROR - Could not gather quanevex-version");
                summaryWriter.WriteLine("Error in summary #2: " + ex.Message);
            }

            // write error report external ip
            try
            {
                summaryWriter.WriteLine(textOwnIP + getExternalIP() + Environment.NewLine);
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("SUMMARY-ERROR - Could not resolve external IP" + Environment.NewLine);
                summaryWriter.WriteLine("Error in summary #2.1: " + ex.Message);
            }

            summaryWriter.WriteLine(textVersionInfo);

            // write DLL dump
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryQuaneVexLibsVersion, 2);
                }
                summaryWriter.WriteLine(textDLLHeading);
                summaryWriter.WriteLine(textHeadline);
                summaryWriter.WriteLine("Folder: " + libraryFolder);
                // mainFiles = true, so only the fixed versionOfDLL names are listed, regardless of
                // what is in the folder.
                summaryWriter.WriteLine(getDLLVersionString(getFilesInFolder(libraryFolder, false, true, true, true)));
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("SUMMARY-ERROR - Could not gather important library versions");
                summaryWriter.WriteLine("Error in summary #3: " + ex.Message);
            }

            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryLibsVersion, 2);
                }
                // write non-sen-related dll dump
                summaryWriter.WriteLine();
                summaryWriter.WriteLine(textAllDLLHeading);
                summaryWriter.WriteLine(textHeadline);
                summaryWriter.WriteLine("Folder: " + libraryFolder);
                // This scans recursively for every DLL except Plugins paths, with paths shortened
                // relative to libraryFolder.
                summaryWriter.WriteLine(getDLLVersionString(getFilesInFolder(libraryFolder, true, false, true, true), true, libraryFolder.Length));
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("SUMMARY-ERROR - Could not gather library versions");
                summaryWriter.WriteLine("Error in summary #4: " + ex.Message);
            }

            // write plugin DLL dump
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryPluginVersion, 2);
                }
                summaryWriter.WriteLine();
                // Call the plugin Version dump
                summaryWriter.WriteLine(textPluginHead);
                summaryWriter.WriteLine(textHeadline);
                summaryWriter.WriteLine("Folder: " + pluginsFolder);
                // ignorePlugins = false, so everything under the Plugins folder is included,
                // recursively.
                summaryWriter.WriteLine(getDLLVersionString(getFilesInFolder(pluginsFolder, true, false, false, true)));
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("SUMMARY-ERROR - Could not gather plugin versions");
                summaryWriter.WriteLine("Error in summary #5: " + ex.Message);
            }

            // write welraTo dlls, dump
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryWELRATOVersion, 2);
                }
                summaryWriter.WriteLine();
                summaryWriter.WriteLine(textWelratoHeading);
                summaryWriter.WriteLine(textHeadline);
                summaryWriter.WriteLine("Folder: " + welratoFolder);
                summaryWriter.WriteLine(getDLLVersionString(getFilesInFolder(welratoFolder, true, false, true, true)));
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("SUMMARY-ERROR - Could not gather welrato versions");
                summaryWriter.WriteLine("Error in summary #6: " + ex.Message);
            }

            // write exe vers, dump
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryExeVersion, 2);
                }
                summaryWriter.WriteLine();
                summaryWriter.WriteLine(textExeHeading);
                summaryWriter.WriteLine(textHeadline);
                summaryWriter.WriteLine("Folder: " + libraryFolder);
                // checkDLLs = false with ignorePlugins = false lists every .exe under
                // libraryFolder, recursively.
                summaryWriter.WriteLine(getDLLVersionString(getFilesInFolder(libraryFolder, true, false, false, false), true, libraryFolder.Length));
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("SUMMARY-ERROR - Could not gather .exe versions");
                summaryWriter.WriteLine("Error in summary #6.1: " + ex.Message);
            }

            try
            {
                // check for temporary folder in quaneVexFolder
                summaryWriter.WriteLine("");
                checkLibraryFolder();
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("SUMMARY-ERROR - Could not gather library folder check");
                summaryWriter.WriteLine("Error in summary #7: " + ex.Message);
            }

            // write a service list
            summaryWriter.WriteLine(textServiceListHeading);
            summaryWriter.WriteLine(textHeadline);
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryServiceList, 2);
                }
                generateServiceList();
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("SUMMARY-ERROR - Could not gather service list");
                summaryWriter.WriteLine("Error in summary #8: " + ex.Message);
            }

            // write process list
            summaryWriter.WriteLine();
            summaryWriter.WriteLine(textProcessListHeading);
            summaryWriter.WriteLine(textHeadline);
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryProcessList, 2);
                }
                generateProcessList();
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("SUMMARY-ERROR - Could not gather process list");
                summaryWriter.WriteLine("Error in summary #9: " + ex.Message);
            }

            // network infos, dump
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryNetworkInfo, 2);
                }
                summaryWriter.WriteLine();
                summaryWriter.WriteLine(textNetworkListHeading);
                summaryWriter.WriteLine(textHeadline);
                summaryWriter.WriteLine(textDomain + domain);
                summaryWriter.WriteLine(textMachineName + getMachineName());
                summaryWriter.WriteLine();
                summaryWriter.WriteLine(textIPAddresses);
                networkinformationExtendet();
                summaryWriter.WriteLine();
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("SUMMARY-ERROR - Could not gather network information");
                summaryWriter.WriteLine("Error in summary #10: " + ex.Message);
            }

            // installed programms dump
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryInstalledProgramms, 2);
                }
                summaryWriter.WriteLine(installedProgrammsToString());
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("SUMMARY-ERROR - Could not gather installed software");
                summaryWriter.WriteLine("Error in summary #11: " + ex.Message);
            }

            // Get PowerCLI Version
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryPowerCLI, 2);
                }
                summaryWriter.WriteLine(getPowerCLIVersion());
            }
            catch (Exception ex)
            {
                summaryWriter.WriteLine("Error in summary detecting PowerCLI: " + ex.Message);
            }

            // Detailed network information dump
            // IP addresses in system data, detailed network setup of system in summary
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryNetworkInterfaces, 2);
                }
                summaryWriter.WriteLine(textDetailedNetworkInformation);
            }
            catch (Exception ex)
            {
                log.Error("Could not write network interfaces", ex);
                summaryWriter.WriteLine("The network interfaces could not be written");
            }

            // 10-14-2019, Patch and Antivirus Temp Folders
            summaryWriter.WriteLine("");
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryPatchAnti, 2);
                }
                summaryWriter.WriteLine("Errors in Patchmanagement and Antivirus:");
                summaryWriter.WriteLine("(exists only if errors happened while updating)");
                summaryWriter.WriteLine(getTempFolders());
            }
            catch (Exception ex)
            {
                log.Error("Could not read Patchmanagement and Antivirus temp folders.", ex);
                summaryWriter.WriteLine("Could not read Patchmanagement and Antivirus temp folders.");
            }

            // 10-14-2019, connector states come from UPnP and needs relocation 
            summaryWriter.WriteLine("");
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryConnectorState, 2);
                }

                summaryWriter.WriteLine("Getting Connector state JSON ");
                summaryWriter.WriteLine(getUPnPStateData());
            }
            catch (Exception ex)
            {
                log.Error("Could not get any information about OCC Connectors.", ex);
                summaryWriter.WriteLine("Could not get any information about OCC Connectors.");
            }

            // 261120201034 -- changed windows shutdown query to new method
            summaryWriter.WriteLine("");
            try
            {
                if (reportStep2Create != null)
                {
                    reportStep2Create.currentStepOutput(Resources.stepOutputSummaryShutdownEvents, 2);
                }
                summaryWriter.WriteLine("Following shutdown events reported in the last 7 days: ");
                // An exception from any of the four queries drops the whole list, not just one
                // group.
                foreach (var x in GetShutDownEvents())
                {
                    summaryWriter.WriteLine(">>" + x);
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not get any information about the last shutdown events.", ex);
                summaryWriter.WriteLine("Could not get any information about the last shutdown events.");
            }

            // Close flushes the file. Nothing may be written after this point, and the writer
            // cannot be reused.
            summaryWriter.Close();
        }

        private static List<string> GetEventsFromEventlog(string query)
        {
            List<string> events = new List<string>();

            EventLogReader eventLogReader = new EventLogReader(new EventLogQuery("EventLog", PathType.LogName, query));

            for (EventRecord eventInstance = eventLogReader.ReadEvent(); eventInstance != null; eventInstance = eventLogReader.ReadEvent())
            {
                StringBuilder eventLogEntry = new StringBuilder();

                // Line format is Id||Provider||LogName||TimeCreated, followed by a fixed
                // description for known ids.
                eventLogEntry.Append(eventInstance.Id + "||" + eventInstance.ProviderName + "||" + eventInstance.LogName + "||" + eventInstance.TimeCreated);

                if (eventInstance.Id == 41)
                {
                    eventLogEntry.Append(" -> The system has rebooted without cleanly shutting down first.");
                }
                else if (eventInstance.Id == 42)
                {
                    eventLogEntry.Append(" -> The system is entering sleep");
                }
                else if (eventInstance.Id == 1)
                {
                    eventLogEntry.Append(" -> The system has resumed from sleep.");
                }
                else if (eventInstance.Id == 1074)
                {
                    eventLogEntry.Append(" -> The process xxx has initiated the xxx of computer xxx on behalf of user xxx for the following reason: xxx");
                }
                else if (eventInstance.Id == 6005)
                {
                    eventLogEntry.Append(" -> The Event log service was started.");
                }
                else if (eventInstance.Id == 6006)
                {
                    eventLogEntry.Append(" -> The Event log service was stopped.");
                }

                // Identical lines (same id, provider, log and time) are kept once. The linear
                // Contains check is acceptable for a seven-day window.
                if (!events.Contains(eventLogEntry.ToString()))
                {
                    events.Add(eventLogEntry.ToString());
                }
            }

            return events;
        }

        private static List<string> GetShutDownEvents()
        {
            List<string> results = new List<string>();

            // post-events eventid 6005 and 6006 (the windows on and off-switch => event log initiation)
            string loginquery = "<QueryList><Query Id=\"0\" Path=\"System\"><Select Path=\"System\"> *[System[Provider[@Name = 'eventlog' or @Name = 'Microsoft-Windows-Eventlog'] and(EventID = 6005 or EventID = 6006) and TimeCreated[timediff(@SystemTime) &lt;= 604800000]]]</Select></Query></QueryList>";

            // kernel power events eventid 41 and 42
            string shutdownquery = "<QueryList><Query Id=\"0\" Path=\"System\"><Select Path=\"System\"> *[System[Provider[@Name = 'Microsoft-Windows-Kernel-Power'] and(EventID = 41 or EventID = 42) and TimeCreated[timediff(@SystemTime) &lt;= 604800000]]]</Select></Query></QueryList>";

            // pre-events eventid 1 (the windows power on and off-switch => power initiation)
            string someevents = "<QueryList><Query Id=\"0\" Path=\"System\"><Select Path=\"System\">*[System[Provider[@Name='Microsoft-Windows-Power-Troubleshooter'] and (EventID=1) and TimeCreated[timediff(@SystemTime) &lt;= 604800000]]]</Select></Query></QueryList>";

            // pre-events eventid 1074 (manually calling shutdown of the OS)
            string manualshutdown = "<QueryList><Query Id=\"0\" Path=\"System\"><Select Path=\"System\">*[System[Provider[@Name='User32'] and (EventID=1074) and TimeCreated[timediff(@SystemTime) &lt;= 604800000]]]</Select></Query></QueryList>";

            // Results are grouped per query in this order, not sorted by time across groups.
            results.AddRange(GetEventsFromEventlog(loginquery));
            results.AddRange(GetEventsFromEventlog(shutdownquery));
            results.AddRange(GetEventsFromEventlog(someevents));
            results.AddRange(GetEventsFromEventlog(manualshutdown));

            return results;
        }

        private string getQuaneVexVersion()
        {
            string versionPath = libraryFolder + @"\version.txt";
            StringBuilder content = new StringBuilder();
            try
            {
                // find and read version file
                if (File.Exists(versionPath))
                {
                    content.AppendLine("Version information found in Path " + versionPath);
                    using (var reader = new StreamReader(File.Open(versionPath, FileMode.Open)))
                    {
                        content.AppendLine(reader.ReadToEnd());
                    }
                }
                else
                {
                    content.AppendLine("Version information NOT found in Path " + versionPath);
                }
            }
            catch (Exception ex)
            {
                log.Error("Version could not be determined: ", ex);
                content.AppendLine("Error getting version information");
            }

            return content.ToString();
        }

        /// <summary>
        /// Method that checks if a temp-folder exists in QuaneVex3 folder
        /// -> this folder is NOT created in normal update process, but can be a rest of upgrade
        /// </summary>
        private void checkLibraryFolder()
        {
            if (Directory.Exists(libraryFolder + @"\" + temporary))
            {
                summaryWriter.WriteLine(textTempfolderExists);
            }
        }

        private string getWsuscabHash()
        {
            string cabpath = Path.Combine(welratoFolder, "Wsusscn2.cab");
            return (getHash(cabpath));
        }

        /// <summary>
        /// Method that dumps the Service-List via WMI, falls back to ServiceController
        /// How-To from: http://stackoverflow.com/questions/8233100/how-to-get-list-of-windows-services
        /// </summary>
        /// <exception cref="Exception">Thrown when writing the list fails</exception>
        private void generateServiceList()
        {
            // Services are fetched before the WMI attempt so the fallback list is ready if WMI
            // fails.
            ServiceController[] services = ServiceController.GetServices();
            int wmiSuccess = 1;

            StringBuilder serviceList = new StringBuilder();

            try
            {
                SelectQuery query = new SelectQuery(wmiService);

                // The column widths (4, 35, 70, 30, 10, 10, 10) must stay aligned with the row
                // format further down.
                summaryWriter.WriteLine("#".PadRight(4, ' ') + ": " + queryName.PadRight(35, '.') + "Displayname".PadRight(70, '.') + "Startname".PadRight(30, '.') + queryStatus.PadRight(10, '.') + "State".PadRight(10, '.') + "Startmode".PadLeft(10, '.'));

                using (ManagementObjectSearcher search = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject process in search.Get())
                    {
                        try
                        {
                            string name = " ";  // contains the service name
                            string displayName = " "; // contains the service name
                            string startName = " "; // contains the name of the account the service starts with
                            string state = " "; // contains the state of the service
                            string status = " ";
                            string startMode = " ";

                            try
                            {
                                // Each property is read in its own try, so one missing or null
                                // value prints "n/a" without dropping the service row.
                                name = process[queryName].ToString();
                            }
                            catch
                            {
                                name = "n/a";
                            }
                            try
                            {
                                displayName = process["DisplayName"].ToString();
                            }
                            catch
                            {
                                displayName = "n/a";
                            }
                            try
                            {
                                startName = process["StartName"].ToString();
                            }
                            catch
                            {
                                startName = "n/a";
                            }
                            try
                            {
                                state = process["status"].ToString();
                            }
                            catch
                            {
                                state = "n/a";
                            }

                            try
                            {
                                startMode = process["startmode"].ToString();
                            }
                            catch
                            {
                                startMode = "n/a";
                            }
                            try
                            {
                                status = process["State"].ToString();
                            }
                            catch
                            {
                                status = "n/a";
                            }

                            // Here "state" holds the WMI Status and "status" holds State. This
                            // keeps the row columns in the same order as the header: Status, then
                            // State.
                            serviceList.AppendLine(Convert.ToString(wmiSuccess).PadRight(4, ' ') + ": " + name.PadRight(35, '.') + displayName.PadRight(70, '.') + startName.PadRight(30, '.') + state.PadRight(10, '.') + status.PadRight(10, '.') + startMode.PadLeft(10, '.'));
                            wmiSuccess++;
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error getting owner of service ", ex);
                        }
                    }
                }
            }
            catch
            {
                // The row counter restarts for the fallback list. Rows gathered through WMI before
                // the failure stay in serviceList and are printed ahead of the fallback rows.
                wmiSuccess = 1;
                summaryWriter.WriteLine(Environment.NewLine + @"---Restarting services list without WMI---" + Environment.NewLine + "(Fallbackroutine)" + Environment.NewLine);
                foreach (ServiceController Service in services)
                {
                    serviceList.AppendLine(Convert.ToString(wmiSuccess).PadRight(4, ' ') + ": " + Service.DisplayName.PadRight(70, '.') + Service.ServiceName.PadRight(30, '.') + Service.Status.ToString().PadLeft(10, '.'));
                    wmiSuccess++;
                }
            }

            // finally dump all content to file
            summaryWriter.Write(serviceList.ToString());
        }

        /// <summary>
        /// Method to generate a brief process list with the running state of each process
        /// <see>http://stackoverflow.com/questions/8273930/c-sharp-accessing-process-owner</see>
        /// </summary>
        /// <exception cref="IOException">Thrown when list could not be written to file</exception>
        /// <exception cref="Exception">Thrown when any other error occurres</exception>
        private void generateProcessList()
        {
            Process[] processes = Process.GetProcesses();
            int ownerSuccess = 1;

            string processStatus = "-";
            foreach (Process x in processes)
            {
                // catch little state about process
                try
                {
                    // HasExited throws for processes the current account may not open, which is
                    // why the status can come out as "unknown (no access)".
                    if (!x.HasExited)
                    {
                        processStatus = "running";
                    }
                    else
                    {
                        processStatus = "finished";
                    }
                }
                catch
                {
                    processStatus = "unknown (no access)";
                }

                summaryWriter.WriteLine(Convert.ToString(ownerSuccess).PadRight(4, ' ') + ": " + x.ProcessName.PadRight(70, '.') + processStatus.PadLeft(10, '.'));
                ownerSuccess++;
            }
        }

        private List<string> getLibraries(List<string> exclude = null)
        {
            DirectoryInfo libs = new DirectoryInfo(libraryFolder);
            string pattern = patternDLL;
            List<string> foundDLLs = new List<string>();

            if (libs.Exists)
            {
                foreach (var x in libs.GetFiles(pattern, SearchOption.TopDirectoryOnly))
                {
                    foundDLLs.Add(x.Name);
                }

                if (exclude != null)
                {
                    // Except also removes duplicates, and the result is sorted only when an
                    // exclude list is given. Otherwise the file-system order is kept.
                    return foundDLLs.Except(exclude).OrderBy(s => s).ToList();
                }
                else
                {
                    return foundDLLs;
                }
            }
            else
            {
                log.Error("Error occured, directoryInformation: " + libs + " (it seems patch doesn't exists)");
                // A missing folder yields null, which writeLibraryVersions accepts and only logs.
                return null;
            }
        }

        private void writeLibraryVersions(List<string> libraries, StreamWriter summaryWriter)
        {
            FileVersionInfo fileVersion = null;
            if (libraries != null)
            {
                string library;
                foreach (string file in libraries)
                {
                    library = file;
                    try
                    {
                        fileVersion = FileVersionInfo.GetVersionInfo(libraryFolder + @"\" + library);
                        summaryWriter.WriteLine(fileVersion.FileName + ": " + fileVersion.FileVersion);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error getting library version", ex);
                        summaryWriter.WriteLine(libraryFolder + library + textNotFound);
                    }
                }
            }
            else
            {
                log.Error("libraries list is empty!");
            }
        }

        private void writePluginVersions(List<string> plugins, StreamWriter summaryWriter)
        {
            FileVersionInfo FileVersion = null;
            foreach (String file in plugins)
            {
                try
                {
                    FileVersion = FileVersionInfo.GetVersionInfo(file);
                    summaryWriter.WriteLine(FileVersion.FileName + ": " + FileVersion.FileVersion);
                }
                catch (Exception ex)
                {
                    log.Error("Error getting plugin version", ex);
                    summaryWriter.WriteLine(FileVersion.FileName + ": " + errorPlugin + "(" + ex.Message + ")");
                }
            }
        }

        // 26-04-2016 Called by System-Information dump
        private Dictionary<string, string> getProcessInfo()
        {
            Dictionary<string, string> pi = new Dictionary<string, string>();
            string role = string.Empty;

            //  perform a windows role check
            WindowsPrincipal windowsprincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            string windowsindenity = windowsprincipal.Identity.Name;

            // The first matching role wins and Administrator is checked first, so an admin who is
            // also in Users reports "administrator".
            if (windowsprincipal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                role = "administrator";
            }
            else if (windowsprincipal.IsInRole(WindowsBuiltInRole.User))
            {
                role = "user";
            }
            else if (windowsprincipal.IsInRole(WindowsBuiltInRole.Guest))
            {
                role = "guest";
            }
            else if (windowsprincipal.IsInRole(WindowsBuiltInRole.PowerUser))
            {
                role = "power user";
            }
            else if (windowsprincipal.IsInRole(WindowsBuiltInRole.BackupOperator))
            {
                role = "Backup Operator";
            }
            else if (windowsprincipal.IsInRole(WindowsBuiltInRole.AccountOperator))
            {
                role = "Account Operator";
            }
            else if (windowsprincipal.IsInRole(WindowsBuiltInRole.PrintOperator))
            {
                role = "Print Operator";
            }
            else if (windowsprincipal.IsInRole(WindowsBuiltInRole.Replicator))
            {
                role = "Replicator";
            }
            else if (windowsprincipal.IsInRole(WindowsBuiltInRole.SystemOperator))
            {
                role = "System Operator";
            }
            else
            {
                role = "unknown";
            }
            // The identity name is the key and the role the value. It is always a single entry.
            pi.Add(windowsindenity, role);
            return pi;
        }

        // returns various system information
        private string getSystemData()
        {
            string queryResult = string.Empty;
            StringBuilder dataPoints = new StringBuilder();
            string returnvalue = string.Empty;
            string status = string.Empty;
            string isCore = "not sure if Core or not";
            try
            {
                // This only affects the label text. A failed check leaves the neutral default.
                if (isWindowsCoreViaExplorer())
                {
                    isCore = "Windows Core Version (no explorer.exe)";
                }
                else
                {
                    isCore = "not a Windows Core Version (explorer.exe found!)";
                }
            }
            catch { }
            try
            {
                log.Debug("Starting WMI-Access...");

                returnvalue = getWMIValues(win32OS, queryName);
                status = getWMIValues(win32OS, queryArchitecture);
                log.Debug("WMI: SysName; Architecture: " + returnvalue + "; " + status);
                dataPoints.Append(textOS.PadRight(20, ' ') + returnvalue + ", " + status + Environment.NewLine);
                // preferred windows version information
                returnvalue = Environment.OSVersion.ToString();
                status = getWMIValues(win32OS, queryBuildNumber);
                log.Debug("Non-WMI: OS-Version: " + returnvalue + " [<-ignore that in win10!], Build: " + status + " " + isCore);
                dataPoints.Append("".PadRight(20, ' ') + "(" + returnvalue + ") [<-ignore that in win10!], Build: " + status + " " + isCore + Environment.NewLine);

                dataPoints.Append(textDate.PadRight(20, ' ') + DateTime.Now.ToString() + Environment.NewLine);

                // gets organisation setting
                status = getWMIValues(win32OS, queryOrga);
                log.Debug("WMI: UserAccount; UserOrganisation: " + returnvalue + "; " + status);
                dataPoints.Append(textUser.PadRight(20, ' ') + returnvalue + "(" + status + ")" + Environment.NewLine);

                // gets CPU name of the System
                returnvalue = getWMIValues(win32cpu, queryName);
                log.Debug("WMI: CPU-Name: " + returnvalue);
                dataPoints.Append(textCPU.PadRight(20, ' ') + returnvalue + Environment.NewLine);

                // other gets RAM of the System directly from debugger
                returnvalue = Convert.ToString(displayTotalRam());
                log.Debug("WMI: RAM in GB: " + returnvalue);
                dataPoints.Append(textRAM.PadRight(20, ' ') + returnvalue + textGB + Environment.NewLine);

                // gets Bios information from os querying
                returnvalue = getWMIValues(win32bios, queryName);
                log.Debug("WMI: Bios: " + returnvalue);
                dataPoints.Append(textBIOS.PadRight(20, ' ') + returnvalue + Environment.NewLine);

                // gets drive status information from os querying
                returnvalue = getWMIValues(win32disk, queryStatus);
                log.Debug("WMI: Win32-Disk: " + returnvalue);
                dataPoints.Append(textOSHDDStat.PadRight(20, ' ') + returnvalue + Environment.NewLine);

                // gets manufacturer of the notebook - maybe needed if it is a dell, lenovo or hp machine
                returnvalue = getWMIValues(win32OS, queryManufacturer);
                log.Debug("WMI: Manufacturer: " + returnvalue);
                dataPoints.Append(textManufacturer.PadRight(20, ' ') + returnvalue + Environment.NewLine);

                // gets domain of the os
                returnvalue = domain;
                log.Debug("WMI: Domain: " + returnvalue);
                dataPoints.Append(textDomain.PadRight(20, ' ') + domain + Environment.NewLine);

                // gets machine name of the os
                returnvalue = getMachineName();
                log.Debug("WMI: Machine Name: " + returnvalue);
                dataPoints.Append(textMachineName.PadRight(20, ' ') + returnvalue + Environment.NewLine);

                // last bootup time
                returnvalue = Convert.ToString(getWMIValues(win32OS, queryLastBootUpTime, true));
                log.Debug("WMI: Last Bootup time: " + returnvalue);
                dataPoints.Append(textLastStartup.PadRight(20, ' ') + returnvalue + Environment.NewLine + Environment.NewLine);

                // 10-14-2019, dirty hack query to get service owner - because som monitoring systems highlightning it as false positive
                dataPoints.Append("Service Owner" + Environment.NewLine + "--------------" + Environment.NewLine);
                Dictionary<string, SEServiceStates> serviceOwners = getServiceInformationByWMI();

                foreach (var singleService in serviceOwners)
                {
                    dataPoints.Append(singleService.Key.ToString().PadRight(20, ' ') + singleService.Value.startname.ToString() + " [Current Status: " + singleService.Value.status.ToString() + "; StartMode: " + singleService.Value.startmode.ToString() + "]" + Environment.NewLine);
                }

                // 26-04-2016 Dump process informations as well!
                Dictionary<string, string> processinfo = getProcessInfo();
                // getProcessInfo always adds exactly one entry, so First() cannot fail here.
                returnvalue = processinfo.First().Key;
                status = processinfo.First().Value;
                log.Debug("Process Information (User, Role): " + returnvalue + ", " + status);
                dataPoints.Append(Environment.NewLine + "Error Report Tool Process Owner" + Environment.NewLine + "--------------" + Environment.NewLine);
                dataPoints.Append("Owner: ".PadRight(20, ' ') + processinfo.First().Key + Environment.NewLine + "Role: ".PadRight(20, ' ') + processinfo.First().Value + Environment.NewLine);
                // 26-04-2016 Dump process informations end

                // end of os identity section
                dataPoints.AppendLine();
                // lookup dotNET Versions
                log.Debug("WMI: Resolving dotNET-Versions: ");
                dataPoints.Append(textNETVersion + Environment.NewLine + textHeadline + Environment.NewLine);

                foreach (string v in getInstalledDotNetVersions())
                {
                    log.Debug("WMI: Adding: " + v.ToString());
                    dataPoints.Append(textNETFramework + v.ToString() + Environment.NewLine);
                }
            }
            catch (Exception excepti)
            {
                log.Error("Error getting system summary via WMI ", excepti);
                dataPoints.AppendLine("ERROR WHILE READING WMI DATA!");
            }

            log.Debug("WMI Queries in summary finished");

            return dataPoints.ToString();
        }

        /// <summary>
        /// Method to return the requested data from an query defined as parameter
        /// </summary>
        /// <param name="catName">Category to query, for example Win32_OperatingSystem</param>
        /// <param name="propertyName">Property name to query, for example buildnumber</param>
        /// <param name="returnDateTime">Format to transform to dateTime (old format)</param>
        /// <returns></returns>
        private string getWMIValues(string catName, string propertyName, bool returnDateTime = false)
        {
            try
            {
                var dataPoint = string.Empty;
                ManagementObjectCollection resultCollection;
                string wmiQueryString = "SELECT " + propertyName + " FROM " + catName;

                log.Debug("Performing '" + wmiQueryString + "'");

                resultCollection = new ManagementObjectSearcher(wmiQueryString).Get();

                if (resultCollection.Count > 0)
                {
                    ManagementObjectCollection.ManagementObjectEnumerator enumerator = resultCollection.GetEnumerator();
                    // Only the first instance is used. On machines with several CPUs or disks,
                    // only the first one's value is reported.
                    if (enumerator.MoveNext()) // returns just 1 value, if moveNext has a false result = no further values available.
                    {
                        // this is called with current result set of the object where the dataPoint should be available
                        if (enumerator.Current[propertyName] != null)
                        {
                            dataPoint = enumerator.Current[propertyName].ToString().Trim();

                            if (returnDateTime)
                            {
                                // dateTimeConverter of ManagementDateTimeConverter provides DateTime Stuff from WMI-DateTime
                                dataPoint = ManagementDateTimeConverter.ToDateTime(dataPoint).ToString(patternDateFormat);
                            }
                        }
                    }
                    enumerator.Dispose();
                }

                resultCollection.Dispose();

                // A missing, null or blank value is shown as "-", the same text the catch returns,
                // so lines never end empty.
                if (string.IsNullOrEmpty(dataPoint))
                {
                    dataPoint = "-";
                }

                return dataPoint;
            }
            catch (Exception ex)
            {
                log.Error("specific key could not be found, returning '-'", ex);
                return "-";
            }
        }

        /// <summary>
        /// Method that reads Physical RAM of the computer via WMI an converts it to GB
        /// Straight from debugger
        /// </summary>
        /// <exception cref="Exception">Thrown when WMI query fails etc.</exception>
        /// <returns>double representation of the Physical RAM</returns>
        private static double displayTotalRam()
        {
            string queryPhysicalRAM = searchqueryRAM;

            log.Debug("Resolving RAM...");

            using (var OracleRam = new ManagementObjectSearcher(queryPhysicalRAM).Get().Cast<ManagementObject>().First())
            {
                // TotalPhysicalMemory is in bytes and is divided by 1024³. For example, 8482234368
                // bytes gives 7.8997, which rounds to 7.9 GB. An empty result makes First() throw,
                // and getSystemData's catch handles that.
                double totalRAM = (UInt64)OracleRam[patternRAM] / (Math.Pow(1024, 3));
                totalRAM = (Math.Round(totalRAM, 2));
                log.Debug("Found: '" + totalRAM.ToString() + "' GB");
                return totalRAM;
            }
        }

        public bool isWindowsCoreViaExplorer()
        {
            string windir = string.Empty;

            try
            {
                windir = Environment.GetEnvironmentVariable("SystemRoot");
            }
            catch
            {
                try
                {
                    windir = Environment.GetEnvironmentVariable("windir");
                }
                catch
                {
                    windir = @"C:\Windows";
                }
            }

            // explorer.exe is looked up directly under the Windows directory.
            windir = Path.Combine(windir, @"explorer.exe");
            if (File.Exists(windir))
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// Method that returns installed .NET-Versions with SP-Versions
        /// </summary>
        /// <returns>list of versions</returns>
        private List<string> getInstalledDotNetVersions()
        {
            log.Debug("Resolving .NET-Versions");

            List<Version> Versions = new List<Version>();
            List<string> result = new List<string>();
            RegistryKey dotNet4Key = null;
            try
            {
                dotNet4Key = Registry.LocalMachine.OpenSubKey(registryNETVersion);
                if (dotNet4Key != null)
                {
                    foreach (string versionKeyName in dotNet4Key.GetSubKeyNames())
                    {
                        getDotNetVersion(dotNet4Key.OpenSubKey(versionKeyName), versionKeyName, result);
                        getDotNetVersion(dotNet4Key.OpenSubKey(versionKeyName).OpenSubKey(regkeyClient), versionKeyName, result);
                        getDotNetVersion(dotNet4Key.OpenSubKey(versionKeyName).OpenSubKey(regkeyFull), versionKeyName, result);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while getting .NET-Versions", ex);
            }
            finally
            {
                try
                {
                    if (dotNet4Key != null)
                    {
                        dotNet4Key.Close();
                        dotNet4Key = null;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Closing registry failed while accessing .NET-Versions", ex);
                }
            }

            return result;
        }

        /// <summary>
        /// helper method for getInstalledDotNetVersions() to resolve the right version+SP from registry
        /// </summary>
        /// <param name="parentKey">the relevant subkey from the base key</param>
        /// <param name="subVersionName">version of the key</param>
        /// <param name="versions">ref to versions list</param>
        private static void getDotNetVersion(RegistryKey parentKey, string subVersionName, List<string> versions)
        {
            if (parentKey != null)
            {
                // Only keys whose Install value reads exactly "1" count as installed. Keys without
                // it, including the parent "v4" key, are skipped silently.
                if (Convert.ToString(parentKey.GetValue(regkeyInstall)) == "1")
                {
                    string version = Convert.ToString(parentKey.GetValue(regkeyVersion));
                    string servicepack = Convert.ToString(parentKey.GetValue(regkeySP));

                    if (string.IsNullOrEmpty(version))
                    {
                        // With no Version value, the key name is used and a leading "v" is
                        // stripped, so "v2.0.50727" becomes "2.0.50727".
                        if (subVersionName.StartsWith("v"))
                        {
                            version = subVersionName.Substring(1);
                        }
                        else
                        {
                            version = subVersionName;
                        }
                    }
                    else
                    {
                        // suppress empty SP output later on
                        if (string.IsNullOrEmpty(servicepack))
                        {
                            // A null service pack selects the line without an "SP" suffix below.
                            // An empty string would print a bare "SP".
                            servicepack = null;
                        }
                    }

                    // This needs a version of at least three characters, or Substring throws. That
                    // exception ends the whole registry scan in getInstalledDotNetVersions.
                    // Example: "4.8.03761" with SP "1" gives ".NET Framework v4.8SP1 (4.8.03761)".
                    string versionspwithsp = textNETVersionV + version.Substring(0, 3) + regkeySP + servicepack + " (" + version.ToString() + ")\n";
                    string versions2 = textNETVersionV + version.Substring(0, 3) + " (" + version.ToString() + ")\n";

                    // this part is done to eleminate duble net versions, for example mismatchings with full and client subkeys
                    if (!versions.Any(str => str.Contains(version.Substring(0, 3))))
                    {
                        if (servicepack != null)
                        {
                            versions.Add(versionspwithsp);
                        }
                        else
                        {
                            versions.Add(versions2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the QuaneVex Plugin folder and finds all DLL-Files inside it
        /// </summary>
        /// <exception cref="DirectoryNotFoundException">Thrown when directory with plugins is not found</exception>
        /// <exception cref="IOException">Thrown on read error</exception>
        /// <returns>list of dll-files in the plugin directory</returns>
        private List<string> findPluginDLLs()
        {
            log.Debug("Collecting Plugins");

            List<string> returnValue = new List<string>();

            returnValue = new List<string>(Directory.GetFiles(pluginsFolder, patternDLL, SearchOption.AllDirectories));

            return returnValue;
        }

        /// <summary>
        /// Getter for ipaddresses
        /// </summary>
        /// <returns>list of IPs as string</returns>
        private List<string> getIPs()
        {
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            List<String> returnValue = new List<String>();

            foreach (IPAddress ip in host.AddressList)
            {
                returnValue.Add(ip.ToString());
            }

            return returnValue;
        }

        #region network adppterdump

        // Credits for this one to MSDN
        // https://msdn.microsoft.com/de-de/library/aa354902%28v=vs.85%29.aspx

        /// <summary>
        /// Simple String-Builder method that dumps the adapter information contained in IPInterfaceProperties
        /// as String-Builder-Objekt
        /// </summary>
        /// <param name="adapterProperties">IPInterfaceProperties of a network adapter</param>
        /// <exception cref="FormatException">Thrown when date is returned badly</exception>
        /// <exception cref="Exception">Thrown when any other error occured</exception>
        /// <returns>String fo String-Builder-Object</returns>
        private string ShowIPAddresses(IPInterfaceProperties adapterProperties)
        {
            log.Debug("Collecting network information...");
            StringBuilder nicInfo = new StringBuilder();
            // write dns addresses
            IPAddressCollection dnsServers = adapterProperties.DnsAddresses;
            if (dnsServers != null)
            {
                foreach (IPAddress dns in dnsServers)
                {
                    nicInfo.AppendFormat("  DNS Servers ............................. : {0}" + Environment.NewLine, dns.ToString());
                }
            }

            IPAddressInformationCollection anyCast = adapterProperties.AnycastAddresses;
            if (anyCast != null)
            {
                foreach (IPAddressInformation any in anyCast)
                {
                    nicInfo.AppendFormat("  Anycast Address .......................... : {0} {1} {2}" + Environment.NewLine,
                        any.Address,
                        any.IsTransient ? "Transient" : "",
                        any.IsDnsEligible ? "DNS Eligible" : "");
                }
                nicInfo.Append("");
            }

            MulticastIPAddressInformationCollection multiCast = adapterProperties.MulticastAddresses;
            if (multiCast != null)
            {
                foreach (IPAddressInformation multi in multiCast)
                {
                    nicInfo.AppendFormat("  Multicast Address ....................... : {0} {1} {2}" + Environment.NewLine, multi.Address, multi.IsTransient ? "Transient" : "", multi.IsDnsEligible ? "DNS Eligible" : "");
                }
                nicInfo.Append("");
            }

            UnicastIPAddressInformationCollection uniCast = adapterProperties.UnicastAddresses;
            if (uniCast != null)
            {
                string formating = "dddd, MMMM dd, yyyy  hh:mm:ss tt";
                foreach (UnicastIPAddressInformation uni in uniCast)
                {
                    nicInfo.AppendFormat("  Unicast Address ......................... : {0}" + Environment.NewLine, uni.Address);
                    nicInfo.AppendFormat("     Prefix Origin ........................ : {0}" + Environment.NewLine, uni.PrefixOrigin);
                    nicInfo.AppendFormat("     Suffix Origin ........................ : {0}" + Environment.NewLine, uni.SuffixOrigin);
                    nicInfo.AppendFormat("     Duplicate Address Detection .......... : {0}" + Environment.NewLine,
                        uni.DuplicateAddressDetectionState);
                    // Lifetimes are in seconds, added to the current UTC time and shown in local
                    // time. For example, 86400 shows a moment one day from now.
                    DateTime time = DateTime.UtcNow + TimeSpan.FromSeconds(uni.AddressValidLifetime);
                    time = time.ToLocalTime();
                    nicInfo.AppendFormat("     Valid Life Time ...................... : {0}" + Environment.NewLine,
                            time.ToString(formating, CultureInfo.CurrentCulture));
                    time = DateTime.UtcNow + TimeSpan.FromSeconds(uni.AddressPreferredLifetime);
                    time = time.ToLocalTime();
                    nicInfo.AppendFormat("     Preferred life time .................. : {0}" + Environment.NewLine,
                        time.ToString(formating, CultureInfo.CurrentCulture));
                    time = DateTime.UtcNow + TimeSpan.FromSeconds(uni.DhcpLeaseLifetime);
                    time = time.ToLocalTime();
                    nicInfo.AppendFormat("     DHCP Leased Life Time ................ : {0}" + Environment.NewLine,
                        time.ToString(formating, CultureInfo.CurrentCulture));
                }
                nicInfo.AppendFormat("");
            }

            log.Info("Network information follows: ");
            log.Info(nicInfo.ToString());
            return nicInfo.ToString();
        }
        #endregion networkDump

        // completes the dns domain
        /// <summary>
        /// Method that only dumps the WMI-Query-Result for Win32_ComputerSystem and returns separated domain from the network name
        /// </summary>
        private void getDomainName()
        {
            // get domain name via WMI
            try
            {
                log.Debug("Resolving domain via WMI...");
                this.domain = getWMIValues(win32ComputerSystem, queryDomain);

                log.Debug("Domain found: " + domain);
            }
            catch (Exception ex)
            {
                log.Error("Error while resolving domain via WMI", ex);
            }
        }

        private string getMachineName()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// dumps information about network interfaces via WMI
        /// </summary>
        /// <exception cref="ManagementException">Thrown when wmi query fails</exception>
        /// <exception cref="Exception">Thrown when some other exception occured (for example write file)</exception>
        public void networkinformationExtendet()
        {
            string adesc;
            string mac;
            ManagementObjectSearcher objMOS = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
            try
            {
                //Using to avoid memory leak
                using (ManagementObjectCollection objMOC = objMOS.Get())
                {
                    foreach (ManagementObject mo in objMOC)
                    {
                        // write separator
                        summaryWriter.WriteLine(Environment.NewLine + "---------------");

                        // write NIC Description
                        adesc = mo["Description"].ToString();
                        summaryWriter.WriteLine("Description: " + adesc);

                        // write MAC address
                        mac = mo["MACAddress"].ToString();
                        summaryWriter.WriteLine(" MACAddress: " + mac);

                        // write IP addresses
                        string[] adresses = (string[])mo["IPAddress"];

                        summaryWriter.WriteLine(" IP-Addresses");
                        foreach (string ip in adresses)
                        {
                            summaryWriter.WriteLine("  " + ip);
                        }

                        // write Subnets
                        string[] subnets = (string[])mo["IPSubnet"];

                        summaryWriter.WriteLine(" Subnetmask");
                        foreach (string ipsub in subnets)
                        {
                            summaryWriter.WriteLine("  " + ipsub);
                        }

                        // write gateways
                        try
                        {
                            string[] gateways = (string[])mo["DefaultIPGateway"];

                            summaryWriter.WriteLine(" Default Gateway");
                            foreach (string gateway in gateways)
                            {
                                summaryWriter.WriteLine("  " + gateway);
                            }
                        }
                        catch (NullReferenceException egg)
                        {
                            // A NullReferenceException here usually means an adapter with no
                            // default gateway.
                            summaryWriter.WriteLine("NullReference exception while getting gateways", egg);
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error while getting gatewazs", ex);
                            summaryWriter.WriteLine(ex.Message);
                        }

                        // Each adapter object is disposed as it is used. The searcher itself is
                        // disposed in finally.
                        mo.Dispose();
                    }
                }
            }
            finally
            {
                if (objMOS != null)
                {
                    objMOS.Dispose();
                }
            }
        }

        /// <summary>
        /// Searches and returns tempfolder that are created by Microsoft MSWU (Wuinstall) and welraTo (rPatch)
        /// </summary>
        /// <exception cref="Exception">Thrown when error occured</exception>
        /// <returns>list of tempfolders found in %TEMP% windows environment variable</returns>
        public string getTempFolders()
        {
            log.Debug("Searching for tempfolders...");

            // GetTempPath is the temp folder of the account running this tool.
            string foundTempFolders = Path.GetTempPath();
            StringBuilder rt = new StringBuilder();

            if (Directory.Exists(foundTempFolders))
            {
                foreach (string x in Directory.GetDirectories(foundTempFolders))
                {
                    // Only folders left by the welraTo patch and MSW installers are reported, matched
                    // by these name fragments.
                    if (x.Contains("welraTo_PatchInstall_") || x.Contains("welraTo_MswInstall_"))
                    {
                        log.Debug("Found: " + x);
                        rt.AppendLine(x);
                    }
                }

                if (rt.Length == 0)
                {
                    log.Debug("-no tempfolders found-");
                }
            }
            else
            {
                log.Debug(@"-C:\Windows\Temp does not exist-");
                log.Debug("(Searched for '" + foundTempFolders + "')");
            }
            return rt.ToString();
        }

        // Method to get User that started QuaneVex-Service
        private string getErrorReportProcessInformationByWMI(int processID)
        {
            // dirty hack -> seek processID for MCE, then query WMI and perform
            string returnValue = string.Empty;

            // performing wmi-query
            try
            {
                // Query selects always the right process ID for QuaneVex-Essentials (MCE)
                using (ManagementObjectSearcher search = new ManagementObjectSearcher(new SelectQuery(wmiProcessOwnerQuery + "= " + processID.ToString())))
                {
                    foreach (ManagementObject process in search.Get())
                    {
                        try
                        {
                            String[] OwnerInfo = new string[] { string.Empty, string.Empty };

                            Object ownerObj = process.InvokeMethod("GetOwner", (object[])OwnerInfo);

                            if (Convert.ToInt32(ownerObj) == 0)
                            {
                                returnValue = OwnerInfo[1] + @"\" + OwnerInfo[0];
                                // This is displaying Service Processname but not Name = SE3Recovery
                                // Service Name => Process Name
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error getting owner of service ", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while resolving service owners via WMI! ", ex);
            }

            return returnValue;
        }

        // Method that returns key => Servicename; value => Process Owner
        /// <summary>
        /// Dirty Hack query to query service owner of must essential services used for error report tool
        /// Dirty method made up to prevent false-positive flags of AV/SIEM-Systems
        /// </summary>
        /// <returns>
        /// dictionary of the queried services and its owners
        /// </returns>
        private Dictionary<string, SEServiceStates> getServiceInformationByWMI()
        {
            Dictionary<string, SEServiceStates> serviceHashes = new Dictionary<string, SEServiceStates>();

            // performing wmi-query
            try
            {
                // Query selects always the right process ID for QuaneVex-Essentials (MCE)
                using (ManagementObjectSearcher search = new ManagementObjectSearcher(new SelectQuery(wmiServiceOwnerQuery)))
                {
                    foreach (ManagementObject process in search.Get())
                    {
                        try
                        {
                            // The name is read first so a service without one throws before any
                            // object is built. Dictionary.Add also throws on a duplicate name, and
                            // that item is only logged.
                            process[queryName].ToString();

                            SEServiceStates SeServiceStates = new SEServiceStates(process[queryName].ToString(), process["StartName"].ToString(), process["status"].ToString(), process["startmode"].ToString());

                            serviceHashes.Add(process[queryName].ToString(), SeServiceStates);
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error getting owner of service ", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                serviceHashes.Add("Error", null);
                log.Error("Error while resolving service owners via WMI! ", ex);
            }
            return serviceHashes;
        }

        /// <summary>
        /// Method to return all DLLs in folder as FileVersionInfo then give it back as string for writer
        /// </summary>
        /// <param name="foundDLLs">List of strings with full pathname of all DLLS that are to be inspected</param>
        /// <param name="showPath">Defines whether cleanup path ist used to dump a string with cleanup folder names</param>
        /// <param name="fullPathOffset">Defines the length of full path for showPath to cut it right before subfolders</param>
        /// <returns>filled string</returns>
        private string getDLLVersionString(List<string> foundDLLs, bool showPath = false, int fullPathOffset = 0)
        {
            StringBuilder returnValue = new StringBuilder();
            FileVersionInfo x;
            FileInfo fi;

            string fileName = string.Empty;
            string fileVersion = string.Empty;
            DateTime timestamp1;
            DateTime timestamp2;

            bool hashed = false;

            int foundLibraries = 1; // to get list-style output
            foreach (String file in foundDLLs)
            {
                try
                {
                    x = FileVersionInfo.GetVersionInfo(file);
                    fi = new FileInfo(file);
                    fileName = string.Empty;
                    fileVersion = string.Empty;
                    // The timestamps are reset for every file so a failed read never shows the
                    // previous file's dates. When the file was hashed, they stay at
                    // DateTime.MinValue and print as 01.01.0001 in the non-path branch.
                    timestamp1 = DateTime.MinValue;
                    timestamp2 = DateTime.MinValue;
                    hashed = false;

                    // get Version or Hash if no Version
                    try
                    {
                        fileVersion = x.FileVersion;
                        // A file with no version resource gets its SHA-256 instead. getHash
                        // returns "Hashing-Error" rather than throwing, so the inner catch rarely
                        // fires.
                        if (fileVersion == null)
                        {
                            try
                            {
                                fileVersion = "HASH:" + getHash(file);
                                hashed = true;
                            }
                            catch (Exception ex)
                            {
                                log.Debug("Error hashing file " + file, ex);
                            }
                        }
                    }
                    catch
                    {
                        try
                        {
                            fileVersion = "HASH:" + getHash(file);
                            hashed = true;
                        }
                        catch (Exception ex)
                        {
                            log.Debug("Error (main) hashing file " + file, ex);
                        }
                    }

                    // get additional dates for last modified and accessed
                    if (!hashed)
                    {
                        try
                        {
                            timestamp1 = fi.LastAccessTime;
                        }
                        catch (Exception)
                        {
                            timestamp1 = DateTime.MinValue;
                        }

                        try
                        {
                            timestamp2 = fi.LastWriteTime;
                        }
                        catch (Exception)
                        {
                            timestamp2 = DateTime.MinValue;
                        }
                    }

                    // get filename and filepath
                    if (showPath)
                    {
                        // Only paths containing "service" (any case) are shortened. With
                        // fullPathOffset = libraryFolder.Length, the +1 also drops the separator.
                        // For example, "C:\Lib" (length 6) and "C:\Lib\Service\a.dll" give
                        // "Service\a.dll". All other paths stay full.
                        if (fi.FullName.ToLower().Contains("service"))
                        {
                            fileName = fi.FullName.Substring(fullPathOffset + 1);
                        }
                        else
                        {
                            fileName = fi.FullName;
                        }

                        try
                        {
                            if (!hashed)
                            {
                                returnValue.AppendLine(Convert.ToString(foundLibraries).PadRight(4, ' ') + ": " + fileName.PadRight(75, '.') + fileVersion.PadRight(20, '.') + "(" + timestamp1.ToString("dd.MM.yyyy, HH:mm:ss") + ")..(" + timestamp2.ToString("dd.MM.yyyy, HH:mm:ss") + ")");
                            }
                            else
                            {
                                returnValue.AppendLine(Convert.ToString(foundLibraries).PadRight(4, ' ') + ": " + fileName.PadRight(75, '.') + fileVersion.PadRight(20, '.'));
                            }
                        }
                        catch
                        {
                            returnValue.AppendLine("Problem in information>");
                            returnValue.AppendLine(Convert.ToString(foundLibraries).PadRight(4, ' '));
                            returnValue.AppendLine(fileName.PadRight(70, '.'));
                            returnValue.AppendLine(fileVersion.PadRight(20, '.'));
                            returnValue.AppendLine(timestamp1.ToString("dd.MM.yyyy, HH:mm:ss"));
                        }
                    }
                    else
                    {
                        fileName = fi.Name;
                        returnValue.AppendLine(Convert.ToString(foundLibraries).PadRight(4, ' ') + ": " + fileName.PadRight(75, '.') + fileVersion.PadRight(20, '.') + "(" + timestamp1.ToString("dd.MM.yyyy, HH:mm:ss") + ")..(" + timestamp2.ToString("dd.MM.yyyy, HH:mm:ss") + ")");
                    }
                }
                catch (FileNotFoundException diex)
                {
                    log.Error("Error getting library version ", diex);
                    returnValue.AppendLine(file + textNotFound);
                }
                catch (Exception ex)
                {
                    log.Error("Error getting library version! ", ex);
                    returnValue.AppendLine(file + textNotFound);
                }
                // The counter advances even when a file fails, so each line number still matches
                // the file's position in the input list.
                foundLibraries++;
            }
            return returnValue.ToString();
        }

        /// <summary>
        /// Method to dump files in the quanevex libaray folder that have one of the exenstions typical to dlls
        /// Additionally recursive searching in subfolders is possible
        /// Additionally searching in plugins folder instead of library folder is possible
        /// </summary>
        /// <param name="scanFolder">folder to scan</param>
        /// <param name="recursive">scan all subfolders recursively as well</param>
        /// <param name="mainFiles">only scan main files, independent of "real" SE files detection algo</param>
        /// <param name="ignorePlugins">true = QuaneVex Library folder, false = QuaneVex Plugins folder</param>
        /// <exception cref="IOException">Exception thrown on read error</exception>
        /// <returns>generic list of DLLs</returns>
        private List<string> getDLLsInFolder(string scanFolder, bool recursive = false, bool mainFiles = false, bool ignorePlugins = true, bool checkDLLs = true)
        {
            log.Debug("Old call for getDLLsInFolder found, redirecting...");
            return getFilesInFolder(scanFolder, recursive, mainFiles, ignorePlugins, checkDLLs);
        }

        private List<string> getFilesInFolder(string scanFolder, bool recursive = false, bool mainFiles = false, bool ignorePlugins = true, bool checkDLLs = true)
        {
            // restructured 10-02-2016
            // 28-04-2016 (redone int to bool (true = search for dlls, false = search for exenstions)
            if (checkDLLs)
            {
                log.Debug("Start scanning for DLLs in " + scanFolder);
            }
            else
            {
                log.Debug("Start scanning for EXEs in " + scanFolder);
            }

            List<string> foundFiles = new List<string>();

            //
            // mainFile search
            //
            if (!string.IsNullOrEmpty(scanFolder))
            {
                if (Directory.Exists(scanFolder))
                {
                    if (mainFiles)
                    {
                        // The fixed list of core library names is turned into paths without
                        // checking they exist. Missing files surface later as "<path> not
                        // accessible" from getDLLVersionString.
                        foreach (var s in versionOfDLL)
                        {
                            foundFiles.Add(scanFolder + @"\" + s);
                        }
                    }
                    else
                    {
                        //
                        // Searching in recursive mode
                        //
                        if (recursive)
                        {
                            List<string> allDLLs = new List<string>();

                            // ignore Plugins-Subfolder?
                            if (ignorePlugins)
                            {
                                if (checkDLLs)
                                {
                                    allDLLs = new List<string>(Directory.GetFiles(scanFolder, patternDLL, SearchOption.AllDirectories));
                                    // Starting from a fresh list keeps only the filtered DLLs.
                                    foundFiles = new List<string>();

                                    foreach (String dll in allDLLs)
                                    {
                                        // This excludes any path containing "plugins" anywhere,
                                        // compared in lower case. That also covers folders outside
                                        // the Plugins subfolder whose names contain the word, and
                                        // the scan folder itself.
                                        if (!dll.ToLower().Contains("plugins"))
                                        {
                                            foundFiles.Add(dll);
                                        }
                                    }

                                }
                                else
                                {
                                    allDLLs = new List<string>(Directory.GetFiles(scanFolder, "*.exe", SearchOption.AllDirectories));
                                }
                            }
                            else
                            {
                                if (checkDLLs)
                                {
                                    foundFiles = new List<string>(Directory.GetFiles(scanFolder, patternDLL, SearchOption.AllDirectories));
                                }
                                else
                                {
                                    foundFiles = new List<string>(Directory.GetFiles(scanFolder, "*.exe", SearchOption.AllDirectories));
                                }
                            }
                        }
                        else
                        {
                            //
                            // searching not in recursive mode
                            //
                            if (checkDLLs)
                            {
                                foundFiles = new List<string>(Directory.GetFiles(scanFolder, patternDLL, SearchOption.TopDirectoryOnly));
                            }
                            else
                            {
                                foundFiles = new List<string>(Directory.GetFiles(scanFolder, "*.exe", SearchOption.TopDirectoryOnly));
                            }
                        }
                    }

                    // return all fine files found
                    log.Debug(foundFiles.Count.ToString() + " files found");
                }
                else
                {
                    log.Error("Could not find directory " + scanFolder);
                }
            }
            else
            {
                log.Error("No folder provided! ");
            }

            return foundFiles;
        }

        // reads installed applications from the uninstall registry keys
        private Dictionary<string, ProductInfo> getInstalledProgramsFromRegistry(bool sixtyFourBit)
        {
            Dictionary<string, ProductInfo> foundApps = new Dictionary<string, ProductInfo>();
            string installKey = INSTALL_KEY_32;
            ProductInfo productInfo = null;

            if (sixtyFourBit)
            {
                installKey = INSTALL_KEY_64;
            }

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(installKey))
            {
                // A missing uninstall key throws here, and installedProgrammsToString turns that
                // into a single error line for that bitness.
                foreach (String keyName in key.GetSubKeyNames())
                {
                    using (RegistryKey subkey = key.OpenSubKey(keyName))
                    {
                        // Entries without a DisplayName are skipped, which also guarantees a
                        // non-null dictionary key.
                        if (isProgramVisible(subkey))
                        {
                            string appName = (string)subkey.GetValue("DisplayName");

                            // When two uninstall entries share a DisplayName, the first one read
                            // wins and later ones are ignored.
                            if (!foundApps.ContainsKey(appName))
                            {
                                // object to be added in results array
                                productInfo = new ProductInfo();
                                
                                string appLocation = subkey.GetValue("InstallLocation", "").ToString();
                                string appVers = subkey.GetValue("DisplayVersion", "").ToString();

                                productInfo.DisplayName = appName;
                                productInfo.InstallLocation = appLocation;
                                productInfo.VersionInfo = appVers;

                                foundApps.Add(appName, productInfo);
                            }
                        }
                    }
                }
            }
            return foundApps;
        }

        // external IP Address of the box is not resolved
        /// <summary>
        /// Only use in generator mode, not fixer mode
        /// </summary>
        /// <returns>returns an empty string or 0.0.0.0</returns>
        private string getExternalIP()
        {
            try
            {
                var webClient = new WebClient();
                return string.Empty;
            }
            catch
            {
                return "0.0.0.0";
            }
        }

        // fails with Win2008 R2
        public string installedProgrammsToString()
        {
            int ProgramCounter = 1;
            StringBuilder programmsBuilder = new StringBuilder();
            programmsBuilder.AppendLine();

            programmsBuilder.AppendLine("Installed software (32Bit)");
            programmsBuilder.AppendLine("--------------------------");

            try
            {
                var foundPrograms = getInstalledProgramsFromRegistry(false);

                foreach (var prog in foundPrograms)
                {
                    // The number is padded to 5 and the name to 100 dots, followed by the install
                    // location.
                    programmsBuilder.AppendLine(Convert.ToString(ProgramCounter).PadRight(5, ' ') + prog.Value.DisplayName.ToString().PadRight(100,'.') + prog.Value.InstallLocation);
                    ProgramCounter++;
                }

            }
            catch (Exception)
            {
                programmsBuilder.AppendLine("Error while getting 32Bit-Software");
            }

            //
            // 64Bit Apps
            //
            programmsBuilder.AppendLine();
            programmsBuilder.AppendLine("Installed software (64Bit)");
            programmsBuilder.AppendLine("--------------------------");

            // Numbering restarts for the 64-bit list.
            ProgramCounter = 1;

            try
            {
                var foundPrograms = getInstalledProgramsFromRegistry(true);

                foreach (var prog in foundPrograms)
                {
                    programmsBuilder.AppendLine(Convert.ToString(ProgramCounter).PadRight(5, ' ') + prog.Value.DisplayName.ToString().PadRight(100, '.') + prog.Value.InstallLocation);
                    ProgramCounter++;
                }

            }
            catch (Exception)
            {
                programmsBuilder.AppendLine("Error while getting 64Bit-Software");
            }

            return programmsBuilder.ToString();
        }

        /// <summary>
        /// Apparently a program is visible if displayname is set, no matter what value
        /// </summary>
        /// <param name="subkey">subkey of the windows registry</param>
        /// <returns>true or false if displayname was set</returns>
        private bool isProgramVisible(RegistryKey subkey)
        {
            return !string.IsNullOrEmpty((string)subkey.GetValue("DisplayName"));
        }

        private string getPowerCLIVersion()
        {
            StringBuilder returnValue = new StringBuilder();
            try
            {
                // A missing key makes key null and throws, which is logged and treated as "not
                // installed".
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\VMware, Inc.\VMware vSphere PowerCLI"))
                {
                    var value = (string)key.GetValue("InstalledVersion");
                    returnValue.AppendLine("PowerCLI-Version (64Bit): " + value);
                }
            }
            catch (Exception ex)
            {
                log.Debug("No 64Bit PowerCLI < Version 6 detected", ex);
            }

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VMware, Inc.\VMware vSphere PowerCLI"))
                {
                    var value = (string)key.GetValue("InstalledVersion");
                    returnValue.AppendLine("PowerCLI-Version (32Bit): " + value);
                }
            }
            catch
            {
                log.Debug("No 32Bit PowerCLI < Version 6 detected");
            }
            return returnValue.ToString();
        }


        private string getUPnPStateData()
        {
            UPnPHandler upnp = new UPnPHandler();
            return upnp.getOCCConnectorState();
        }

        /// <summary>
        /// Kopiert aus FormMain.cs vom RPatch Tool
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public string getHash(string file)
        {
            try
            {
                using (FileStream fsObj = File.OpenRead(file))
                {
                    SHA256Managed shaMng = new SHA256Managed();
                    byte[] hash = shaMng.ComputeHash(fsObj);
                    // The hex digest is 64 uppercase characters with the dashes removed.
                    return BitConverter.ToString(hash).Replace("-", String.Empty);
                }
            }
            catch (Exception ex)
            {
                log.Debug("The file " + file + " could not be hashed.", ex);
                // Callers get the "Hashing-Error" text instead of an exception.
                return errorHash;
            }
        }
    }
}
