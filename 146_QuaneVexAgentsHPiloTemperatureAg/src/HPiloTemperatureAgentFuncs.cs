/*
 * Runs the HP iLO configuration utility to read embedded health data and turns the temperature
 * sensors of one category into an agent Result. getHPILOTempInfo is the entry point: it checks the
 * category, picks the utility path, makes sure the request file exists locally (downloading it
 * through the container link if needed), then runs the utility. The utility writes its answer to
 * OUTPUT_PATH, and that file is the shared state that versionCheck, isFileValid and
 * analyzeXMLResult each read back in turn. Each sensor becomes a child ResultValue and a
 * measurement, and a status that is not OK or GOOD sets the whole result to ERROR.
 */
using System;

namespace QuaneVex.Agents.HPiloTemperatureAgent
{
    using Agent.ContainerLink;
    using DataTypes;
    using DataTypes.Agents;
    using DataTypes.Enums;
    using QuaneVex.Utilities;
    using QuaneVex.Agent;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.XPath;
    
    /// <summary>
    /// Plain holder for one parsed TEMP entry; analyzeXMLResult fills it and getHPILOTempInfo reads
    /// it into result values.
    /// </summary>
    public class HPTemperature
    {
        private string name;
        private string status;
        private int currentReading;
        private int cautionThreshhold;
        private int criticalTreshhold;
        private string location;


        /// <summary>
        /// The warning argument becomes the caution threshold; the values are stored as given, with
        /// no range checks.
        /// </summary>
        public HPTemperature(string name, string status, int reading, int warning, int critical, string loc)
        {
            this.name = name;
            this.status = status;
            this.currentReading = reading;
            this.cautionThreshhold = warning;
            this.criticalTreshhold = critical;
            this.location = loc;
        }
        public string Name { get => name; set => name = value; }
        public string Status { get => status; set => status = value; }
        public int CurrentReading { get => currentReading; set => currentReading = value; }
        public int CautionThreshhold { get => cautionThreshhold; set => cautionThreshhold = value; }
        public int CriticalTreshhold { get => criticalTreshhold; set => criticalTreshhold = value; }
        public string Location { get => location; set => location = value; }
    }
    /// <summary>
    /// This class should contain all functions of the agent. It is the class for the logic.
    /// </summary>
    internal class HPIloTempFuncs
    {
        /// <summary>
        /// Logs under the agent class's logger, so messages from these helpers appear under the
        /// same name as the agent's own.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(HPiloTemperatureAgent));
        private const string WEB_URL = "download/agentfiles/common/iloHP/Get_EmHealth.xml";
		/// <summary>
		/// Primary fallback location, used only when the configured utility path does not exist as
		/// a file.
		/// </summary>
		private string UTILITY_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "HP\\hponcfg\\hponcfg.exe");
		/// <summary>
		/// Second fallback, tried only when the ProgramFiles-based path is also missing.
		/// </summary>
		private string UTILITY_PATH_ALT = "C:\\Program Files\\HP\\hponcfg\\hponcfg.exe";

        /// <summary>
        /// Request file passed to the utility with /f; getInputFile creates it when it is absent or
        /// empty.
        /// </summary>
        public string INPUT_PATH = Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml");
        /// <summary>
        /// Output file passed with /l; it is deleted before each run so that only the fresh output
        /// is parsed.
        /// </summary>
        public string OUTPUT_PATH = Path.Combine(PathTools.getDataFolder(), "iloHP\\Output_TemperatureState.xml");


