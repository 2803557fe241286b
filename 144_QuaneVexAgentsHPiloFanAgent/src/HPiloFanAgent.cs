/*
 * Runs a fan health check by having an external command-line utility write an embedded-health XML
 * report, then turning that report into result states, a text summary and per-fan speed
 * measurements. The agent's execute reads its two parameters and hands off to
 * HPIloFanFuncs.getHPIloFanInfo. That method resolves the executable, fetches the request file
 * when it is absent or empty, and runs the utility. It retries once if the output is not loadable
 * XML, then parses fans and redundancy into HPFan and HPFanHealth objects. The helpers share the
 * INPUT_PATH and OUTPUT_PATH files under the data folder, so they must run in that order.
 */
using QuaneVex.Agent;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.HPiloFanAgent;
using QuaneVex.Agent.Common.DetectFunctions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using log4net;
using System.Xml;
using System.Xml.XPath;
using QuaneVex.Utilities;
using QuaneVex.DataTypes;
using System.Text;

namespace QuaneVex.Agents.HPiloFanAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("HPiloFanAgent", "4486E490-45DA-4b20-8412-A526AF49BDC0", true, Author = "John Doe", Version = "1.0", CreateDate = "05.08.2011", Category = "Operating System")]
    public class HPiloFanAgent : GenericAgent
    {
        /// <summary>
        /// Shared by all instances; errors from the init path and from configuration detection are
        /// logged here.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPiloFanAgent));
        /// <summary>
        /// One helper per agent instance; it holds only path strings, so repeated execute calls
        /// reuse the same file locations.
        /// </summary>
        private HPIloFanFuncs funcs = new HPIloFanFuncs();

        /// <summary>
        /// Starts from an Ok-style "main" result and lets getHPIloFanInfo downgrade it. A "summary"
        /// value carrying the final state is always appended, even after the catch below has set
        /// Critical.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 1, Guid);
            try
            {
                string utilityPath = string.Empty;
                bool ignoreRedundancy = false;

                // An absent or empty utilityPath stays empty, which makes getHPIloFanInfo fall
                // back to the two default install locations.
                if (!isParameterEmpty("utilityPath"))
                {
                    utilityPath = Parameter["utilityPath"];
                }
                try
                {
                    if (!isParameterEmpty("ignoreRedundancy"))
                    {
                        // TryParse leaves ignoreRedundancy false for text such as "yes"; only
                        // values bool.TryParse accepts, like "true" or "True", enable it.
                        bool.TryParse(Parameter["ignoreRedundancy"], out ignoreRedundancy);
                    }
                }
                catch (Exception)
                {
                    //wrong format in parameter, skipping
                }

                // The same Result instance is passed in and returned, so values added before this
                // call survive.
                result = funcs.getHPIloFanInfo(utilityPath, base.ContainerLink, ignoreRedundancy, result);
            }
            catch (Exception ex)
            {
                log4.Error("HP ILO Fan init", ex);
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.Message = "--An unknown error occured during the initialisation HP ILO Fan check";
            }

            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// Offers a single configuration with the label "HPilo Fan" only when the detection list
        /// contains the utility's executable name; otherwise, or if detection throws, the list is
        /// empty.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> confList = new List<AgentConfiguration>();

            try
            {
                if (DetectFunctions.getHPToolInstalled().Contains("hponcfg.exe"))
                {
                    AgentConfiguration conf = new AgentConfiguration(this.AgentType, "HPilo Fan", 5);
                    confList.Add(conf);
                }
            }
            catch (Exception ex)
            {
                log4.Error("HPiloFanAgent isInstallable" + ex?.ToString());
            }
            return confList;
        }
    }


    /// <summary>
    /// Plain holder for one fan row read from the report; Speed is the percentage parsed from the
    /// SPEED element.
    /// </summary>
    public class HPFan
    {
        private string name;
        private string status;
        private string sensorPosition;
        private int speed;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Status
        {
            get { return status; }
            set { status = value; }
        }
        public string SensorPosition
        {
            get { return sensorPosition; }
            set { sensorPosition = value; }
        }

        public int Speed
        {
            get { return speed; }
            set { speed = value; }
        }

        public HPFan(string name, string status, string position, int speed)
        {
            this.name = name;
            this.status = status;
            this.sensorPosition = position;
            this.speed = speed;
        }
    }

    /// <summary>
    /// Aggregate of a report: the fan list and the fans redundancy text, which analyzeXMLResult
    /// sets to "N/A" when the report has none.
    /// </summary>
    public class HPFanHealth
    {
        private List<HPFan> fans;
        private string redundancyState;

        public List<HPFan> Fans
        {
            get { return fans; }
            set { fans = value; }
        }

        public string RedundancyState
        {
            get { return redundancyState; }
            set { redundancyState = value; }
        }
    }

    /// <summary>
    /// Stateless apart from path strings; every public method reads or writes the files at
    /// INPUT_PATH and OUTPUT_PATH.
    /// </summary>
    class HPIloFanFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPiloFanAgent));
        private const string WEB_URL = "download/agentfiles/common/iloHP/Get_EmHealth.xml";

        /// <summary>
        /// SpecialFolder.ProgramFiles resolves to the x86 folder in a 32-bit process on a 64-bit
        /// Windows, so the literal path below covers the other location.
        /// </summary>
        private String UTILITY_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"HP\hponcfg\hponcfg.exe");
        private String UTILITY_PATH_ALT = @"C:\Program Files\HP\hponcfg\hponcfg.exe";
        /// <summary>
        /// Request script handed to the utility with /f; getInputFile writes it to this same
        /// location.
        /// </summary>
        public String INPUT_PATH = Path.Combine(PathTools.getDataFolder(), @"iloHP\Get_EmHealth.xml");
        /// <summary>
        /// Report file the utility writes through /l; deleted before each run so a stale report
        /// cannot pass validation.
        /// </summary>
        public String OUTPUT_PATH = Path.Combine(PathTools.getDataFolder(), @"iloHP\Output_FanState.xml");

        /// <summary>
        /// Builds the message text line by line and changes result.State only toward Critical. Each
        /// stage runs only while the state is still Ok, so a missing tool skips execution and a
        /// failed run skips parsing. The message is always assigned at the end.
        /// </summary>
        public Result getHPIloFanInfo(string utilityPath, IContainerLink link, bool ignoreRedundancy, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("HP ILO Fan Overview");
            message.AppendLine("-------------------------------------------");

            string utilityPathUsed = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(utilityPath))
                {
                    utilityPathUsed = utilityPath;
                }

                // An empty or nonexistent explicit path falls through to the defaults. For
                // example, with utilityPath "D:\x.exe" missing and UTILITY_PATH present,
                // UTILITY_PATH is used. If nothing exists, the state becomes Critical and
                // utilityPathUsed is never run.
                if (!File.Exists(utilityPath))
                {
                    if (!File.Exists(UTILITY_PATH))
                    {
                        if (!File.Exists(UTILITY_PATH_ALT))
                        {
                            result.State = ResultState.Critical;
                            message.AppendLine("Could not locate hponcfg.exe. Please specify full path to exe or install HP Lights Out Online Configuration Utility if its not available!");
                            result.addValue("noTool", new ResultValue(ResultState.Critical));
                        }
                        else
                        {
                            utilityPathUsed = UTILITY_PATH_ALT;
                        }
                    }
                    else
                    {
                        utilityPathUsed = UTILITY_PATH;
                    }
                }

                // Per-fan speeds are added later as named percentage measurements.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);
            }
            catch (Exception ex)
            {
                result.State = ResultState.Critical;
                message.AppendLine("Could not locate hponcfg.exe. Please specify full path to exe or install HP Lights Out Online Configuration Utility if its not available!");
                result.addValue("noTool", new ResultValue(ResultState.Critical));
                log4.Error("HP ILO Fan, init paths", ex);
            }

            if (result.State == ResultState.Ok)
            {

                try
                {
                    getInputFile(link);
                    // Removing the previous report means isFileValid only succeeds on output from
                    // this run.
                    File.Delete(OUTPUT_PATH);
                    string output = startUtility(utilityPathUsed);
                    log4.Debug("output: " + output);

                    // An outdated-utility notice in the report only adds an "oldVers" value with
                    // Unknown state and does not stop parsing; xmlCleaner strips that notice
                    // before loading.
                    if (versionCheck())
                    {
                        ResultValue oldVers = new ResultValue(ResultState.Unknown);
                        result.addValue("oldVers", oldVers);
                    }

                    // The report can still be incomplete right after the process exits. One retry
                    // is made after a 20 second pause, and a second invalid file marks the check
                    // Critical with "toolErr".
                    if (!isFileValid())
                    {
                        Thread.Sleep(20000);
                        output = startUtility(utilityPathUsed);

                        if (!isFileValid())
                        {
                            result.addValue("toolErr", new ResultValue(ResultState.Critical));
                            message.AppendLine("--An unknown error occured while executing the hponcfg.exe");
                            result.State = ResultState.Critical;
                        }
                    }

                }
                catch (Exception ex)
                {
                    log4.Error("HPILOFan, tool exec", ex);
                    result.addValue("toolErr", new ResultValue(ResultState.Critical));
                    message.AppendLine("--An unknown error occured while executing the hponcfg.exe");
                    result.State = ResultState.Critical;
                }

                if (result.State == ResultState.Ok)
                {
                    try
                    {
                        HPFanHealth fanHealth = analyzeXMLResult();
                        ResultValue fanInfo = new ResultValue(ResultState.Unknown);

                        // Any redundancy text other than "fully redundant" or "redundant"
                        // (compared upper-cased) and other than the exact default "N/A" counts as
                        // degraded. For example, "Not Redundant" becomes Critical, or only an
                        // informational Unknown when ignoreRedundancy is set.
                        if (!fanHealth.RedundancyState.ToUpper().Equals("FULLY REDUNDANT") && !fanHealth.RedundancyState.ToUpper().Equals("REDUNDANT") && fanHealth.RedundancyState != "N/A")
                        {
                            if (!ignoreRedundancy)
                            {
                                message.AppendLine("--ERROR: Redundancy state is " + fanHealth.RedundancyState);
                                fanInfo.addValue("redState", ResultState.Critical);
                                result.State = ResultState.Critical;
                            }
                            else
                            {
                                message.AppendLine("--INFO: Redundancy state is " + fanHealth.RedundancyState);
                                fanInfo.addValue("redState", ResultState.Unknown);
                            }
                        }
                        else
                        {
                            message.AppendLine("--OK: Redundancy state is " + fanHealth.RedundancyState);
                            fanInfo.addValue("redState", ResultState.Ok);
                        }
                        // The raw redundancy text is kept alongside the derived state.
                        fanInfo.addValue("redStateStr", fanHealth.RedundancyState);

                        message.AppendLine("");
                        message.AppendLine("Fans");
                        message.AppendLine("---------------------------");
                        foreach (HPFan fan in fanHealth.Fans)
                        {
                            // The "Not Installed" match is case-sensitive; such fans are left out
                            // of both the message and the measurements.
                            if (!fan.Status.Contains("Not Installed"))
                            {
                                ResultValue fanData = null;

                                // A fan is healthy when its status is exactly "OK" or contains
                                // "GOOD", case-insensitive. A status like "Degraded" makes the
                                // whole result Critical, but the loop continues so every fan is
                                // still reported.
                                if (!fan.Status.ToUpper().Equals("OK") && !fan.Status.ToUpper().Contains("GOOD"))
                                {
                                    message.AppendLine("--ERROR: " + fan.Name + " ( on " + fan.SensorPosition + ") state is " + fan.Status + ". Speed is at " + fan.Speed + "%");
                                    result.State = ResultState.Critical;
                                    fanData = new ResultValue(ResultState.Critical);
                                }
                                else
                                {
                                    message.AppendLine("--OK: " + fan.Name + " ( on " + fan.SensorPosition + ") state is " + fan.Status + ". Speed is at " + fan.Speed + "%");
                                    fanData = new ResultValue(ResultState.Ok);
                                }

                                fanData.addValue("name", fan.Name);
                                fanData.addValue("pos", fan.SensorPosition);
                                fanData.addValue("fState", fan.Status);
                                fanData.addValue("speed", fan.Speed);

                                fanInfo.addValue("fans", fanData);
                                // Measurement key combines name and zone, e.g. "Fan 1(System)"
                                // with value 35. Two fans with the same name and zone map to the
                                // same key.
                                result.MeasurementValues.setValue(fan.Name + "(" + fan.SensorPosition + ")", fan.Speed);
                            }
                        }
                        result.addValue("fanInfo", fanInfo);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("HP ILO Fan resulting", ex);
                        result.State = ResultState.Critical;
                        result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                        message.AppendLine("--An unknown error occured during the execution HP ILO Fan check");
                    }
                }
            }
            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// Reads the report with sharing allowed, so a writer still holding the file does not block
        /// the read. It removes the INFORM and DRIVES blocks, then walks each FAN element's LABEL,
        /// ZONE, STATUS and SPEED children, reading their VALUE attributes.
        /// </summary>
        private HPFanHealth analyzeXMLResult()
        {
            XmlDocument doc = new XmlDocument();
            XPathNodeIterator iterator;
            XPathNavigator navigator;

            HPFanHealth output = new HPFanHealth();
            output.Fans = new List<HPFan>();
            output.RedundancyState = "N/A";

            string output1 = string.Empty;

            using (StreamReader reader = new StreamReader(File.Open(OUTPUT_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                output1 = reader.ReadToEnd();
            }

            output1 = xmlCleaner(output1);
            doc.LoadXml(output1);
            navigator = doc.CreateNavigator();

            //Fans
            iterator = navigator.Select("GET_EMBEDDED_HEALTH_DATA/FANS/FAN");
            while (iterator.MoveNext())
            {
                XPathNavigator item = iterator.Current;

                //get name
                item.MoveToChild("LABEL", String.Empty);
                string name = item.GetAttribute("VALUE", String.Empty);
                // Each child read returns to the FAN element so the next MoveToChild starts from
                // the same parent.
                item.MoveToParent();

                //get zone position
                item.MoveToChild("ZONE", "");
                string pos = item.GetAttribute("VALUE", String.Empty);
                item.MoveToParent();

                //get status
                item.MoveToChild("STATUS", "");
                string state = item.GetAttribute("VALUE", String.Empty);
                item.MoveToParent();

                //get speed
                item.MoveToChild("SPEED", "");
                string percStr = item.GetAttribute("VALUE", String.Empty);
                int perc = -1;
                // TryParse writes 0 into perc when the text is not a number, so a missing or
                // non-numeric speed ends up as 0 rather than -1.
                int.TryParse(percStr, out perc);

                output.Fans.Add(new HPFan(name, state, pos, perc));
            }

            //Redundancy
            iterator = navigator.Select("GET_EMBEDDED_HEALTH_DATA/HEALTH_AT_A_GLANCE");
            while (iterator.MoveNext())
            {
                XPathNavigator item = iterator.Current;
                // Scans every child of each HEALTH_AT_A_GLANCE node. When several contain "FANS
                // REDUNDANCY" in their markup, the last one's REDUNDANCY attribute wins.
                item.MoveToFirstChild();
                do
                {
                    if (item.OuterXml.Contains("FANS REDUNDANCY"))
                    {
                        output.RedundancyState = item.GetAttribute("REDUNDANCY", String.Empty);
                    }
                } while (item.MoveToNext());
            }
            return output;
        }

        /// <summary>
        /// A report counts as valid only when, after cleaning, it is non-blank and loads as XML. A
        /// missing file, a locked file or a half-written file all return false through the catch.
        /// </summary>
        private bool isFileValid()
        {
            bool isValid = false;
            try
            {
                string output1 = string.Empty;
                using (StreamReader reader = new StreamReader(File.Open(OUTPUT_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    output1 = reader.ReadToEnd();
                }
                output1 = xmlCleaner(output1);

                XmlDocument doc = new XmlDocument();

                if (!string.IsNullOrEmpty(output1.Trim()))
                {
                    doc.LoadXml(output1);
                    isValid = true;
                }
            }
            catch (Exception)
            {
                //File is not correct, so wait! the file gets generated, sometimes takes a while
            }

            return isValid;
        }

        /// <summary>
        /// Runs the utility with the request and report paths quoted so spaces in the data folder
        /// survive. Launch failures are swallowed and yield an empty string, leaving isFileValid to
        /// detect the problem.
        /// </summary>
        private string startUtility(string pathUsed)
        {
            Process process = null;
            string output = string.Empty;

            string arguments = " /f \"" + INPUT_PATH + "\" /l \"" + OUTPUT_PATH + "\"";
            try
            {
                // If another instance of the utility is already running, waits five seconds once;
                // it does not wait until that instance ends.
                if (Process.GetProcessesByName("hponcfg").Length != 0)
                {
                    Thread.Sleep(5000);
                }
            }
            catch (Exception)
            {
                //no process found, so the whole thing works!
            }

            try
            {
                process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo(pathUsed, arguments);
                log4.Debug("Arguments for HP ILO : " + arguments);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                process.StartInfo = startInfo;
                process.Start();
                // Standard output is read to the end before WaitForExit, which keeps the child
                // from blocking on a full redirected output pipe.
                output = process.StandardOutput.ReadToEnd();
            }
            catch (Exception)
            {
                //HP ILO is not installed; thats all
            }
            finally
            {
                // The process object exists even when Start threw, so WaitForExit and Close here
                // are reached on that path too.
                if (process != null)
                {
                    process.WaitForExit();
                    process.Close();
                }
            }

            return output;
        }

        /// <summary>
        /// Creates the iloHP folder if needed and downloads the request script through the
        /// container link only when the file is missing or zero bytes long. An existing non-empty
        /// file is reused as is on later runs.
        /// </summary>
        private void getInputFile(IContainerLink link)
        {
            if (!Directory.Exists(Path.Combine(PathTools.getDataFolder(), "iloHP")))
            {
                Directory.CreateDirectory(Path.Combine(PathTools.getDataFolder(), "iloHP"));
            }

            if (!File.Exists(Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml")))
            {
                string emHealthStr = link.sendHttpMessage(new HttpRequest("https://occ.vendor.example/" + WEB_URL));
                using (StreamWriter writer = File.CreateText(Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml")))
                {
                    writer.Write(emHealthStr);
                }
            }
            else
            {
                // A zero-length file, for example from an earlier empty download, triggers a fresh
                // download that overwrites it.
                FileInfo fileInfo = new FileInfo(Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml"));
                if (fileInfo.Length == 0)
                {
                    string emHealthStr = link.sendHttpMessage(new HttpRequest("https://occ.vendor.example/" + WEB_URL));
                    using (StreamWriter writer = File.CreateText(Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml")))
                    {
                        writer.Write(emHealthStr);
                    }
                }
            }
        }

        /*
         <?xml version="1.0"?>
		    <GET_EMBEDDED_HEALTH_DATA>
			    <INFORM>Unable to launch the file iLO://SENTINELCHECKFILE/LATEST/tools/hpflash/scripts/Hpflash.exe because the file was not found. The scripting utility should be updated to the latest version.</INFORM>
         */

        //Even with HP ILO v3.91.00 1.89 Oct 10 2013, DRIVES are listed in XML output, ignoring DRIVES node, causes only Term node to be invalid (no further info as DRIVES is not supported anymore)
        //To be future-proof, DRIVES node needs to be removed as well
        public bool versionCheck()
        {
            // Returns true when the raw, uncleaned report's INFORM text asks for the scripting
            // utility to be updated; a missing report returns false.
            string output1 = string.Empty;

            if (!File.Exists(OUTPUT_PATH))
            {
                return false;
            }

            using (StreamReader reader = new StreamReader(File.Open(OUTPUT_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                output1 = reader.ReadToEnd();
            }

            bool oldVersion = false;

            // The substring runs from the start of "<INFORM>" up to, but not including,
            // "</INFORM>", lower-cased before the phrase match.
            if (output1.Contains("<INFORM>") && output1.Substring(output1.IndexOf("<INFORM>"), output1.IndexOf("</INFORM>") - output1.IndexOf("<INFORM>")).ToLower().Contains("scripting utility should be updated to the latest version."))
            {
                oldVersion = true;
                log4.Debug("Old Version detected!");
            }

            return oldVersion;
        }

        /// <summary>
        /// Removes the first INFORM block and the first DRIVES block, tags included, so the rest of
        /// the report can load and be queried.
        /// </summary>
        public string xmlCleaner(string oldXML)
        {
            if (oldXML.Contains("<INFORM>"))
            {
                int startPos = oldXML.IndexOf("<INFORM>");
                // The 9 is the length of "</INFORM>", so the closing tag is cut too. For example,
                // in "<A><INFORM>x</INFORM></A>", startPos is 3 and the closing tag starts at 12,
                // giving 12 + 9 - 3 = 18 characters removed and leaving "<A></A>".
                int cutLength = oldXML.IndexOf("</INFORM>") + 9 - startPos;
                oldXML = oldXML.Remove(startPos, cutLength);
            }

            if (oldXML.Contains("<DRIVES>"))
            {
                int startPos = oldXML.IndexOf("<DRIVES>");
                // "</DRIVES>" is also 9 characters long, so the same arithmetic removes the whole
                // first DRIVES element.
                int cutLength = oldXML.IndexOf("</DRIVES>") + 9 - startPos;
                oldXML = oldXML.Remove(startPos, cutLength);
            }

            return oldXML;
        }
    }
}
