/*
 * Runs the HP hponcfg utility against an embedded-health request script and turns its XML output
 * into a power-supply report on a Result. getHPILOPowerInfo drives the whole path. It picks the
 * utility executable and makes sure the request script exists, fetching it over the container link
 * if it is absent or empty. It then runs the tool with startUtility, flags an outdated tool with
 * versionCheck, checks the output with isFileValid (retrying once) and parses it with
 * analyzeXMLResult. The request and output files at INPUT_PATH and OUTPUT_PATH are the state
 * shared between these steps, so the steps must run in this order, and xmlCleaner strips the first
 * INFORM and DRIVES blocks before the output is loaded as XML.
 */
using log4net;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.XPath;

namespace QuaneVex.Agents.HPiloPowerSupplyAgent
{
	internal class HPIloPowerFuncs
	{
		#region Fields (6) 

		/// <summary>
		/// Resolved through the ProgramFiles special folder, which for a 32-bit process on 64-bit
		/// Windows is the x86 folder, so the fixed path below can differ from it.
		/// </summary>
		private string UTILITY_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "HP\\hponcfg\\hponcfg.exe");
		private string UTILITY_PATH_ALT = "C:\\Program Files\\HP\\hponcfg\\hponcfg.exe";
		/// <summary>
		/// Passed to hponcfg as the /f request script; getInputFile fills this same file.
		/// </summary>
		public string INPUT_PATH = Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml");
		/// <summary>
		/// Passed to hponcfg as /l; startUtility deletes it before each run, and versionCheck,
		/// isFileValid and analyzeXMLResult all read it.
		/// </summary>
		public string OUTPUT_PATH = Path.Combine(PathTools.getDataFolder(), "iloHP\\Output_PowerSupply.xml");
		/// <summary>
		/// Logs under the agent class's logger, so entries from here appear together with the
		/// agent's own.
		/// </summary>
		private static readonly ILog log4 = LogManager.GetLogger(typeof(HPiloPowerSupplyAgent));

		/// <summary>
		/// Relative path of the request script on the monitoring server, appended to the base
		/// address in getInputFile.
		/// </summary>
		private const string WEB_URL = "download/agentfiles/common/iloHP/Get_EmHealth.xml";

		#endregion Fields 

		#region Methods (7) 