        /// <summary>
        /// Reads and cleans the output file, then keeps TEMP entries whose LOCATION matches the
        /// category and whose STATUS is not N/A. Any failure in loading, selecting or reading is
        /// logged and rethrown as one generic exception, which getHPILOTempInfo turns into an
        /// unknownErr value.
        /// </summary>
        private List<HPTemperature> analyzeXMLResult(string category)
        {
            XmlDocument xml = new XmlDocument();
            XPathNodeIterator xpathNodes;

            List<HPTemperature> temps = new List<HPTemperature>();

            XPathNavigator node;
            try
            {
                String xmlString = string.Empty;
                using (StreamReader stream = new StreamReader(File.Open(OUTPUT_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    xmlString = stream.ReadToEnd();
                }
                // Removing the INFORM and DRIVES blocks first lets LoadXml parse the remaining
                // GET_EMBEDDED_HEALTH_DATA document.
                xmlString = xmlCleaner(xmlString);

                xml.LoadXml(xmlString);

            }
            catch (Exception e)
            {
                log4.Error("HP xml loading", e);
                throw new Exception("Could not analyze health result", e);
            }
            try
            {
                xpathNodes = xml.CreateNavigator().Select("GET_EMBEDDED_HEALTH_DATA/TEMPERATURE/TEMP");

            }
            catch (Exception e)
            {
                log4.Error("HP xml select path", e);
                throw new Exception("Could not analyze health result", e);
            }
            try
			{
				while (xpathNodes.MoveNext())
				{
					node = xpathNodes.Current;
					// The navigator walks from the TEMP node down to one child and back up through
					// MoveToParent, so each read of a child must be followed by a move back to the
					// parent before the next child is read.
					node.MoveToChild("LABEL", "");
					String name = node.GetAttribute("VALUE", "");
					node.MoveToParent();
					node.MoveToChild("LOCATION", "");
					String location = node.GetAttribute("VALUE", "");
					// Category must equal CPU, Power Supply or OTHER exactly here. For example,
					// location "CPU 1" with category "CPU" is kept, while the same location with
					// category "OTHER" is dropped because it contains "CPU".
					if (category == "CPU" && location.Contains(category) || (category == "Power Supply" && location.Contains(category)) || (category == "OTHER" && !location.Contains("CPU") && !location.Contains("Power Supply")))
					{
						node.MoveToParent();
						node.MoveToChild("STATUS", "");
						String stateTmp = node.GetAttribute("VALUE", "");


						// Sensors whose status is N/A, in any letter case, are left out entirely
						// and never reach the result.
						if (!stateTmp.ToUpper().Equals("N/A"))
						{
							node.MoveToParent();

							node.MoveToChild("CURRENTREADING", "");
							String currentTmp = node.GetAttribute("VALUE", "");

							// When parsing fails, int.TryParse sets the value to 0, so a reading
							// or threshold that is not a number appears as 0 rather than -1.
							int current = -1;
							int.TryParse(currentTmp, out current);

							node.MoveToParent();
							node.MoveToChild("CAUTION", "");
							String cauTmp = node.GetAttribute("VALUE", "");
							int caution = -1;
							int.TryParse(cauTmp, out caution);

							node.MoveToParent();
							node.MoveToChild("CRITICAL", "");
							String critTmp = node.GetAttribute("VALUE", "");
							int critical = -1;
							int.TryParse(critTmp, out critical);

							temps.Add(new HPTemperature(name, stateTmp, current, caution, critical, location));
						}
					}

				}
            }
            catch (Exception e)
            {
                log4.Error("HP xml reading entries", e);
                throw new Exception("Could not analyze health result", e);
            }
            return temps;
        }

        /// <summary>
        /// True only when the output file can be opened, is non-blank after cleaning, and parses as
        /// XML. A missing file or any read or parse error yields false.
        /// </summary>
        private bool isFileValid()
        {
            Boolean valid = false;
            try
            {
                String xmlString = string.Empty;
                using (StreamReader stream = new StreamReader(File.Open(OUTPUT_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    xmlString = stream.ReadToEnd();
                }
                xmlString = xmlCleaner(xmlString);
                XmlDocument xml = new XmlDocument();

                if (!String.IsNullOrEmpty(xmlString.Trim()))
                {
                    xml.LoadXml(xmlString);
                    valid = true;
                }
            }
            catch (Exception)
            {
                return valid;
            }
            return valid;
        }

        /// <summary>
        /// Runs the utility synchronously and returns its standard output, or an empty string if
        /// starting it throws.
        /// </summary>
        private string startUtility(String pathUsed)
        {
            Process proc = null;
            String standardOut = String.Empty;
            // Example result: ` /f "<data>\iloHP\Get_EmHealth.xml" /l
            // "<data>\iloHP\Output_TemperatureState.xml"`, with quotes kept so that paths
            // containing spaces survive.
            String args = " /f \"" + INPUT_PATH + "\" /l \"" + OUTPUT_PATH + "\"";
            // Two of this proc are to be started at the same time == mangfunction
            try
            {
                // Waits a single time for five seconds if any hponcfg process is already running.
                // It does not loop until that process is gone.
                if (Process.GetProcessesByName("hponcfg").Length > 0)
                {
                    Thread.Sleep(5000);
                }
            }catch (Exception)
            {

            }
            try
            {

                proc = new Process();

                ProcessStartInfo info = new ProcessStartInfo(pathUsed, args);
                log4.Debug("Arguments for HP ILO : " + args);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                proc.StartInfo = info;
                proc.Start();

                // Standard output is read to the end before WaitForExit in the finally block, so
                // the child cannot block on a full output pipe while this thread waits.
                standardOut = proc.StandardOutput.ReadToEnd();
            }
            catch (Exception)
            {

            }
            finally
            {
                if (proc != null)
                {
                    proc.WaitForExit();
                    proc.Close();
                }
            }
            return standardOut;

        }


        /// <summary>
        /// Makes sure the iloHP data folder and the request file exist. The file is fetched through
        /// the container link only when it is missing or zero bytes long, and otherwise the cached
        /// copy is reused.
        /// </summary>
        private void getInputFile(IContainerLink link)
        {
            if (!Directory.Exists(Path.Combine(PathTools.getDataFolder(),"iloHP")))
            {
                Directory.CreateDirectory(Path.Combine(PathTools.getDataFolder(), "iloHP"));

            }
            if (!File.Exists(Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml")))
            {
                string xmlString = link.sendHttpMessage(new HttpRequest("https://downloads.example/download/agentfiles/common/iloHP/Get_EmHealth.xml"));
                using (StreamWriter textWriter = File.CreateText(Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml")))
                {
                    textWriter.Write(xmlString);
                }
            }
            else
            {
                FileInfo inputInfo = new FileInfo(Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml"));
                if (inputInfo.Length == 0)
                {
                    string xmlString = link.sendHttpMessage(new HttpRequest("https://downloads.example/download/agentfiles/common/iloHP/Get_EmHealth.xml"));
                    using (StreamWriter textWriter = File.CreateText(Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml")))
                    {
                        textWriter.Write(xmlString);
                    }
                }
            }

        }

        /// <summary>
        /// The steps run only while result.State is still OK, so an error at any stage skips the
        /// later stages but still writes the overview text into result.Message. Error entries are
        /// added under fixed keys such as falseCat, noTool, toolErr, noTemps and unknownErr.
        /// </summary>
        public Result getHPILOTempInfo(String utilityPath, String category,IContainerLink link, Result result)
        {
            StringBuilder overview = new StringBuilder();
            overview.AppendLine("HP ILO Temp Overview");
            String path = string.Empty;

            try
            {
                // This check uses Contains, while analyzeXMLResult needs an exact match. A value
                // such as "CPU,OTHER" passes here but matches no sensor, and so ends as noTemps.
                if (!(category.Contains("CPU") || category.Contains("Power Supply") || category.Contains("OTHER")))
                {
                    overview.AppendLine("--ERROR: Please choose an valid temperature category (CPU,POWER SUPPLY,OTHER)");
                    result.State = ResultState.ERROR;
                    result.addValue("falseCat", new ResultValue(ResultState.ERROR));
                }
                if (!string.IsNullOrEmpty(utilityPath))
                {
                    path = utilityPath;
                }

                
                // A given utilityPath wins only if it exists as a file. Otherwise path is replaced
                // by the first fallback that exists, and if none exists the result becomes noTool.
                if (!File.Exists(utilityPath))
                {
                    if (!File.Exists(UTILITY_PATH))
                    {
                        if (!File.Exists(UTILITY_PATH_ALT))
                        {
                            result.State = ResultState.ERROR;
                            overview.AppendLine("Could not locate hponcfg.exe. Please specify full path to exe or install HP Lights Out Online Configuration Utility if its not available!");
                            result.addValue("noTool", new ResultValue(ResultState.ERROR));
                        }
                        else
                        {
                            path = UTILITY_PATH_ALT;
                        }
                    }
                    else
                    {
                        path = UTILITY_PATH;
                    }
                }
                // Set before any measurements are added, because each reported sensor later calls
                // setValue on this object.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.NUMBER);

            }
            catch (Exception e)
            {
                result.State = ResultState.ERROR;
                overview.AppendLine("Could not locate hponcfg.exe. Please specify full path to exe or install HP Lights Out Online Configuration Utility if its not available!");
                result.addValue("noTool", new ResultValue(ResultState.ERROR));
                log4.Error("HP ILO Temp, init paths", e);
            }

            if (result.State == ResultState.OK)
            {
                try
                {
                    getInputFile(link);
                    


                    // Deleting the old output first means isFileValid cannot pass on a file left
                    // over from an earlier run.
                    File.Delete(OUTPUT_PATH);
                    startUtility(path);

                    // Reads the output file directly; a missing file counts as no old version, so
                    // the validity check below still gets its retry.
                    if (versionCheck())
                    {
                        ResultValue verVal = new ResultValue(ResultState.WARNING);
                        result.addValue("oldVers", verVal);
                    }
                    // On invalid output the utility runs once more after 20 seconds. A second
                    // failure becomes toolErr and ends the check.
                    if (!isFileValid())
                    {
                        Thread.Sleep(20000);
                        startUtility(path);
                        if (!isFileValid())
                        {
                            result.addValue("toolErr", new ResultValue(ResultState.ERROR));
                            overview.AppendLine("--An unknown error occured while executing the hponcfg.exe");
                            result.State = ResultState.ERROR;

                        }
                    }
                }
                catch (Exception e)
                {
                    log4.Error("HPILOTemp, tool exec", e);
                    result.addValue("toolErr", new ResultValue(ResultState.ERROR));
                    overview.AppendLine("--An unknown error occured while executing the hponcfg.exe");
                    result.State = ResultState.ERROR;
                }

                if (result.State == ResultState.OK)
                {
                    try
                    {

                        List<HPTemperature> temperates = analyzeXMLResult(category);


                        // An empty list means no sensor matched the category, or every match had
                        // status N/A. This is reported as an error.
                        if (temperates.Count == 0)
                        {
                            result.State = ResultState.ERROR;
                            result.addValue("noTemps", new ResultValue(ResultState.ERROR));

                            overview.AppendLine("--Error: No temps found for the selected category!");
                        }
                        else
                        {

                            foreach (HPTemperature temp in temperates)
                            {
                                ResultValue resVal;
                                // Sensors whose status contains "Not Installed" (case-sensitive)
                                // are skipped without any entry. They neither set an error nor add
                                // a measurement.
                                if (!temp.Status.Contains("Not Installed"))
                                {

                                    // The comparison ignores case, so "OK", "ok" or "Good" count
                                    // as healthy. Any other status, such as "Caution", makes this
                                    // sensor and the whole result ERROR.
                                    if (!temp.Status.ToUpper().Equals("OK") && !temp.Status.ToUpper().Contains("GOOD"))
                                    {
                                        overview.AppendLine("--ERROR: " + temp.Name + " ( on " + temp.Location + ") state is " + temp.Status + ". Temp is at " + temp.CurrentReading + "C   ( Threshholds warning: " + temp.CautionThreshhold + ", critical: " + temp.CriticalTreshhold + " )");
                                        result.State = ResultState.ERROR;
                                        resVal = new ResultValue(ResultState.ERROR);
                                    }
                                    else
                                    {
                                        overview.AppendLine("--OK: " + temp.Name + " ( on " + temp.Location + ") state is " + temp.Status + ". Temp is at " + temp.CurrentReading + "C   ( Threshholds warning: " + temp.CautionThreshhold + ", critical: " + temp.CriticalTreshhold + " )");
                                        resVal = new ResultValue(ResultState.OK);
                                    }



                                    resVal.addValue("name", temp.Name);
                                    resVal.addValue("pos", temp.Location);
                                    resVal.addValue("tState", temp.Status);
                                    resVal.addValue("current", temp.CurrentReading);
                                    resVal.addValue("caution", temp.CautionThreshhold);
                                    resVal.addValue("crit", temp.CriticalTreshhold);
                                    result.addValue("temps", resVal);
                                    // The measurement key joins name and location, for example
                                    // "Temp 1(CPU 1)", so equal labels at different locations stay
                                    // apart.
                                    result.MeasurementValues.setValue(temp.Name + "(" + temp.Location + ")"
                                        , temp.CurrentReading);
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        log4.Error("HP ILO Temp resulting", e);
                        result.State = ResultState.ERROR;
                        result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                        overview.AppendLine("--An unknown error occured during the execution HP ILO Temp check");
                    }
                }
            }
            result.Message = overview.ToString();
            return result;
        }

        /// <summary>
        /// Reports whether the text inside the output's INFORM block says the scripting utility
        /// should be updated, compared in lower case. A hit adds an oldVers warning without
        /// changing the overall state.
        /// </summary>
        public Boolean versionCheck()
        {
            String contents = string.Empty;
            if (!File.Exists(OUTPUT_PATH))
            {
                return false;
            }
            using (StreamReader stream = new StreamReader(File.Open(OUTPUT_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                contents = stream.ReadToEnd();
            }
            Boolean result = false;
            if (contents.Contains("<INFORM>") && contents.Substring(contents.IndexOf("<INFORM>")
                , contents.IndexOf("</INFORM>") - contents.IndexOf("<INFORM>")).ToLower().Contains("scripting utility should be updated to the latest version."))
            {
                result = true;
                log4.Debug("Old Version detected!");
            }
            return result;
        }

        /// <summary>
        /// Removes the first INFORM block and the first DRIVES block, tags included, so the rest
        /// can be loaded as XML. Text with neither block is returned unchanged.
        /// </summary>
        public String xmlCleaner(String oldXML)
        {
            if (oldXML.Contains("<INFORM>"))
            {
                int start = oldXML.IndexOf("<INFORM>");
                // The closing tag is nine characters long. For example, with INFORM at 10 and its
                // closing tag at 40, length is 40 + 9 − 10 = 39, which removes positions 10 to 48,
                // covering both tags.
                int length = oldXML.IndexOf("</INFORM>") + 9 - start;
                oldXML = oldXML.Remove(start, length);
            }
            if (oldXML.Contains("<DRIVES>"))
            {
                int start = oldXML.IndexOf("<DRIVES>");
                int length = oldXML.IndexOf("</DRIVES>") + 9 - start;
                oldXML = oldXML.Remove(start, length);
            }
            return oldXML;
        }



    }



}
