#region Imports

using QuaneVex.Agent;

using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;

using System;
using System.IO;

#region reste

using System.Linq;

using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using QuaneVex.DataTypes.Enums;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.Threading;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Net.Security;
#endregion
#endregion

namespace QuaneVex.Agents.StarfaceStatusAgent
{
    /// <summary>
    /// Fetches STARFACE check output by socket or XML-RPC, checks it against limits and builds
    /// lists for choosing what to watch.
    /// </summary>
    public class StarfaceTKFuncs
    {
		//Create logger for debugging
		private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(StarfaceStatusAgent));
		/// <summary>
		/// When true, the full raw output is written to the debug log.
		/// </summary>
		private static Boolean verbose = false;
		/// <summary>
		/// Main check. It fetches the output, splits it into sections by tag, parses each into
		/// starfaceMod, then compares the values with the limits and fills result. A limit of -1
		/// (or 0 for alertUpdateSeverity) turns that check off. Every failure leads to Critical,
		/// never to an exception.
		/// </summary>
		public Result getStarfaceTKStatus(string host, int port, string username, string password, string instance, string clientSecret, int maxDisk, int maxCPU, int maxRAM, int maxBlacklistedHosts, String selectedPeersRAW, int maxPeerLatency, string selectedProvRAW, Boolean alertAllBackups, string selectedModulesRAW, int alertDaysSinceLastBackup, int alertUpdateSeverity, Boolean calcUsageDirect, Result result)
		{
			//Our output string
			StringBuilder message = new StringBuilder();
            message.AppendLine("Starface TK Status Overview");
            message.AppendLine("-----------------------------------------------------");

            string rawData = string.Empty;
            List<string> selectedPeers = new List<string>();
            List<string> selectedProvs = new List<string>();
            List<string> selectedModules = new List<string>();

			try
			{
				// Measurements start out unitless. Later setValue calls add CPU, RAM and per-disk
				// values.
				result.MeasurementValues = new MeasurementValues(MeasurementUnit.Nounit);
				//Filter available peers
				selectedPeers = OCCRemoteListParser.parseRemoteList(selectedPeersRAW);
                //Filter available SIP Providers
                selectedProvs = OCCRemoteListParser.parseRemoteList(selectedProvRAW);
                //Filter module instance
                selectedModules = OCCRemoteListParser.parseRemoteList(selectedModulesRAW);

                //On License 2.0 or higher, we use the XML-RPC API
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(instance))
				{
					rawData = getDataFromStarfaceXMLRPC(host, username, password, instance, clientSecret);
				}
				else //Otherwise we use the socket connection
				{
					rawData = getDataFromStarface(host, port);
				}
				//In some cases only a part of the output gets returned
				//This is a fallback, in case just a part is returned, we send another request!
				//"deployStarfaceDump()" within Sfs_Core.jar => <<<deploy_starface_dump()>>>
				if (!rawData.Contains("<<<check_mk>>>") && !rawData.Contains("<<<ps>>>"))
				{
					// This blocks the calling thread for the full 30 seconds.
					Thread.Sleep(30 * 1000);

					if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(instance))
					{
						rawData = getDataFromStarfaceXMLRPC(host, username, password, instance, clientSecret);
					}
					else
					{
						rawData = getDataFromStarface(host, port);
					}
				}
				if (verbose)
					log4.Debug("Starface Data: " + rawData);
			}
			catch (Exception x)
			{
				log4.Debug("Starface TK Status connect to Starface Check_MK Module", x);
				result.State = ResultState.Critical;
				result.addValue("connectErr", new ResultValue(ResultState.Critical));
				message.AppendLine("--ERROR: Could not successfully connect to the Starface TK system. Please make sure that the module output is available!");
				message.AppendLine("You can simply test it by yourself. In cmd.exe just enter 'telnet host port', example: 'telnet mystarface 6656'");
			}
			// This assumes the caller passes result in state Ok. Any state set earlier (the
			// connect error above) skips parsing and all checks, leaving only the error text.
			if (result.State == ResultState.Ok) //An error occured, if we do not have any input!
			{
				StarfaceModule starfaceMod = new StarfaceModule();
				bool isDockerPSPresent = false;
				try
				{
					//Parsing data from object
					//Defining Line counter
					string line = string.Empty;
					//defining reader
					bool isStarted = false;
					string startTag = string.Empty;
					string actualRawData = string.Empty;

					using (StringReader reader = new StringReader(rawData))
					{
						while ((line = reader.ReadLine()) != null)
						{
							// Any line containing both "<<<" and ">>>" starts a new section. Lines
							// before the first such line are dropped because isStarted is still
							// false.
							if (line.Contains("<<<") && line.Contains(">>>")) //Detect a new check_mk output start, struct: '<<<START TAG>>>'
							{
								//Check, when this is the first <<<>>> Tag!
								if (!isStarted)
								{
									//Init start tag
									startTag = line.Substring(line.LastIndexOf("<")+1, line.IndexOf(">")-line.LastIndexOf("<")-1);
									isStarted = true;
								}
								else
								{
									//Firstly, based on our old data generat an object and then initiate our new check.
									switch (startTag)
									{
										//Disks: df
										case "df":
											// A df section that also holds the inode block is
											// skipped entirely. The disks keep the value
											// StarfaceModule starts with.
											if (!actualRawData.Contains("[df_inodes_start]"))
												starfaceMod.disks = starfaceMod.getNasDisks(actualRawData);
											break;
										//Processes: ps
										case "ps":
											starfaceMod.procs = starfaceMod.getProcesses(actualRawData, false);
											break;
										//Processes: ps_lnx
										case "ps_lnx":
											starfaceMod.procs = starfaceMod.getProcesses(actualRawData, true);
											// This flag switches the expected process list below
											// to the STARFACE 9 set.
											isDockerPSPresent = true;
											break;
										//CPU
										case "cpu":
											starfaceMod.loadInfo = starfaceMod.getCPUInfo(actualRawData);
											break;
										//memory
										case "mem":
											starfaceMod.memInfo = starfaceMod.getMemoryInfo(actualRawData);
											break;
										//postfix queue
										case "postfix_mailq":
											starfaceMod.mailQueueStatus = starfaceMod.getPostfix(actualRawData);
											break;
										//Starface Host
										case "starface":
											starfaceMod.basicInfo = starfaceMod.getBasicSFInfo(actualRawData);
											break;
										//Starface Accounts
										case "starface_accounts":
											starfaceMod.accountData = starfaceMod.getAccountInfo(actualRawData);
											break;
										//Starface Backups
										case "starface_backups":
											// The bool tells the backup parser which section
											// format it gets: "starface_backups" gives false,
											// "starface_backup" gives true.
											// alertDaysSinceLastBackup is passed so the parser can
											// set each DateState.
											starfaceMod.backups = starfaceMod.getBackupInfo(actualRawData, false, alertDaysSinceLastBackup);
											break;
										case "starface_backup":
											starfaceMod.backups = starfaceMod.getBackupInfo(actualRawData, true, alertDaysSinceLastBackup);
											break;
										//Peers
										case "starface_peers":
											starfaceMod.peers = starfaceMod.getPeers(actualRawData);
											break;
										//SIP Provider
										case "starface_sip_provider":
											starfaceMod.providers = starfaceMod.getProviders(actualRawData);
											break;
										//Internal modules
										case "starface_module_instances":
											starfaceMod.internalModules = starfaceMod.getInternalModules(actualRawData);
											break;
										//Support log keyword
										case "starface_support_log":
											starfaceMod.supportLog = starfaceMod.getLogStatus(actualRawData);
											break;
										//PBX log keyword
										case "starface_pbx_log":
											starfaceMod.pbxLog = starfaceMod.getLogStatus(actualRawData);
											break;
										//Update log keyword
										case "local":
											starfaceMod.updateLog = starfaceMod.getLogStatus(actualRawData);
											break;
										//Fax Queue count
										case "starface_faxqueue":
											starfaceMod.faxQueue = starfaceMod.getFaxQueue(actualRawData);
											break;
									}
									isStarted = true;
									//New start Tag
									startTag = line.Substring(line.LastIndexOf("<") + 1, line.IndexOf(">") - line.LastIndexOf("<") - 1);
									// Section text is collected fresh for each tag. Lines are
									// joined with Environment.NewLine, so parsers see a trailing
									// newline.
									actualRawData = string.Empty;
								}

							}
							/*
							* In case a part of the check_mk ouput has been already processed
							* we just have to save raw data of the current part to the actualRawData variable
							* if isStarted is false we reached a new part of the check_mk output and run the upper {} functions
							* to instantiate the objects
							*/
							else //Append
							{
								if (isStarted)
									actualRawData += line + Environment.NewLine;
							}
						}
					}
					//If we have still unparsed data we would miss the last part, in this case we just parse our last start tag!
					if (!string.IsNullOrEmpty(startTag) && startTag != null)
					{
						// Same handling as inside the loop, applied to the last collected section.
						switch (startTag)
						{
							//Disks: df
							case "df":
								if (!actualRawData.Contains("[df_inodes_start]"))
									starfaceMod.disks = starfaceMod.getNasDisks(actualRawData);
								break;
							//Processes: ps
							case "ps":
								starfaceMod.procs = starfaceMod.getProcesses(actualRawData, false);
								break;
							//Processes: ps_lnx
							case "ps_lnx":
								starfaceMod.procs = starfaceMod.getProcesses(actualRawData, true);
								isDockerPSPresent = true;
								break;
							//CPU
							case "cpu":
								starfaceMod.loadInfo = starfaceMod.getCPUInfo(actualRawData);
								break;
							//memory
							case "mem":
								starfaceMod.memInfo = starfaceMod.getMemoryInfo(actualRawData);
								break;
							//postfix queue
							case "postfix_mailq":
								starfaceMod.mailQueueStatus = starfaceMod.getPostfix(actualRawData);
								break;
							//Starface Host
							case "starface":
								starfaceMod.basicInfo = starfaceMod.getBasicSFInfo(actualRawData);
								break;
							//Starface Accounts
							case "starface_accounts":
								starfaceMod.accountData = starfaceMod.getAccountInfo(actualRawData);
								break;
							//Starface Backups
							case "starface_backups":
								starfaceMod.backups = starfaceMod.getBackupInfo(actualRawData, false, alertDaysSinceLastBackup);
								break;
							case "starface_backup":
								starfaceMod.backups = starfaceMod.getBackupInfo(actualRawData, true, alertDaysSinceLastBackup);
								break;
							//Peers
							case "starface_peers":
								starfaceMod.peers = starfaceMod.getPeers(actualRawData);
								break;
							//SIP Provider
							case "starface_sip_provider":
								starfaceMod.providers = starfaceMod.getProviders(actualRawData);
								break;
							//Internal modules
							case "starface_module_instances":
								starfaceMod.internalModules = starfaceMod.getInternalModules(actualRawData);
								break;
							//Support log keyword
							case "starface_support_log":
								starfaceMod.supportLog = starfaceMod.getLogStatus(actualRawData);
								break;
							//PBX log keyword
							case "starface_pbx_log":
								starfaceMod.pbxLog = starfaceMod.getLogStatus(actualRawData);
								break;
							//Update log keyword
							case "local":
								starfaceMod.updateLog = starfaceMod.getLogStatus(actualRawData);
								break;
							//Fax Queue count
							case "starface_faxqueue":
								starfaceMod.faxQueue = starfaceMod.getFaxQueue(actualRawData);
								break;
						}
					}
				}
				catch (Exception x)
				{
					// Any parser exception marks the whole result Critical and skips every
					// threshold check below.
					log4.Debug("Starface, data handling", x);
					result.State = ResultState.Critical;
					message.AppendLine("--ERROR: An unknown error occured while processing the Starface API data");
					message.AppendLine("You can simply test it by yourself. In cmd.exe just enter 'telnet host port', example: 'telnet mystarface 6656'");
					message.AppendLine("Please provide our support team with the given output, so we can improve this sensor!");
					result.addValue("starfaceProc", new ResultValue(ResultState.Critical));
				}
				//Parsing done, now matching the results and the thresholds
				if (result.State == ResultState.Ok)
				{
					try
					{
						//Summarized state of all performance values
						bool doneProgress = true;

						ResultValue perfInfo = new ResultValue(ResultState.NotAvailable);

						#region CPU

						//CPU average
						if (starfaceMod.loadInfo.Avg15Minute > maxCPU)
						{
							result.State = ResultState.Critical;
							perfInfo.addValue("cpuState", ResultState.Critical);
							message.AppendLine("---ERROR: CPU average (15 mins) is " + starfaceMod.loadInfo.Avg15Minute.ToString() + "%");
							doneProgress = false;
						}
						else
						{
							perfInfo.addValue("cpuState", ResultState.Ok);
							message.AppendLine("---OK: CPU average (15 mins) is " + starfaceMod.loadInfo.Avg15Minute.ToString() + "%");
						}
						//Perf data transmitted in any case!
						perfInfo.addValue("cpuAvg", starfaceMod.loadInfo.Avg15Minute);

						result.MeasurementValues.setValue("CPU Load", starfaceMod.loadInfo.Avg15Minute);

						#endregion

						#region RAM
							log4.Debug("Modified RAM calculation... ");
							log4.Debug("MemTotal:   " + starfaceMod.memInfo.MemTot.ToString());
							log4.Debug("MemFree:    " + starfaceMod.memInfo.MemFree.ToString());
							log4.Debug("Buffers:    " + starfaceMod.memInfo.MemBuff.ToString());
							log4.Debug("Cached:     " + starfaceMod.memInfo.MemCache.ToString());
							log4.Debug("SwapCached: " + starfaceMod.memInfo.MemSwapCache.ToString());
							double totalFree = 0.0;
							try
							{
								// totalFree is only logged. The threshold below uses Usage or
								// UsageDirect.
								totalFree = starfaceMod.memInfo.MemFree + starfaceMod.memInfo.MemBuff + starfaceMod.memInfo.MemCache + starfaceMod.memInfo.MemSwapCache;
							}
							catch
							{ }
							log4.Debug("Total usable RAM: " + starfaceMod.memInfo.MemFree.ToString() + " + " + starfaceMod.memInfo.MemBuff.ToString() + " + " + starfaceMod.memInfo.MemCache.ToString() + " + " + starfaceMod.memInfo.MemSwapCache.ToString() + " = " + totalFree.ToString());
							log4.Debug("Total free RAM: " + starfaceMod.memInfo.MemFree.ToString());
						//Memory used in clients on Linux is always 95-100%, we have to calc the usage standalone
						double memUsage = 0.0;
						//since STARFACE 5.1
						if(calcUsageDirect)
						{
							memUsage = starfaceMod.memInfo.UsageDirect;
						}
						else //before
						{
							memUsage = starfaceMod.memInfo.Usage;
						}

						if (memUsage > maxRAM)
						{
							result.State = ResultState.Critical;
							perfInfo.addValue("ramState", ResultState.Critical);
							message.AppendLine("---ERROR: RAM usage " + memUsage.ToString() + "% ( of " + starfaceMod.memInfo.MemTot.ToString() + "MB )");
							doneProgress = false;
						}
						else
						{
							perfInfo.addValue("ramState", ResultState.Ok);
							message.AppendLine("---OK: RAM usage " + memUsage.ToString() + "% ( of " + starfaceMod.memInfo.MemTot.ToString() + "MB )");
						}
						//Perf data transmitted in any case!
						perfInfo.addValue("memPerc", starfaceMod.memInfo.Usage);
						perfInfo.addValue("memPercDirect", starfaceMod.memInfo.UsageDirect);
						perfInfo.addValue("memTotMB", starfaceMod.memInfo.MemTot);
						//consider in CMK UI
						perfInfo.addValue("consideUsageDirect", calcUsageDirect ? "1" : "0");

						// Both measurements are recorded regardless of calcUsageDirect.
						result.MeasurementValues.setValue("RAM Load", starfaceMod.memInfo.Usage);
						result.MeasurementValues.setValue("RAM Load Direct", starfaceMod.memInfo.UsageDirect);
						#endregion

						#region Disks

						//Disk space 
						foreach (var nasDisk in starfaceMod.disks)
						{
							ResultValue diskValue = null;
							if (nasDisk.PercentUsed > maxDisk)
							{
								result.State = ResultState.Critical;
								diskValue = new ResultValue(ResultState.Critical);
								message.AppendLine("---ERROR: Disk " + nasDisk.MountedOn + " usage is " + nasDisk.PercentUsed.ToString() + "% ( of " + nasDisk.Size.ToString() + "MB )");
								doneProgress = false;
							}
							else
							{
								diskValue = new ResultValue(ResultState.Ok);
								message.AppendLine("---OK: Disk " + nasDisk.MountedOn + " usage is " + nasDisk.PercentUsed.ToString() + "% ( of " + nasDisk.Size.ToString() + "MB )");
							}
							// The measurement name is built from the mount point, e.g. "/var
							// Usage". Two disks with the same mount point share one name.
							result.MeasurementValues.setValue(nasDisk.MountedOn + " Usage", nasDisk.PercentUsed);
							//Perf data transmitted in any case!
							diskValue.addValue("mounted", nasDisk.MountedOn);
							diskValue.addValue("perc", nasDisk.PercentUsed);
							diskValue.addValue("sizeMB", nasDisk.Size);
							perfInfo.addValue("diskInfo", diskValue);
						}
						//Add summarized performance value, with the indicator if all values were below the threshold
						if (doneProgress)
							perfInfo.addValue("sumState", ResultState.Ok);
						else
							perfInfo.addValue("sumState", ResultState.Critical);
						//Add this as it's own result step.
						result.addValue("perfInfo", perfInfo);
						#endregion

						#region STARFACE Config

						message.AppendLine();
						message.AppendLine("Basic Configuration Status");
						message.AppendLine("---------------------------------------------");

						//Basic Config
						ResultValue basicCnfigStatusValue = new ResultValue(ResultState.NotAvailable);
						bool confProgress = true;
						//Password Check
						if (starfaceMod.basicInfo.PasswordCheck != "enabled")
						{
							result.State = ResultState.Critical;
							message.AppendLine("--ERROR: Password check is disabled");
							basicCnfigStatusValue.addValue("passState", ResultState.Critical);
							confProgress = false;
						}
						else
						{
							message.AppendLine("--OK: Password check is enabled");
							basicCnfigStatusValue.addValue("passEnabled", "1");
							basicCnfigStatusValue.addValue("passState", ResultState.Ok);
						}

						//Autoprovisioning
						if (!starfaceMod.basicInfo.Autoprovisioning)
						{
							result.State = ResultState.Critical;
							message.AppendLine("--ERROR: Autoprovison is disabled");
							basicCnfigStatusValue.addValue("autoProvState", ResultState.Critical);
							confProgress = false;
						}
						else
						{
							message.AppendLine("--OK: Autoprovison is enabled");
							basicCnfigStatusValue.addValue("autoProvState", ResultState.Ok);
							basicCnfigStatusValue.addValue("autoProvEnabled", "1");
						}
						//Attack detection
						if (starfaceMod.basicInfo.Attack_detection != "enabled")
						{
							result.State = ResultState.Critical;
							message.AppendLine("--ERROR: Attack detection is disabled");
							basicCnfigStatusValue.addValue("attDetState", ResultState.Critical);
							confProgress = false;
						}
						else
						{
							message.AppendLine("--OK: Attack detection is enabled");
							basicCnfigStatusValue.addValue("attDetState", ResultState.Ok);
							basicCnfigStatusValue.addValue("attDetEnabled", "1");
						}
						//Black listed hosts
						if (maxBlacklistedHosts != -1)
						{
							if (starfaceMod.basicInfo.BlacklistedHosts > maxBlacklistedHosts)
							{
								result.State = ResultState.Critical;
								message.AppendLine("--ERROR: Blacklisted hosts found (" + starfaceMod.basicInfo.BlacklistedHosts.ToString() + ")");
								basicCnfigStatusValue.addValue("blackState", ResultState.Critical);
								confProgress = false;
							}
							else if (starfaceMod.basicInfo.BlacklistedHosts > 0)
							{
								message.AppendLine("--OK: Blacklisted hosts found (" + starfaceMod.basicInfo.BlacklistedHosts.ToString() + "), Allowed: " + maxBlacklistedHosts.ToString());
								basicCnfigStatusValue.addValue("blackState", ResultState.Ok);
							}
							else
							{
								message.AppendLine("--OK: No blacklisted hosts found");
								basicCnfigStatusValue.addValue("blackState", ResultState.Ok);
							}
							basicCnfigStatusValue.addValue("blacklisted", starfaceMod.basicInfo.BlacklistedHosts);
						}
						//accounts in use
						if (starfaceMod.accountData.Total > 0)//works only on Full Appliance
						{
							// Critical only when more accounts are used than licensed. Used equal
							// to Total is OK.
							if (starfaceMod.accountData.Used > starfaceMod.accountData.Total)
							{
								result.State = ResultState.Critical;
								basicCnfigStatusValue.addValue("accState", ResultState.Critical);
								message.AppendLine("--ERROR: Account usage, " + starfaceMod.accountData.Used.ToString() + " of " + starfaceMod.accountData.Total.ToString());
								confProgress = false;
							}
							else
							{
								basicCnfigStatusValue.addValue("accState", ResultState.Ok);
								message.AppendLine("--OK: Account usage, " + starfaceMod.accountData.Used.ToString() + " of " + starfaceMod.accountData.Total.ToString());
							}
						}
						else //In Compact Appliance, all values are 0
						{
							basicCnfigStatusValue.addValue("accState", ResultState.NotAvailable);
							message.AppendLine("--INFO: No account data available for Compact Appliances");
						}
						//Perf Data to Visual Presentation
						basicCnfigStatusValue.addValue("accUsed", starfaceMod.accountData.Used);
						basicCnfigStatusValue.addValue("accTot", starfaceMod.accountData.Total);

						//Summarized result
						if (confProgress)
							basicCnfigStatusValue.addValue("sumState", ResultState.Ok);
						else
							basicCnfigStatusValue.addValue("sumState", ResultState.Critical);

						result.addValue("confInfo",basicCnfigStatusValue);
						#endregion

						#region STARFACE Processes

						message.AppendLine();
						message.AppendLine("Process Overview");
						message.AppendLine("-----------------------------------");

						//Define default processes to check
						//Sorting: user|,|process|,|Nice name for output
						List<string> starfaceSysPs = new List<string>() { "postgres|,|asterisk|,|Postgres Asterisk DB", "daemon|,|usr/lib/jvm/java/bin/java|,|Deamon Java", "root|,|org.apache.commons.dbcp|,|Apache Connection", "uucp|,|hylafax|,|Hylafax" };
						//Version higher than 6.4.3.25?
						//this is in STARFACE 6 => version 6.4.3.25 the Java command changes
						Version validVCheck = new Version(6, 4, 3, 25);
						if (starfaceMod.basicInfo.Version > validVCheck)
						{
							//Sorting: user|,|process|,|Nice name for output
							starfaceSysPs = new List<string>() { "postgres|,|asterisk|,|Postgres Asterisk DB", "daemon|,|usr/lib/jvm/java/bin/java|,|Deamon Java", "tomcat|,|org.apache.commons.dbcp|,|Apache Connection", "uucp|,|hylafax|,|Hylafax" };
						}

						// This applies after the version check, so a ps_lnx section always wins
						// over the version-based list.
						if (isDockerPSPresent)//STARFACE 9
						{
                            //Sorting: user|,|process|,|Nice name for output
                            starfaceSysPs = new List<string>() { "postgres|,|asterisk|,|Postgres Asterisk DB", "daemon|,|usr/lib/jvm/java/bin/java|,|Deamon Java", "tomcat|,|org.apache.catalina.startup.Bootstrap|,|Apache Connection", "uucp|,|hylafax|,|Hylafax" };
						}
						List<ResultValue> procPerfValues = new List<ResultValue>();
						int procsFound = 0;
						foreach (string ps in starfaceSysPs)
						{
							// Every entry must contain exactly three parts, or the indexing below
							// throws and the check ends Critical.
							string[] parts = ps.Split(new string[] { "|,|" }, StringSplitOptions.None);
							string user = parts[0];
							string process = parts[1];
							string output = parts[2];
							ResultValue procValue = null;
							bool isProcFound = false;
							foreach (UnixProcess uproc in starfaceMod.procs)
							{
								// Matching is by substring. For example, user "root" also matches
								// a user field such as "rootx", and one matching process is
								// enough.
								if (uproc.UserInfo.Contains(user) && uproc.ProcessCLI.Contains(process))
								{
									isProcFound = true;
								}
							}
							if (!isProcFound)
							{
								result.State = ResultState.Critical;
								procValue = new ResultValue(ResultState.Critical);
								message.AppendLine("--ERROR: " + output + " not found");
							}
							else
							{
								procValue = new ResultValue(ResultState.Ok);
								procValue.addValue("isRun", "1");
								message.AppendLine("--OK: " + output + " found and running");
								//Increase count of found processes
								procsFound++;
							}
							//Adding perf data for Visual Representation
							procValue.addValue("name", output);
							procPerfValues.Add(procValue);
						}

						// The list always has one entry per expected process, so this block always
						// runs.
						if (procPerfValues.Count > 0 )
                        {
							ResultValue procOVValue = null;
							//All processes were found
							if(procPerfValues.Count == procsFound)
                            {
								procOVValue = new ResultValue(ResultState.Ok);
							}
							//At least one process was missed
							else
                            {
								procOVValue = new ResultValue(ResultState.Critical);
							}	
							procOVValue.addValue("succCnt", procsFound);
							procPerfValues.ForEach(items => procOVValue.addValue("items", items));
							//Generating our result
							result.addValue("procInfo", procOVValue);
						}

						#endregion

						#region Starface Backup

						if (starfaceMod.backups.Count == 0)
						{
							message.AppendLine();
							message.AppendLine("Backup Overview");
							message.AppendLine("---------------------------------");
							message.AppendLine("--INFO: no backups found!");
							//Generating our result
							result.addValue("noBkups", new ResultValue(ResultState.NotAvailable));

						}
						else
                        {
							//Defaults
							message.AppendLine();
							message.AppendLine("Backup Overview");
							message.AppendLine("---------------------------------");
							bool atLeastOnebackupOK = false;
							// -1 turns the age check off. A backup then needs only a successful or
							// alreadyRunning status.
							if (alertDaysSinceLastBackup != -1)
							{
								// Status and DateState are matched as substrings, so for example
								// "unsuccessful" also contains "successful".
								if (starfaceMod.backups.Find(x => (x.Status.Contains("successful") || x.Status.Contains("alreadyRunning")) && x.DateState.Contains("OK")) != null)
									atLeastOnebackupOK = true;
							}
							else
							{
								if (starfaceMod.backups.Find(x => (x.Status.Contains("successful") || x.Status.Contains("alreadyRunning"))) != null)
									atLeastOnebackupOK = true;
							}

							//Object to collect Result Performance information
							List<ResultValue> backupPerfValues = new List<ResultValue>();
							//count of backups
							int successfulBackupCnt = 0;
							foreach (var backup in starfaceMod.backups)
							{
								ResultValue backupValue = null;
								log4.Debug("Checking backups: Status: " + backup.Status + ", atLeastOnebackupOK: " + atLeastOnebackupOK.ToString() + ", alertAllBackups: " + alertAllBackups.ToString());
								// A backup fails if its status is neither successful nor
								// alreadyRunning, or, when the age check is on, if its DateState
								// lacks "OK".
								if ((!backup.Status.Contains("successful") && !backup.Status.Contains("alreadyRunning")) || (alertDaysSinceLastBackup != -1 && !backup.DateState.Contains("OK")))
								{
									// When another backup is fine and alertAllBackups is false, a
									// failed one is only reported as INFO and counted as
									// successful. For example, with targets A (ok) and B (failed),
									// succCnt is 2 and the overview stays Ok.
									if (atLeastOnebackupOK && !alertAllBackups)
									{
										backupValue = new ResultValue(ResultState.NotAvailable);
										message.AppendLine("--INFO:  Last backup from " + backup.Date.ToString() + " on target " + backup.TargetName + ", state is " + backup.Status);
										successfulBackupCnt++;
									}
									else
									{
										backupValue = new ResultValue(ResultState.Critical);
										result.State = ResultState.Critical;
										message.AppendLine("--ERROR:  Last backup from " + backup.Date.ToString() + " on target " + backup.TargetName + ", state is " + backup.Status);
									}
								}
								else
								{
									backupValue = new ResultValue(ResultState.Ok);
									message.AppendLine("--OK:  Last backup from " + backup.Date.ToString() + " on target " + backup.TargetName + ", state is " + backup.Status);
									successfulBackupCnt++;
								}
								//assembling perfdata
								backupValue.addValue("date", backup.Date);
								backupValue.addValue("dateState", backup.DateState);
								backupValue.addValue("name", backup.TargetName);
								backupValue.addValue("stateStr", backup.Status);
								backupPerfValues.Add(backupValue);
							}
							//Collecting performance data overview
							if (backupPerfValues.Count > 0)
							{
								ResultValue bkupOVValue = null;
								//All backups were OK
								if (successfulBackupCnt == backupPerfValues.Count)
								{
									bkupOVValue = new ResultValue(ResultState.Ok);
								}
								//No backup
								else
								{
									bkupOVValue = new ResultValue(ResultState.Critical);
								}
								bkupOVValue.addValue("succCnt", successfulBackupCnt);
								backupPerfValues.ForEach(item => bkupOVValue.addValue("items", item));
								//Generating our result
								result.addValue("bkpInfo", bkupOVValue);
							}
						}
						#endregion

						#region Postfix Queue

						message.AppendLine();
						message.AppendLine("Postfix Queue");
						message.AppendLine("------------------------------");
						//Default
						ResultValue postQueue = null;
						// The Postfix parser signals an exceeded queue only through this text
						// prefix. Changing its wording in the parser changes this state.
						if (starfaceMod.mailQueueStatus.StartsWith("(More than threshold:"))
						{
							result.State = ResultState.Critical;
							postQueue = new ResultValue(ResultState.Critical);
							message.AppendLine("--" + starfaceMod.mailQueueStatus);
						}
						else
						{
							postQueue = new ResultValue(ResultState.Ok);
							message.AppendLine("--" + starfaceMod.mailQueueStatus);
						}
						//Collecting perf data
						postQueue.addValue("mailstatus",starfaceMod.mailQueueStatus);
						result.addValue("queueInfo", postQueue);
						#endregion

						#region Starface FaX Queue

						// -1 means no fax queue data was found, and the whole section is left out.
						if (starfaceMod.faxQueue.Current != -1)
                        {

							message.AppendLine();
							message.AppendLine("Fax Queue");
							message.AppendLine("------------------------------");

							ResultValue faxQueueValue = null;
							// Both the current size and the threshold come from the device output.
							// A size equal to the threshold is OK.
							if (starfaceMod.faxQueue.Current > starfaceMod.faxQueue.Critical)
							{
								result.State = ResultState.Critical;
								faxQueueValue = new ResultValue(ResultState.Critical);
								message.AppendLine("--ERROR: Fax queue size is " + starfaceMod.faxQueue.Current + "( threshold is " + starfaceMod.faxQueue.Critical + " )");
							}
							else
							{
								message.AppendLine("--OK: Fax queue size is " + starfaceMod.faxQueue.Current + "( threshold is " + starfaceMod.faxQueue.Critical + " )");
								faxQueueValue = new ResultValue(ResultState.Ok);
							}

							//Collecting perf data
							faxQueueValue.addValue("current", starfaceMod.faxQueue.Current);
							faxQueueValue.addValue("critical", starfaceMod.faxQueue.Critical);
							result.addValue("faxQueue", faxQueueValue);


						}


						#endregion

						#region Starface Peers

						//Returns all Peers [IAX2, SIP]
						{
							//Only activated peers are available for checking!
							if (selectedPeers.Count > 0)
							{
								message.AppendLine();
								message.AppendLine("Starface Peers");
								message.AppendLine("--------------------------------------");
								List<ResultValue> peerOverview = new List<ResultValue>();
								//Count of peers
								int peersOK = 0;
								foreach (StarfacePeer peer in starfaceMod.peers)
								{
									// Peers are matched by exact name. Selected names missing from
									// the output are not reported at all.
									if (selectedPeers.Contains(peer.Name))
									{
										ResultValue peerValue = null;
										bool isPeerOK = true;

										//state of Peer
										if (!peer.Status.Contains("OK"))
										{
											peerValue = new ResultValue(ResultState.Critical);
											result.State = ResultState.Critical;
											isPeerOK = false;
											message.AppendLine("--ERROR: Peer " + peer.Name + " state is " + peer.Status);
										}
										else
										{
											peerValue = new ResultValue(ResultState.Ok);
											message.AppendLine("--OK: Peer " + peer.Name + " state is " + peer.Status);
										}
										//latency
										if (maxPeerLatency != -1)
										{
											log4.Debug("Peer " + peer.Name + ", latency: " + peer.Latency.ToString() + ", allowed maximum is " + maxPeerLatency.ToString());
											// A latency equal to the maximum passes.
											if (peer.Latency > maxPeerLatency)
											{
												result.State = ResultState.Critical;
												peerValue.addValue("latencyState", ResultState.Critical);
												message.AppendLine("--ERROR: Latency is " + peer.Latency.ToString());
												isPeerOK = false;
											}
											else
											{
												peerValue.addValue("latencyState", ResultState.Ok);
												message.AppendLine("--OK: Latency is " + peer.Latency.ToString());
											}
										}
										else
										{
											peerValue.addValue("latencyState", ResultState.NotAvailable);
											message.AppendLine("--INFO: Latency is " + peer.Latency.ToString());
										}
										//Perf data
										if (peer.Status.Contains("OK"))
										{
											if (maxPeerLatency != -1)
											{
												if (peer.Latency < maxPeerLatency)
													peersOK++;
											}
											else
												peersOK++;
										}

										peerValue.addValue("name", peer.Name);
										peerValue.addValue("stateStr", peer.Status);
										peerValue.addValue("latency", peer.Latency);
										peerValue.addValue("address", peer.Address);

										if (isPeerOK)
											peerValue.addValue("summaryState", ResultState.Ok);
										else
											peerValue.addValue("summaryState", ResultState.Critical);
										peerOverview.Add(peerValue);
									}
								}

								// No overview is added when none of the selected peers appear in
								// the output.
								if (peerOverview.Count > 0)
								{
									ResultValue peerOVValue = null;
									//All peers were fine
									if (peersOK == peerOverview.Count())
									{
										peerOVValue = new ResultValue(ResultState.Ok);
									}
									//No peer or at least one was broken
									else
									{
										peerOVValue = new ResultValue(ResultState.Critical);
									}
									peerOVValue.addValue("succCnt", peersOK);
									peerOverview.ForEach(items => peerOVValue.addValue("items", items));
									//Generating our result
									result.addValue("peerInfo", peerOVValue);
								}
							}
						}

						#endregion

						#region SIP Channel
						log4.Debug("SelectedProvs: " + selectedProvs.Count.ToString());
						log4.Debug("Found provs: " + starfaceMod.providers.Count.ToString());
						// An empty selection skips the provider section.
						if (selectedProvs.Count > 0)
						{
							message.AppendLine();
							message.AppendLine("SIP Providers");
							message.AppendLine("--------------------------------------");
							List<ResultValue> provOverview = new List<ResultValue>();
							int provsOK = 0;
							foreach (StarfaceSIPProvider prov in starfaceMod.providers)
							{
								// Providers are matched by ID prefix, not by name. See
								// containsSIPProvID.
								if (!containsSIPProvID(prov.Id, selectedProvs))
								{
									log4.Debug("SIP ID " + prov.Id + " , not found!");
									continue;
								}
								ResultValue provValue = null;
								// Only the exact status "Registered" is OK.
								if (prov.Status != "Registered")
								{
									result.State = ResultState.Critical;
									provValue = new ResultValue(ResultState.Critical);
									message.AppendLine("--ERROR: Prov " + prov.Name + "(" + prov.Id + ") status is " + prov.Status);
								}
								else
								{
									provValue = new ResultValue(ResultState.Ok);
									message.AppendLine("--OK: Prov " + prov.Name + "(" + prov.Id + ") status is " + prov.Status);
									provsOK++;
								}

								provValue.addValue("name", prov.Name);
								provValue.addValue("id", prov.Id);
								provValue.addValue("date", prov.Date.ToString());
								provValue.addValue("stateStr", prov.Status);
								provOverview.Add(provValue);
							}

							if (provOverview.Count > 0)
							{
								ResultValue sipOVValue = null;
								//All providers were fine
								if (provsOK == provOverview.Count())
								{
									sipOVValue = new ResultValue(ResultState.Ok);
								}
								//No provider or at least one was broken
								else
								{
									sipOVValue = new ResultValue(ResultState.Critical);
								}
								sipOVValue.addValue("succCnt", provsOK);
								provOverview.ForEach(items => sipOVValue.addValue("items", items));
								//Generating our result
								result.addValue("sipInfo", sipOVValue);
							}
						}

						#endregion

						#region Internal Modules

						{
							//Only selected module instances are checked
							if (selectedModules.Count > 0)
							{
								message.AppendLine();
								message.AppendLine("Module Instances");
								message.AppendLine("--------------------------------------");
								List<ResultValue> modOverview = new List<ResultValue>();
								//Modules with state OK
								int modsOK = 0;
								foreach (StarfaceInternalModule mod in starfaceMod.internalModules)
								{
									if (selectedModules.Contains(mod.Name))
									{
										ResultValue modValue = null;
										//state of module
										if (!mod.Enabled)
										{
											result.State = ResultState.Critical;
											modValue = new ResultValue(ResultState.Critical);
											message.AppendLine("--ERROR: Module Instance " + mod.Name + " is disabled");
										}
										else
										{
											modValue = new ResultValue(ResultState.Ok);
											message.AppendLine("--OK: Module Instance " + mod.Name + " is enabled");
											modValue.addValue("IsEnabled", 1);
											modsOK++;
										}

										modValue.addValue("name", mod.Name);
										modOverview.Add(modValue);

									}

								}

								if (modOverview.Count > 0)
								{
									ResultValue modOVValue = null;
									//All modules were fine
									if (modsOK == modOverview.Count())
									{
										modOVValue = new ResultValue(ResultState.Ok);
									}
									//At least one module was disabled
									else
									{
										modOVValue = new ResultValue(ResultState.Critical);
									}
									modOVValue.addValue("succCnt", modsOK);
									modOverview.ForEach(items => modOVValue.addValue("items", items));
									//Generating our result
									result.addValue("intModInfo", modOVValue);
								}
							}
						}

						#endregion

						#region Support log keyword
						// An empty or null log status means the section was absent, and nothing is
						// reported.
						if (!string.IsNullOrEmpty(starfaceMod.supportLog))
						{
							message.AppendLine();
							message.AppendLine("Support Log Keyword Status");
							message.AppendLine("--------------------------------------");
							// Only the exact value "ERROR" is Critical; any other non-empty value
							// is OK.
							if (starfaceMod.supportLog == "ERROR")
							{
								result.State = ResultState.Critical;
								result.addValue("suppLog", new ResultValue(ResultState.Critical));
								message.AppendLine("--ERROR: keywords found!");
							}
							else
							{
								result.addValue("suppLog", new ResultValue(ResultState.Ok));
								message.AppendLine("--OK: No keyword found!");
							}
						}
						#endregion
						#region PBX log keyword
						if (!string.IsNullOrEmpty(starfaceMod.pbxLog))
						{
							message.AppendLine();
							message.AppendLine("PBX Log Keyword Status");
							message.AppendLine("--------------------------------------");
							// Same rule as the support log: only "ERROR" is Critical.
							if (starfaceMod.pbxLog == "ERROR")
							{
								result.State = ResultState.Critical;
								result.addValue("pbxLog", new ResultValue(ResultState.Critical));
								message.AppendLine("--ERROR: keywords found!");
							}
							else
							{
								result.addValue("pbxLog", new ResultValue(ResultState.Ok));
								message.AppendLine("--OK: No keyword found!");
							}
						}
						#endregion
						#region UpdateLog
						// The update section is evaluated only when the log holds both "STARFACE
						// update" and "STARFACE version".
						if (!string.IsNullOrEmpty(starfaceMod.updateLog) && starfaceMod.updateLog.Contains("STARFACE update") && starfaceMod.updateLog.Contains("STARFACE version"))
						{
							message.AppendLine();
							message.AppendLine("Update Log  Status");
							message.AppendLine("--------------------------------------");
							//Updates found?
							bool updatesFound = false;
							//New major found?
							bool newMajorFound = false;
							//New lower found?
							bool newMinorFound = false;
							//name of new version
							string newUpdVersion = String.Empty;
							//This is within the first letter, every other time it is pre formated text. Not important, will be 0
							int majorVal = int.Parse(starfaceMod.updateLog.First().ToString());
							//result state & message
							ResultValue updateValue = new ResultValue(ResultState.NotAvailable);
							// A leading 0 means no update. Only a positive code leads to a version
							// being read.
							if (majorVal > 0)
							{
								updatesFound = true;
								if (starfaceMod.updateLog.Contains("new major release"))
								{
									newMajorFound = true;
									int sTagLen = starfaceMod.updateLog.IndexOf("new major release") + "new major release".Length;
									// The version starts two characters after the phrase and ends
									// two characters before the next `"S`. The length works out as
									// (index of `"S` − end of phrase) − 4.
									newUpdVersion = starfaceMod.updateLog.Substring(sTagLen + 2, starfaceMod.updateLog.IndexOf(@"""S", sTagLen) - sTagLen - 4);
								}
								else if (starfaceMod.updateLog.Contains("a new release"))
								{
									newMinorFound = true;
									int sTagLen = starfaceMod.updateLog.IndexOf("a new release") + "a new release".Length;
									newUpdVersion = starfaceMod.updateLog.Substring(sTagLen + 2, starfaceMod.updateLog.IndexOf(@"""S", sTagLen) - sTagLen - 4);
								}
							}
							//are there any updates and is the new one according to given alertUpdateSeverity?
							if (updatesFound && majorVal > alertUpdateSeverity && alertUpdateSeverity != 0)
							{
								if (newMajorFound)
								{
									message.AppendLine("--Error: Major Update found!");
									updateValue.addValue("updateInc", "Major");
									updateValue.addValue("summaryState", ResultState.Critical);
								}
								else if (newMinorFound)
								{
									// A minor release is Critical only when alertUpdateSeverity is
									// 1; at other levels it is INFO.
									if (alertUpdateSeverity == 1)
									{
										message.AppendLine("--Error: Minor Update found!");
										updateValue.addValue("summaryState", ResultState.Critical);

									}
									else
                                    {
										message.AppendLine("--INFO: Minor Update found!");
										updateValue.addValue("summaryState", ResultState.NotAvailable);
									}
									updateValue.addValue("updateInc", "Minor");
								}
								updateValue.addValue("updateVersionNumber", newUpdVersion);
							}
							else //No updates found for the given severity
							{
								// This is also the result when a positive code was found but the
								// severity rule did not fire.
								updateValue.addValue("summaryState", ResultState.Ok);
								updateValue.addValue("noNewUpdates", 1);
								message.AppendLine("--OK: No update found (based on your selection)!");
							}
							//return a return code if there are any problems with the e-mail server connectivity
							if (starfaceMod.updateLog.Contains("E-mail server connection check"))
							{
								//Parse all lines of update output for more detailed a result
								var reader = new StringReader(starfaceMod.updateLog);
								string line;
								while ((line = reader.ReadLine()) != null)
								{
									string conState = String.Empty;
									//Server connectivity check, code 0 == OK, 2 == ERR
									if (line.Contains("E-mail server connection check"))
									{
										// The first character of the line is the check code. 0 is
										// OK, and any other digit is reported as Warning. A
										// non-digit throws to the outer catch.
										if (int.Parse(line.First().ToString()) == 0)
										{
											message.AppendLine("OK: E-Mail Server transmission is OK");
											updateValue.addValue("serverConState", ResultState.Ok);
										}	
										else
										{
											message.AppendLine("INFO: E-Mail Server transmission is Warning");
											updateValue.addValue("serverConState", ResultState.Warning);
										}
										//Structure: E-mail server connection check [Status = 0, Reason = {"samHostReachable":false,"samPortReachable":false,"samEmailProviderFound":true}]
										int sta = line.IndexOf("=") + 2;
										conState = line.Substring(sta, line.Length - sta);
										updateValue.addValue("serverConStateMessage", conState);
									}
									//E-mail transmission check, code 0 == OK, 2 == ERR
									if (line.Contains("E-mail transmission check"))
									{
										if (int.Parse(line.First().ToString()) == 0)
										{	
											message.AppendLine("OK: E-Mail Server connection is OK");
											updateValue.addValue("transCheck", ResultState.Ok);

										}
										else
										{
											message.AppendLine("INFO: E-Mail Server connection is Warning");
											updateValue.addValue("transCheck", ResultState.Warning);
										}
										// Same extraction as for the server connection line.
										int sta = line.IndexOf("=") + 2;
										conState = line.Substring(sta, line.Length - sta);
										updateValue.addValue("transCheckMessage", conState);
									}
								}
							}
							//Base state
							result.addValue("update", updateValue);
						}
						#endregion
					}
					catch (Exception x)
					{
						// Any exception during threshold evaluation marks the result Critical. The
						// report keeps whatever was written before the failure.
						log4.Error("Starface, getHealth unknown error", x);
						result.State = ResultState.Critical;
						message.AppendLine("An unknown error occured during the execution of our Sophos XG check");
						result.addValue("unknownErr", new ResultValue(ResultState.Critical));
					}
				}
			}
			//Final Output
			result.Message = message.ToString();
			return result;
		}
		/// <summary>
		/// Returns true as soon as any selected entry shares the 18-character prefix with sipID. An
		/// empty selection list always gives false.
		/// </summary>
		private bool containsSIPProvID(string sipID, List<string> selectedProvs)
		{
			bool isPresent = false;

			foreach (string provString in selectedProvs)
			{
				//We have two types of data. 
				//One for the specific Provider, the other just provider account
				//With provider account data we always got character 0-18
				//Example 1: Exchange:60775401
				//Example 2: Exchange
				//We just want to have an TRUE, when the first part is correct
				string sip = new string(provString.Take(18).ToArray());

				// Only the first 18 characters of each ID are compared, and an ID shorter than 18
				// characters must match in full. For example, "ABCDEFGHIJKLMNOPQRxy" matches a
				// selection "ABCDEFGHIJKLMNOPQRzz", but "Exchange" does not match
				// "Exchange:60775401".
				if (new string(sipID.Take(18).ToArray()) == sip)
				{
					isPresent = true;
					break;
				}
			}

			return isPresent;
		}
		//Function for the dynamic override list
		public Dictionary<string,string> getSFSIPProviders(string host, int port, string username, string password, string instance, string clientSecret)
		{
			Dictionary<string, string> sipProvFound = new Dictionary<string, string>();
			string rawData = String.Empty;
			//On License 2.0 or higher, we use the XML-RPC API
			if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(instance))
			{
				rawData = getDataFromStarfaceXMLRPC(host, username, password, instance, clientSecret);
			}
			else //Otherwise we use the socket connection
			{
				rawData = getDataFromStarface(host, port);
			}
			//Parse the output
			//Defining Line counter
			string line = string.Empty;
			//defining reader
			bool isStarted = false;
			string startTag = string.Empty;
			string actualRawData = string.Empty;
			//create the object
			StarfaceModule starfaceMod = new StarfaceModule();
			using (StringReader reader = new StringReader(rawData))
			{
				//parse the output
				while ((line = reader.ReadLine()) != null)
				{
					if (line.Contains("<<<") && line.Contains(">>>")) //Detect a new check_mk output start, struct: '<<<START TAG>>>'
					{
						//Check, when this is the first <<<>>> Tag!
						if (!isStarted)
						{
							//Init start tag
							startTag = line.Substring(line.LastIndexOf("<") + 1, line.IndexOf(">") - line.LastIndexOf("<") - 1);
							isStarted = true;
						}
						else
						{
							//Firstly, based on our old data generat an object and then initiate our new check.
							//SIP Provider
							if(startTag == "starface_sip_provider")
                            {	//Get all providers
								foreach (StarfaceSIPProvider prov in starfaceMod.getProviders(actualRawData))
                                {
									// When an ID repeats, the first status seen is kept; adding it
									// again would throw.
									if(!sipProvFound.ContainsKey(prov.Id))
                                    {
										sipProvFound.Add(prov.Id, prov.Status);
									}
								}
							}
							isStarted = true;
							//New start Tag
							startTag = line.Substring(line.LastIndexOf("<") + 1, line.IndexOf(">") - line.LastIndexOf("<") - 1);
							actualRawData = string.Empty;
						}

					}
					/*
					* In case a part of the check_mk ouput has been already processed
					* we just have to save raw data of the current part to the actualRawData variable
					* if isStarted is false we reached a new part of the check_mk output and run the upper {} functions
					* to instantiate the objects
					*/
					else //Append
					{
						if (isStarted)
							actualRawData += line + Environment.NewLine;
					}
				}
			}
			return sipProvFound;
		}
		//Function for the dynamic override list
		public Dictionary<string, string> getSFInternalModules(string host, int port, string username, string password, string instance, string clientSecret)
		{
			Dictionary<string, string> intModulesFound = new Dictionary<string, string>();
			string rawData = String.Empty;
			//On License 2.0 or higher, we use the XML-RPC API
			if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(instance))
			{
				rawData = getDataFromStarfaceXMLRPC(host, username, password, instance, clientSecret);
			}
			else //Otherwise we use the socket connection
			{
				rawData = getDataFromStarface(host, port);
			}
			//Parse the output
			//Defining Line counter
			string line = string.Empty;
			//defining reader
			bool isStarted = false;
			string startTag = string.Empty;
			string actualRawData = string.Empty;
			//create the object
			StarfaceModule starfaceMod = new StarfaceModule();
			using (StringReader reader = new StringReader(rawData))
			{
				//parse the output
				while ((line = reader.ReadLine()) != null)
				{
					if (line.Contains("<<<") && line.Contains(">>>")) //Detect a new check_mk output start, struct: '<<<START TAG>>>'
					{
						//Check, when this is the first <<<>>> Tag!
						if (!isStarted)
						{
							//Init start tag
							startTag = line.Substring(line.LastIndexOf("<") + 1, line.IndexOf(">") - line.LastIndexOf("<") - 1);
							isStarted = true;
						}
						else
						{
							//Firstly, based on our old data generat an object and then initiate our new check.
							//Internal modules
							if (startTag == "starface_module_instances")
							{   
								//Get basic module information
								starfaceMod.internalModules = starfaceMod.getInternalModules(actualRawData);
								//Create Dictionary Override List
								foreach (StarfaceInternalModule internalMod in starfaceMod.internalModules)
								{
									// When a name repeats, the first entry is kept, so the
									// dictionary never sees a duplicate key.
									if (!intModulesFound.ContainsKey(internalMod.Name))
									{
										if (internalMod.Enabled)
											intModulesFound.Add(internalMod.Name, "Enabled");
										else
											intModulesFound.Add(internalMod.Name, "Disabled");
									}
								}
							}
							isStarted = true;
							//New start Tag
							startTag = line.Substring(line.LastIndexOf("<") + 1, line.IndexOf(">") - line.LastIndexOf("<") - 1);
							actualRawData = string.Empty;
						}

					}
					/*
					* In case a part of the check_mk ouput has been already processed
					* we just have to save raw data of the current part to the actualRawData variable
					* if isStarted is false we reached a new part of the check_mk output and run the upper {} functions
					* to instantiate the objects
					*/
					else //Append
					{
						if (isStarted)
							actualRawData += line + Environment.NewLine;
					}
				}
				//If we have still unparsed data we would miss the last part, in this case we just parse our last start tag!
				if (!string.IsNullOrEmpty(startTag) && startTag != null)
				{
					//Internal Modules
					if (startTag == "starface_module_instances")
					{
						//Get basic module information
						starfaceMod.internalModules = starfaceMod.getInternalModules(actualRawData);
						//Create Dictionary Override List
						foreach (StarfaceInternalModule internalMod in starfaceMod.internalModules)
						{
							if (!intModulesFound.ContainsKey(internalMod.Name))
							{
								if (internalMod.Enabled)
									intModulesFound.Add(internalMod.Name, "Enabled");
								else
									intModulesFound.Add(internalMod.Name, "Disabled");
							}
						}
					}
				}
			}
			return intModulesFound;
		}
		//Function for the dynamic override list
		public Dictionary<string, string> getSFPeers(string host, int port, string username, string password, string instance, string clientSecret)
		{
			Dictionary<string, string> peers = new Dictionary<string, string>();
			string rawData = String.Empty;
			//On License 2.0 or higher, we use the XML-RPC API
			if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(instance))
			{
				rawData = getDataFromStarfaceXMLRPC(host, username, password, instance, clientSecret);
			}
			else //Otherwise we use the socket connection
			{
				rawData = getDataFromStarface(host, port);
			}
			//Parse the output
			//Defining Line counter
			string line = string.Empty;
			//defining reader
			bool isStarted = false;
			string startTag = string.Empty;
			string actualRawData = string.Empty;
			//create the object
			StarfaceModule starfaceMod = new StarfaceModule();
			using (StringReader reader = new StringReader(rawData))
			{
				//parse the output
				while ((line = reader.ReadLine()) != null)
				{
					if (line.Contains("<<<") && line.Contains(">>>")) //Detect a new check_mk output start, struct: '<<<START TAG>>>'
					{
						//Check, when this is the first <<<>>> Tag!
						if (!isStarted)
						{
							//Init start tag
							startTag = line.Substring(line.LastIndexOf("<") + 1, line.IndexOf(">") - line.LastIndexOf("<") - 1);
							isStarted = true;
						}
						else
						{
							//Firstly, based on our old data generat an object and then initiate our new check.
							//Peers
							if (startTag == "starface_peers")
							{   
								//Create Dictionary Override List
								foreach (StarfacePeer peer in starfaceMod.getPeers(actualRawData))
								{
									// When a peer name repeats, the first status is kept.
									if (!peers.ContainsKey(peer.Name))
									{
										peers.Add(peer.Name, peer.Status);
									}
								}
							}
							isStarted = true;
							//New start Tag
							startTag = line.Substring(line.LastIndexOf("<") + 1, line.IndexOf(">") - line.LastIndexOf("<") - 1);
							actualRawData = string.Empty;
						}

					}
					/*
					* In case a part of the check_mk ouput has been already processed
					* we just have to save raw data of the current part to the actualRawData variable
					* if isStarted is false we reached a new part of the check_mk output and run the upper {} functions
					* to instantiate the objects
					*/
					else //Append
					{
						if (isStarted)
							actualRawData += line + Environment.NewLine;
					}
				}
			}
			return peers;
		}
		//Fetch data from starface API the for this specific STARAFCE 9+ object
		//See https://appcenter.starface.de/dokumente/apps/PBX/DE_XMLRPC_API/#/
		private string getDataFromStarfaceXMLRPC(string host, string username, string password, string instance, string clientSecret)
		{
			string creds = string.Empty;
			string result = string.Empty;

			try
			{
				// An empty clientSecret selects the hash login in the URL. A non-empty one selects
				// the OAuth password grant and a JWT in the URL.
				if (string.IsNullOrEmpty(clientSecret))
				{
					using (SHA512Managed sha512 = new SHA512Managed())
					{
						//SHA512 Hash: password
						string passwordHash = BitConverter.ToString(sha512.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLower();
						//converting to lower (nowhere defined that it is case sensitive)
						string hashStr = username + "*" + passwordHash;
						// Only the hashed text is lowered. The username in front of the challenge
						// keeps its case.
						hashStr = hashStr.ToLower();
						//SHA512 Hash: username and passwordHash
						string challenge = BitConverter.ToString(sha512.ComputeHash(Encoding.UTF8.GetBytes(hashStr))).Replace("-", "").ToLower();
						//Credentials: username + challenge
						creds = username + ":" + challenge;
					}
					//Build our request
					string url = "https://" + host + "/xml-rpc?de.vertico.starface.auth=" + creds;
					//Request, we have to choose POST as we have to run a function
					string post_data = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<methodCall><methodName>" + instance + ".GetMonitoringData</methodName>" +
				"<params></params></methodCall>";
					//convert our request to a byte array
					var dataBytes = Encoding.UTF8.GetBytes(post_data);
					//mapping to our destination
					var request = (HttpWebRequest)WebRequest.CreateHttp(url);
					//setting request params
					request.Method = "POST";
					request.ContentType = "text/xml; charset=UTF-8";
					request.ContentLength = dataBytes.Length;
					//send our request
					using (var stream = request.GetRequestStream())
					{
						stream.Write(dataBytes, 0, dataBytes.Length);
					}
					//fetch the response
					using (var response = request.GetResponse())
					{
						using (var reader = new StreamReader(response.GetResponseStream()))
						{
							//modify the XML
							string xmldoc = reader.ReadToEnd();
							//Prepare for parsing
							XmlDocument doc = new XmlDocument();
							// Without a resolver, external entities or DTDs named in the response
							// are not fetched while it is loaded.
							doc.XmlResolver = null;
							doc.LoadXml(xmldoc);
							//parse the XML and return the data
							result = doc.InnerText;
						}
					}

					//Done, return the result
					return result;
				}

				//Authentication url
				string authUrl = getStarfaceOAuthTokenEndpoint(host);
				//Build our login request
				string authRequest = getStarfaceOAuthPasswordGrantPayload(username, password, clientSecret);

				//convert our request to a byte array
				var authDataBytes = Encoding.UTF8.GetBytes(authRequest);
				//mapping to our destination
				var authRequestPost = (HttpWebRequest)WebRequest.Create(authUrl);
				//setting request params
				authRequestPost.Method = "POST";
				// The token is read from a JSON body, hence the Accept header.
				authRequestPost.Accept = "application/json";
				authRequestPost.ContentType = "application/x-www-form-urlencoded";
				authRequestPost.ContentLength = authDataBytes.Length;
				//send our login
				using (var stream = authRequestPost.GetRequestStream())
				{
					stream.Write(authDataBytes, 0, authDataBytes.Length);
				}
				string token = string.Empty;
				try
				{
					//fetch the response
					using (WebResponse wr = authRequestPost.GetResponse())
					{
						using (StreamReader sr = new StreamReader(wr.GetResponseStream()))
						{
							//convert response string into json and afterwards into a string
							token = JObject.Parse(sr.ReadToEnd())["access_token"]?.ToString();
						}
					}
				}
				catch (WebException authEx)
				{
					logStarfaceOAuthFailure(authEx, authUrl, username);
					// A failed login yields an empty string rather than an exception. The caller
					// then sees neither marker and runs its delayed second fetch.
					return string.Empty;
				}

				//did we get an access token?
				if (!string.IsNullOrEmpty(token))
				{
					//Build our request
					string url = "https://" + host + "/xml-rpc?de.vertico.starface.jwt=" + token;
					//Request, we have to choose POST as we have to run a function
					string post_data = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<methodCall><methodName>" + instance + ".GetMonitoringData</methodName>" +
					"<params><param><value><struct><member><name>useLocalChecks</name><value><boolean>0</boolean></value></member></struct></value></param></params></methodCall>";
					//convert our request to a byte array
					var dataBytes = Encoding.UTF8.GetBytes(post_data);
					//mapping to our destination
					authRequestPost = WebRequest.CreateHttp(url);
					//setting request params
					authRequestPost.Method = "POST";
					authRequestPost.ContentType = "text/xml; charset=UTF-8";
					authRequestPost.ContentLength = dataBytes.Length;
					//send our request
					using (var stream = authRequestPost.GetRequestStream())
					{
						stream.Write(dataBytes, 0, dataBytes.Length);
					}
					//fetch the response
					using (var response = authRequestPost.GetResponse())
					{
						using (var reader = new StreamReader(response.GetResponseStream()))
						{
							//modify the XML
							string xmldoc = reader.ReadToEnd();
							//Prepare for parsing
							XmlDocument doc = new XmlDocument();
							doc.XmlResolver = null;
							doc.LoadXml(xmldoc);
							//parse the XML and return the data
							result = doc.InnerText;
						}
					}

					//Done, return the result
					return result;
				}

				// Reached only when the token response had no usable access_token. The method then
				// returns an empty result.
				log4.Debug("STARFACE OAuth login did not return an access token. For STARFACE 10 with external IdP or STARFACE Hub, use a local PBX user with the OAuth Password Grant permission.");


			}//Sometimes on request issues occur, we handle it here. 
			catch (Exception x)
			{
				// Any other failure here is only logged, and the method returns whatever result
				// held, usually empty. Callers never get an exception from this method.
				log4.Debug("Starface XML-RPC API error", x);
			}

			return result;
		}

		/// <summary>
		/// Returns the token endpoint URL. Discovery is tried first. Any discovery failure, a
		/// missing "token_endpoint" or a mismatching endpoint all give the fixed fallback.
		/// </summary>
		private string getStarfaceOAuthTokenEndpoint(string host)
		{
			//Use discovery first, then fall back to the documented endpoint for compatibility.
			string fallbackUrl = "https://" + host + "/auth/realms/pbx/oauth2/token";
			// This is built outside the try block, so a host that makes an invalid URI throws to
			// the caller instead of falling back.
			Uri fallbackUri = new Uri(fallbackUrl);

			try
			{
				var discoveryRequest = (HttpWebRequest)WebRequest.CreateHttp("https://" + host + "/.well-known/openid-configuration");
				discoveryRequest.Method = "GET";

				using (var response = discoveryRequest.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream()))
				{
					string tokenEndpoint = JObject.Parse(reader.ReadToEnd())["token_endpoint"]?.ToString();
					if (!string.IsNullOrEmpty(tokenEndpoint))
					{
						Uri discoveredUri = new Uri(tokenEndpoint);
						// A discovered token endpoint is used only if its host and path equal the
						// fallback's, ignoring case. Discovery can therefore change only things
						// like scheme, port or query, never send the credentials to another host
						// or path.
						if (string.Equals(discoveredUri.Host, fallbackUri.Host, StringComparison.OrdinalIgnoreCase) &&
							string.Equals(discoveredUri.AbsolutePath, fallbackUri.AbsolutePath, StringComparison.OrdinalIgnoreCase))
						{
							return tokenEndpoint;
						}
					}
				}
			}
			catch
			{
				//Ignore discovery issues and use the fallback below
			}

			return fallbackUrl;
		}

		/// <summary>
		/// Builds the application/x-www-form-urlencoded body for the OAuth password grant.
		/// </summary>
		private string getStarfaceOAuthPasswordGrantPayload(string username, string password, string clientSecret)
		{
			var payload = new Dictionary<string, string>
			{
				{ "grant_type", "password" },
				{ "client_id", "rest-client-headless" },
				{ "client_secret", clientSecret },
				{ "username", username },
				{ "password", password }
			};

			// Pairs with an empty or null value are left out, so an empty client secret sends no
			// client_secret field. Keys and values are percent-escaped for the form body, e.g. "a
			// b" becomes "a%20b".
			return string.Join("&", payload
				.Where(item => !string.IsNullOrEmpty(item.Value))
				.Select(item => Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value)));
		}

		/// <summary>
		/// Logs the failed grant with the server's response body when one can be read. No exception
		/// leaves this method.
		/// </summary>
		private void logStarfaceOAuthFailure(WebException ex, string authUrl, string username)
		{
			string responseBody = readWebExceptionResponse(ex);
			if (!string.IsNullOrEmpty(responseBody))
			{
				log4.Debug("STARFACE OAuth password grant failed for username '" + username + "' against '" + authUrl + "'. Response body: " + responseBody);
				return;
			}

			log4.Debug("STARFACE OAuth password grant failed for username '" + username + "' against '" + authUrl + "'.");
		}

		private string readWebExceptionResponse(WebException ex)
		{
			// A WebException without a response (for example a timeout or DNS failure) has no body
			// to read.
			if (ex == null || ex.Response == null)
				return string.Empty;

			try
			{
				using (var stream = ex.Response.GetResponseStream())
				{
					if (stream == null)
						return string.Empty;

					using (var reader = new StreamReader(stream))
					{
						return reader.ReadToEnd();
					}
				}
			}
			catch
			{
				// A body that cannot be read is treated as absent, so logging never throws.
				return string.Empty;
			}
		}
		//Fetch data from starface API the for this specific STARAFCE object
		private string getDataFromStarface(string host, int port)
		{
			// Connecting to StarFace: "Check_MK Status > Get Data" via TCP Port (Default 6556)
			// Debugging "telnet <host> <port>" in cmd.exe
			// 'String responseData' contains data of socket
			TcpClient client = new TcpClient(host, port);

			// Receive the TcpServer.response.
			StringBuilder responseData = new StringBuilder();
			// Buffer to store the response bytes.
			using (NetworkStream stream = client.GetStream())
			{
				int bytesRead;
				byte[] inputBuffer = new byte[256];
				// Reads until the remote side closes the connection. The whole output therefore
				// arrives only after the server ends the stream.
				while ((bytesRead = stream.Read(inputBuffer, 0, inputBuffer.Length)) != 0)
				{
					// Translate data bytes to a ASCII string.
					responseData.Append(System.Text.Encoding.ASCII.GetString(inputBuffer, 0, bytesRead));
				}
			}

			return responseData.ToString();
		}

	}
}