		/// <summary>
		/// Fills the given result with the report and returns it. Each stage runs only while
		/// result.State is still OK, so a failure to locate the tool skips execution and an
		/// execution failure skips parsing. The message built in msg is written to result.Message
		/// in every case.
		/// </summary>
		public Result getHPILOPowerInfo(string utilityPath, bool ignoreRedundancy, IContainerLink link, Result result)
		{
			StringBuilder msg = new StringBuilder();
			msg.AppendLine("HP ILO Power Supply Overview");
			msg.AppendLine("-------------------------------------------------");
			string utilityFileLocation = string.Empty;
			#region Check tool paths
			try
            {
				// A user path is used only if that file exists; otherwise the default and then the
				// fixed path are tried. File.Exists returns false for an empty or null path, so an
				// empty parameter goes straight to the fallbacks. For example, with utilityPath
				// empty and only the fixed path present, utilityFileLocation ends as
				// UTILITY_PATH_ALT.
				if (!String.IsNullOrEmpty(utilityPath))
				{
					utilityFileLocation = utilityPath; // given by user
				}
				if (!File.Exists(utilityPath))
				{
					if (!File.Exists(UTILITY_PATH))
					{
						if (!File.Exists(UTILITY_PATH_ALT))
						{
							result.State = ResultState.Error;
							msg.AppendLine("Could not locate hponcfg.exe. Please specify full path to exe or install HP Lights Out Online Configuration Utility if its not available!");
							result.addValue("noTool", new ResultValue(ResultState.Error));
						}
						else
						{
							utilityFileLocation = UTILITY_PATH_ALT; // ProgramFiles/HP
						}
					}
					else
					{
						utilityFileLocation = UTILITY_PATH; // default
					}
				}
			}
			catch (Exception tpEx)
			{
				result.State = ResultState.Error;
				msg.AppendLine("Could not locate hponcfg.exe. Please specify full path to exe or install HP Lights Out Online Configuration Utility if its not available!");
				result.addValue("noTool", new ResultValue(ResultState.Error));
				log4.Error("HP ILO Power, init paths", tpEx);
			}
			#endregion
			
			// Also gates on the state the caller passed in, so a result that is already not OK
			// gets only the header message.
			if (result.State == ResultState.OK)
			{
				#region Start HPILO execution
				try
				{
					getInputFile(link);
					startUtility(utilityFileLocation); // start hpiloutility
					// An outdated tool only adds an oldVers warning value; it does not change
					// result.State.
					if (versionCheck())
					{
						ResultValue rVals = new ResultValue(ResultState.Warning);
						result.addValue("oldVers", rVals);
					}
					// isFileValid is false if the output is missing, empty after cleaning or not
					// loadable XML; a single retry follows a 20-second pause, and a second failure
					// marks the result as Error.
					if (!isFileValid()) // file not ready to use, wait 20sec and try again
					{
						Thread.Sleep(20000);
						startUtility(utilityFileLocation);
						if (!isFileValid())
						{
							result.addValue("toolErr", new ResultValue(ResultState.Error));
							msg.AppendLine("--An unknown error occured while executing the hponcfg.exe");
							result.State = ResultState.Error;
						}
					}
					
				}
				catch (Exception hpiloEx)
				{
					log4.Error("HPILOPower, tool exec", hpiloEx);
					result.addValue("toolErr", new ResultValue(ResultState.Error));
					msg.AppendLine("--An unknown error occured while executing the hponcfg.exe");
					result.State = ResultState.Error;
				}
				#endregion
				if (result.State == ResultState.OK)
				{
					#region Parsing HPILO Result File
					try
					{
						HPPowerSupplyHealth hpPowerSupplyHealth = analyzeXMLResult();
						// Collects the redundancy verdict and each supply's entry; it is attached
						// as powerInfo only when parsing finishes without an exception.
						ResultValue powerVals = new ResultValue(ResultState.Warning);

						// Fully Redundant and Redundant, in any case, count as OK, and so does
						// N/A, which analyzeXMLResult leaves when no redundancy entry is found.
						// Any other value, such as Not Redundant, is an Error. When
						// ignoreRedundancy is set it is only a Warning, which leaves result.State
						// unchanged.
						if (!hpPowerSupplyHealth.RedundancyState.ToUpper().Equals("FULLY REDUNDANT") && !hpPowerSupplyHealth.RedundancyState.ToUpper().Equals("REDUNDANT") && hpPowerSupplyHealth.RedundancyState != "N/A")
						{
							if(!ignoreRedundancy)
                            {
								msg.AppendLine("--ERROR: Redundancy state is " + hpPowerSupplyHealth.RedundancyState);
								powerVals.addValue("redState", ResultState.Error);
								result.State = ResultState.Error;
							}
							else
                            {
								msg.AppendLine("--INFO: Redundancy state is " + hpPowerSupplyHealth.RedundancyState);
								powerVals.addValue("redState", ResultState.Warning);
							}
							
						}
						else
						{
							msg.AppendLine("--OK: Redundancy state is " + hpPowerSupplyHealth.RedundancyState);
							powerVals.addValue("redState", ResultState.OK);
						}
						powerVals.addValue("redStateStr", hpPowerSupplyHealth.RedundancyState);
						msg.AppendLine("");

						msg.AppendLine("Power Supplies");
						msg.AppendLine("---------------------------");
						foreach (HPPowerSupply ps in hpPowerSupplyHealth.Supplies)
						{
							// Supplies reported as Not Installed are left out of the report, and
							// ones whose status contains UNKNOWN are only logged; neither affects
							// the state.
							if (!ps.Status.Contains("Not Installed"))
							{
								if (ps.Status.ToUpper().Contains("UNKNOWN"))
								{
									log4.Debug("unknwon state, probably not existent psu: " + ps.Name + " state is " + ps.Status);
								}
                                else
                                {
									ResultValue hpUnitVals = null;
									// A status equal to OK or containing GOOD, in any case, counts
									// as healthy; anything else, such as Failed, sets the whole
									// result to Error.
									if (!ps.Status.ToUpper().Equals("OK") && !ps.Status.ToUpper().Contains("GOOD"))
									{
										msg.AppendLine("--ERROR: " + ps.Name + " state is " + ps.Status);
										result.State = ResultState.Error;
										hpUnitVals = new ResultValue(ResultState.Error);
									}
									else
									{
										msg.AppendLine("--OK: " + ps.Name + " state is " + ps.Status);
										hpUnitVals = new ResultValue(ResultState.OK);
									}
									hpUnitVals.addValue("name", ps.Name);
									hpUnitVals.addValue("pState", ps.Status);
									powerVals.addValue("ps", hpUnitVals);
								}
								
							}
							
						}
						
						result.addValue("powerInfo", powerVals);
					}
					catch (Exception supplyerr)
					{
						log4.Error("HP ILO Power resulting", supplyerr);
						result.State = ResultState.Error;
						result.addValue("unknownErr", new ResultValue(ResultState.Error));
						msg.AppendLine("--An unknown error occured during the execution HP ILO Power check");
						
					}
					#endregion
				}
			}
			result.Message = msg.ToString();
			return result;
		}

		/// <summary>
		/// Makes sure the request script exists in the iloHP directory under the data folder,
		/// creating the directory if needed. The script is downloaded through the container link
		/// only when the file is missing or has zero length, so an existing non-empty copy is
		/// reused on later runs.
		/// </summary>
		private void getInputFile(IContainerLink link)
        {
			if (!Directory.Exists(Path.Combine(PathTools.getDataFolder(), "iloHP")))
			{
				Directory.CreateDirectory(Path.Combine(PathTools.getDataFolder(), "iloHP"));
			}
            if (!File.Exists(Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml")))
            {
				string result = link.sendHttpMessage(new HttpRequest("https://occ.monitoring.example/" + WEB_URL));
				using(StreamWriter sw = File.CreateText(Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml")))
                {
					sw.Write(result);
                }
			}
            else
            {
				FileInfo fileInfo = new FileInfo(Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml"));
                if (fileInfo.Length == 0)
                {
                    string result = link.sendHttpMessage(new HttpRequest("https://occ.monitoring.example/" + WEB_URL));
                    using (StreamWriter sw = File.CreateText(Path.Combine(PathTools.getDataFolder(), "iloHP\\Get_EmHealth.xml")))
                    {
                        sw.Write(result);
                    }
                }
            }
		}

		/// <summary>
		/// Runs the utility with the request and log file arguments and returns its standard
		/// output. If an hponcfg process is already running, it waits 5 seconds once before
		/// continuing. Exceptions from starting the process are swallowed, so a failed start shows
		/// up only as a missing output file in isFileValid.
		/// </summary>
		private string startUtility(string pathUsed)
		{
			Process p = null;
			string feedback = String.Empty;
			string parameter = " /f \"" + INPUT_PATH + "\" /l \"" + OUTPUT_PATH + "\"";
            try
            {
                if (Process.GetProcessesByName("hponcfg").Length != 0)
                {
                    Thread.Sleep(5000);
                }
            }
            catch (Exception) {}

			// Output from an earlier run must not be read as the result of this run.
			if (File.Exists(OUTPUT_PATH))
			{
				File.Delete(OUTPUT_PATH);
			}
            
			try
			{
				p = new Process();
				ProcessStartInfo psi = new ProcessStartInfo(pathUsed, parameter);
				log4.Debug("Arguments for HP ILO : " + parameter);
				psi.UseShellExecute = false;
				psi.CreateNoWindow = true;
				psi.RedirectStandardOutput = true;
				p.StartInfo = psi;
				p.Start();
				// Standard output is read to the end before WaitForExit, so the child cannot block
				// on a full output pipe while this process waits for it to exit.
				feedback = p.StandardOutput.ReadToEnd();
			}
			catch (Exception)
			{
			}
			finally
			{
				if (p != null)
				{
					p.WaitForExit();
					p.Close();
				}
			}

			return feedback;
		}


		/// <summary>
		/// Opens the output with FileShare.ReadWrite, so it can be read even while another handle
		/// still has it open for writing. Any exception, including a missing file or malformed XML,
		/// yields false.
		/// </summary>
		private bool isFileValid()
		{
			bool fileIsvalid = false;
			try
			{
				string filecontent = string.Empty;
				// need to read file with more than read / write, thats the reason for the using
				using (StreamReader fsc = new StreamReader(File.Open(OUTPUT_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				{
					filecontent = fsc.ReadToEnd();
				}
				filecontent = xmlCleaner(filecontent);
				XmlDocument xmld = new XmlDocument();
				if (!String.IsNullOrEmpty(filecontent.Trim()))
				{
					xmld.LoadXml(filecontent);
					fileIsvalid = true;
				}
			}
			catch (Exception) { }
			return fileIsvalid;
		}
		
		/// <summary>
		/// Builds the health data from the output file. Load and XPath errors are logged and
		/// rethrown wrapped, and the caller's parsing catch turns them into an unknownErr result.
		/// The paths are relative to the document node, so GET_EMBEDDED_HEALTH_DATA must be the
		/// document element.
		/// </summary>
		private HPPowerSupplyHealth analyzeXMLResult()
		{
			XmlDocument xmlResult = new XmlDocument();
			try
			{
				string content = File.ReadAllText(OUTPUT_PATH);
				content = xmlCleaner(content);
				xmlResult.LoadXml(content);
			}
			catch (Exception ex)
			{
				log4.Error("HP xml loading", ex);
				throw new Exception("Could not analyze health result", ex);
			}

			XPathNavigator nav;
			XPathNodeIterator xPathIte;
			try
			{
				 nav = xmlResult.CreateNavigator();
				xPathIte = nav.Select("GET_EMBEDDED_HEALTH_DATA/POWER_SUPPLIES/SUPPLY");
			}
			catch (Exception ex)
			{
				log4.Error("HP xml select path", ex);
				throw new Exception("Could not analyze health result", ex);
			}
			HPPowerSupplyHealth health = new HPPowerSupplyHealth();
			health.Supplies = new List<HPPowerSupply>();
			// Stays N/A unless a POWER_SUPPLIES element with a REDUNDANCY attribute is found
			// below.
			health.RedundancyState = "N/A";

			XPathNavigator currentNav;
			while (xPathIte.MoveNext())
			{
				currentNav = xPathIte.Current;
				// Reads the VALUE attribute of the LABEL and STATUS children, moving back to the
				// SUPPLY element between them.
				currentNav.MoveToChild("LABEL", string.Empty);
				string name = currentNav.GetAttribute("VALUE", string.Empty);
				currentNav.MoveToParent();
				currentNav.MoveToChild("STATUS", "");
				string status = currentNav.GetAttribute("VALUE", string.Empty);
				currentNav.MoveToParent();
				health.Supplies.Add(new HPPowerSupply(name, status));
			}
			xPathIte = nav.Select("GET_EMBEDDED_HEALTH_DATA/HEALTH_AT_A_GLANCE");
			while (xPathIte.MoveNext())
			{
				currentNav = xPathIte.Current;
				currentNav.MoveToFirstChild();
				do
				{
					// Matches an element whose serialized start tag begins POWER_SUPPLIES
					// REDUNDANCY, that is, one where REDUNDANCY is the first attribute; if several
					// match, the last one wins.
					if (currentNav.OuterXml.Contains("POWER_SUPPLIES REDUNDANCY"))
					{
						health.RedundancyState = currentNav.GetAttribute("REDUNDANCY", string.Empty);
					}
				} while (currentNav.MoveToNext());
			}
			return health;
		}

		/// <summary>
		/// Returns true when the output's INFORM block contains the update notice, compared in
		/// lower case, and false when the output file does not exist.
		/// </summary>
		public bool versionCheck()
		{
			string filecontent = string.Empty;
			if (!File.Exists(OUTPUT_PATH))
			{
				return false;
			}
			using (StreamReader fsc = new StreamReader(File.Open(OUTPUT_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				filecontent = fsc.ReadToEnd();
			}
			bool retVal = false;
			if (filecontent.Contains("<INFORM>") && filecontent.Substring(filecontent.IndexOf("<INFORM>"), filecontent.IndexOf("</INFORM>") - filecontent.IndexOf("<INFORM>")).ToLower().Contains("scripting utility should be updated to the latest version."))
			{
				retVal = true;
				log4.Debug("Old Version detected!");
			}
			return retVal;
		}

		/// <summary>
		/// Removes the first INFORM block and the first DRIVES block, tags included; 9 is the
		/// length of both closing tags. For example, in
		/// &lt;A&gt;&lt;INFORM&gt;x&lt;/INFORM&gt;&lt;/A&gt; the block starts at 3 and the closing
		/// tag at 12, so 12 + 9 - 3 = 18 characters are removed, leaving &lt;A&gt;&lt;/A&gt;.
		/// </summary>
		public string xmlCleaner(string oldXML)
        {
			if (oldXML.Contains("<INFORM>"))
			{
				int stIndex = oldXML.IndexOf("<INFORM>");
				int removeLength = oldXML.IndexOf("</INFORM>") + 9 - stIndex;
				oldXML = oldXML.Remove(stIndex, removeLength);
			}
			if (oldXML.Contains("<DRIVES>"))
			{
				int stIndex = oldXML.IndexOf("<DRIVES>");
				int removeLength = oldXML.IndexOf("</DRIVES>") + 9 - stIndex;
				oldXML = oldXML.Remove(stIndex, removeLength);
			}
			return oldXML;
        }
		#endregion Methods 
	}
}
