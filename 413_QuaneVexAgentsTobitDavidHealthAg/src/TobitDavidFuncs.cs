/*
 * Builds a health report for an installed messaging server by filling the caller's Result with a
 * state, a text message and nested ResultValue entries, all read from the registry root directory
 * and the files beneath it. getTobitDavidHealthV2 first detects the installation and version. Only
 * when the Result's state is still OK after that does it run, in order, the service, archive file,
 * per-user archive, folder total, tld process, backup log and print file checks. A failing check
 * sets the state to Critical and the remaining checks still run. Fallback directory scans are
 * cached for a day in instance fields, so one instance should be kept between calls. getUserList
 * separately maps user archive directories to display names from the same sources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using Microsoft.Win32;

namespace QuaneVex.Agents.TobitDavidHealthAgent
{
	/// <summary>
	/// Keeps scan timestamps and cached folder lists between calls. A new instance starts with
	/// DateTime.MinValue timestamps, so its first fallback scan always runs instead of reusing a
	/// cache.
	/// </summary>
	class TobitDavidFuncs
	{
		/// <summary>
		/// Separator for list settings in parseRemoteList; a value without it is taken as one
		/// single entry.
		/// </summary>
		private static string SPLIT_STRING = "|,|";

		private const string SUPPORTED_VERSIONS = "FX.12";

		/// <summary>
		/// The logger is keyed to the agent type rather than to this class, so entries appear under
		/// the agent's name.
		/// </summary>
		private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(
			typeof(TobitDavidHealthAgent));

		/// <summary>
		/// Time of the last full file scan of the user archive tree. Together with bufferedDirList
		/// it limits that scan to one run a day; within the day the buffered list is reused.
		/// </summary>
		private DateTime lastDirScan;
		/// <summary>
		/// Same once-a-day gate for the archive folder listing in getArchivesDir, paired with
		/// bufferedDir9000List.
		/// </summary>
		private DateTime lastDir9000Scan;
		private List<string> bufferedDir9000List;
		private List<string> bufferedDirList;
        
		/// <summary>
		/// Returns the same Result it was given, with Message set from the report text. A
		/// tldProcessCount of -1 skips the process count check and also treats stopped services
		/// with tld in their name as OK. A maxBackupDayTime of -1 skips the backup log check. Both
		/// list settings go through parseRemoteList.
		/// </summary>
		public Result getTobitDavidHealthV2(int maxItemCountInArchive, int tldProcessCount,
			bool countIsInfo, string ignoreUsersRaw, bool ignoreWebAPIState, 
			string checkUserDirsRaw, int maxBackupDayTime,
			bool checkPrintQueue, 
			Result result)
		{
			// Holds the human-readable report. Every section appends to it, and it is copied to
			// result.Message only at the end.
			StringBuilder message = new StringBuilder();

			// Parsed up front so both lists are ready inside the user loop. A null or empty
			// checkUserDirsRaw gives an empty list, so no user directory passes the directory
			// filter and the user check reports missingUserList.
			var ignoreUsers = parseRemoteList(ignoreUsersRaw);
			var checkUserDirs = parseRemoteList(checkUserDirsRaw);

			try
			{
				message.AppendLine("Tobit David Health Overview");
				message.AppendLine("--------------------------------------");

				// isInstalled reads the registry root path. A missing value or a missing key both
				// leave an empty path, which is treated as not installed.
				if (!isInstalled())
				{
					// Critical here makes the OK test below false, so none of the remaining checks
					// run for an uninstalled system.
					result.State = ResultState.Critical;
					message.AppendLine("No Tobit software installed");

					ResultValue notInstalledRv = new ResultValue(ResultState.Critical);

					result.addValue("notInstalled", notInstalledRv);
				}
				else
				{
					String tverValue = getTobitVersion();
					message.AppendLine("  --Major Version: " + tverValue);

					// The version is attached as a Warning-level value even on success;
					// result.State itself is not changed by it.
					ResultValue versionRv = new ResultValue(ResultState.Warning);
					versionRv.addValue("vers", tverValue);

					result.addValue("majorInf", versionRv);
				}
			}
			catch (Exception e)
			{
				// Any exception during detection is reported exactly like a missing installation.
				log4.Error("Tobit David, detect", e);

				result.State = ResultState.Critical;
				message.AppendLine("No Tobit software installed");

				ResultValue notInstalledRv = new ResultValue(ResultState.Critical);

				result.addValue("notInstalled", notInstalledRv);
			}

			// Gate for all remaining checks. It holds only when the caller passed in an OK state
			// and detection found a root path.
			if (result.State == ResultState.OK)
			{
				try
				{
					List<ResultValue> svcInfos = new List<ResultValue>();

					int okCnt = 0;
					// Walks every service on the machine. Only services whose lower-cased name
					// passes the name filter and whose ServiceControllerEx reports automatic start
					// are recorded; the others are closed and skipped.
					foreach (ServiceController svc in ServiceController.GetServices())
					{
						ServiceControllerEx scx = new ServiceControllerEx(svc.ServiceName);

						if (svc.ServiceName.ToLower().Contains("david"))
						{
							if (scx.isAutomatic())
							{
								ResultValue svcRetVal = null;
								// A stopped, automatic service counts as Critical unless one of
								// two exemptions applies: tld in its name while the process count
								// check is disabled, or the exact name tested in the next branch
								// while ignoreWebAPIState is set.
								if (svc.Status != ServiceControllerStatus.Running)
								{
									// tld is in start/stop process
									if (svc.ServiceName.ToLower().Contains("tld") && tldProcessCount == -1)
									{
										svcRetVal = new ResultValue(ResultState.OK);
										okCnt++;
									}
									else if (svc.ServiceName.ToLower().Equals("davidwebbox") & ignoreWebAPIState)
									{
										// ignore whether davidwebbox is running
										// Ticket:#20170809000062
										svcRetVal = new ResultValue(ResultState.OK);
										okCnt++;
									}
									else
									{
										result.State = ResultState.Critical;
										message.AppendLine("   --ERROR: " + svc.ServiceName + " is not running");

										svcRetVal = new ResultValue(ResultState.Critical);
									}
								}
								else
								{
									svcRetVal = new ResultValue(ResultState.OK);
									okCnt++;
								}

								svcRetVal.addValue("svcName", svc.ServiceName);
								svcRetVal.addValue("dispName", svc.DisplayName);
								svcRetVal.addValue("svcState", svc.Status.ToString());
								svcInfos.Add(svcRetVal);
							}
						}

						// Each enumerated controller is closed, whether or not it was recorded.
						svc.Close();
					}

					ResultValue svcOVVal = null;
					// okCnt matches svcInfos.Count only when every recorded service was OK. With
					// no matching services at all both are zero, so the overview is OK.
					if (okCnt != svcInfos.Count)
					{
						result.State = ResultState.Critical;

						svcOVVal = new ResultValue(ResultState.Critical);
					}
					else
					{
						svcOVVal = new ResultValue(ResultState.OK);
						message.AppendLine("   --OK: All important services are running");
					}

					svcOVVal.addValue("startCnt", okCnt);
					svcInfos.ForEach(item => { svcOVVal.addValue("items", item); });

					result.addValue("svcInfo", svcOVVal);
				}
				catch (Exception e)
				{
					log4.Error("Tobit David, serviceCheck", e);

					result.State = ResultState.Critical;
					message.AppendLine("   --ERROR: No service information available");

					result.addValue("noSvcInfo", new ResultValue(ResultState.Critical));
				}

				// The root path is read again here; every file path in the checks below is built
				// from it.
				string pathline = getPathOfDavid();

				try
				{
					// These four flags drive both the combined archive value and its four separate
					// state entries.
					bool mainOK = true, mainDatOK = true,
						commOK = true, commDatOK = true;

					Dictionary<string, double> items = new Dictionary<string, double>();

					message.AppendLine("");
					message.AppendLine("Archive Consistency");

					string userIndexPath = Path.Combine(pathline, "Archive\\ARCHIVE.DIR");
					string userDataPath = Path.Combine(pathline, "Archive\\ARCHIVE.DAT");

					if (File.Exists(userDataPath))
					{
						FileInfo finfo = new FileInfo(userDataPath);
						// The item count is the file length divided by 430; a fractional result
						// marks the file as corrupt. Example: 4300 bytes gives 10. A file absent
						// from disk adds no entry to items and leaves its flag true.
						double itemCount = (finfo.Length / 430.0);

						// On a double, x % 1 is the fractional part. For example, 4301 bytes gives
						// about 10.0023, which is non-zero, so the file is flagged as corrupt.
						if (itemCount % 1 != 0)
						{
							result.State = ResultState.Critical;
							message.AppendLine("   --ERROR: Main archive 'Archive.dat' is corrupt");
							mainDatOK = false;
						}
						else
						{
							message.AppendLine("   --OK: Main archive 'Archive.dat' is OK");

							items.Add("Main Archive(Dat)", itemCount);
						}
					}

					if (File.Exists(userIndexPath))
					{
						FileInfo finfo = new FileInfo(userIndexPath);
						double itemCount = (finfo.Length / 430.0);

						if (itemCount % 1 != 0)
						{
							result.State = ResultState.Critical;
							message.AppendLine("   --ERROR: Main archive 'Archive.dir' is corrupt");
							mainOK = false;
						}
						else
						{
							message.AppendLine("   --OK: Main archive 'Archive.dir' is OK");

							items.Add("Main Archive", itemCount);
						}
					}

					// The COMMON archive pair is tested with the same divisibility rule as the
					// main pair.
					string commonArchiveIndex = Path.Combine(pathline,
						"Archive\\COMMON\\ARCHIVE.DIR");
					string commonArchiveData = Path.Combine(pathline,
						"Archive\\COMMON\\ARCHIVE.DAT");

					if (File.Exists(commonArchiveData))
					{
						FileInfo finfo = new FileInfo(commonArchiveData);
						double itemCount = (finfo.Length / 430.0);

						if (itemCount % 1 != 0)
						{
							result.State = ResultState.Critical;
							message.AppendLine("   --ERROR: COMMON archive 'Archive.dat' is corrupt");
							commDatOK = false;
						}
						else
						{
							message.AppendLine("   --OK: COMMON archive 'Archive.dat' is OK");

							items.Add("COMMON Archive (DAT)", itemCount);
						}
					}

					if (File.Exists(commonArchiveIndex))
					{
						FileInfo finfo = new FileInfo(commonArchiveIndex);
						double itemCount = (finfo.Length / 430.0);

						if (itemCount % 1 != 0)
						{
							result.State = ResultState.Critical;
							message.AppendLine("   --ERROR: COMMON archive 'Archive.dir' is corrupt");
							commOK = false;
						}
						else
						{
							message.AppendLine("   --OK: COMMON archive 'Archive.dir' is OK");

							items.Add("COMMON Archive", itemCount);
						}
					}

					ResultValue archiveOVal = null;
					// The combined archive value is OK only when all four flags hold; the four
					// flags are then also reported one by one.
					if (mainOK && mainDatOK && commOK && commDatOK)
					{
						archiveOVal = new ResultValue(ResultState.OK);
					}
					else
					{
						archiveOVal = new ResultValue(ResultState.Critical);
					}

					if (mainOK)
					{
						archiveOVal.addValue("mainArchState", ResultState.OK);
					}
					else
					{
						archiveOVal.addValue("mainArchState", ResultState.Critical);
					}

					if (mainDatOK)
					{
						archiveOVal.addValue("mainArchDatState", ResultState.OK);
					}
					else
					{
						archiveOVal.addValue("mainArchDatState", ResultState.Critical);
					}

					if (commOK)
					{
						archiveOVal.addValue("commArchState", ResultState.OK);
					}
					else
					{
						archiveOVal.addValue("commArchState", ResultState.Critical);
					}

					if (commDatOK)
					{
						archiveOVal.addValue("commArchDatState", ResultState.OK);
					}
					else
					{
						archiveOVal.addValue("commArchDatState", ResultState.Critical);
					}

					result.addValue("archOverview", archiveOVal);

					string userPath = String.Empty;

					message.AppendLine();

					List<string> folders = null;

					try
					{
						userPath = Path.Combine(pathline, "ARCHIVE\\USER");
						// Depth 0 to 1 lists the subdirectories of USER and their own
						// subdirectories, so folders holds both group-level and user-level paths.
						folders = getFolderRecursion(userPath, "*", 0, 1);
					}
					catch (UnauthorizedAccessException)
					{
						log4.Debug("Trying recursion");
						if ((DateTime.Now - lastDirScan) > TimeSpan.FromDays(1))
						{
							try
							{
								folders = getUserFileListRecursion(userPath, "*");
								lastDirScan = DateTime.Now;
								bufferedDirList = folders;
							}
							catch (Exception e2)
							{
								log4.Debug("Recursion didnt work either. ");
								throw e2;
							}

						}
						else
						{
							folders = bufferedDirList;
						}
					}
					catch (Exception ex)
					{
						log4.Debug("Something different in archive check happened: ", ex);
						throw ex;
					}



					List<ResultValue> errUserList = new List<ResultValue>();
					List<ResultValue> succUserList = new List<ResultValue>();
					int okUserCnt = 0;

					// The user index file is opened without its own try. If it is missing or
					// unreadable, the whole user check goes to the catch below and is reported as
					// noArchErr.
					Dictionary<string, string> realNamesList = getRealUserNames(pathline);

					foreach (string userDir in folders)
					{
						string userName = string.Empty;
						bool hasErr = false;
						DirectoryInfo ui = null;

						try
						{
							ui = new DirectoryInfo(userDir);
						}
						catch (Exception e)
						{
							log4.Debug("Could not read " + userDir + ", step over... ", e);
							continue;
						}
						string userNumber = ui.Name;

						if (userNumber == "00000000")
						{
							userNumber = "System";
						}
						// userName is built from the grandparent and parent directory names. For
						// example, ...\ARCHIVE\USER\GROUP\0001 gives USER/GROUP, which is the form
						// an ignoreUsers entry must match.
						userName = ui.Parent.Parent.Name + "/" + ui.Parent.Name;

						// First-level entries from the two-level listing have USER as their parent
						// and are skipped here.
						if (ui.Parent.Name == "USER")
						{
							continue;
						}
						else if (ignoreUsers.Contains(userName))
						{
							continue;
						}

						// Unless the list holds "all", only directories whose own last name
						// appears in checkUserDirs are checked. List.Contains compares names
						// case-sensitively.
						if (!checkUserDirs.Contains("all"))
						{
							if (!checkUserDirs.Contains(ui.Name))
							{
								continue;
							}
						}

						string pathOfFullfile = string.Empty;
						bool archiveExists = false;

						try
						{
							// Tries Archive.dir first and then Archive.dat. The Contains tests
							// cover a listing that holds file paths rather than directories, in
							// which case the path is used as is.
							if (!ui.FullName.Contains("Archive.dir"))
							{
								pathOfFullfile = Path.Combine(ui.FullName, "Archive.dir");
							}
							else
							{
								pathOfFullfile = ui.FullName;
							}
							archiveExists = File.Exists(pathOfFullfile);
							if (!archiveExists)
							{
								if (!ui.FullName.Contains("Archive.dat"))
								{
									pathOfFullfile = Path.Combine(ui.FullName, "Archive.dat");
								}
								else
								{
									pathOfFullfile = ui.FullName;
								}
							}
							archiveExists = File.Exists(pathOfFullfile);
						}
						catch (Exception)
						{
							log4.Debug("path is too long, can't be handled! " + pathOfFullfile);
							continue;
						}


						if (archiveExists)
						{
							FileInfo finfo = new FileInfo(pathOfFullfile);
							double itemCount = (finfo.Length / 430.0);

							ResultValue userRetVal = null;

							// This name is either the archive.ini name or the parent directory
							// name, and it is used below only as a fallback display name.
							string userFromIni = findUsernameFromIni(ui.FullName);

							if (itemCount % 1 != 0)
							{
								// NB: Tickt#20161123000015 result is critical because of corrupted archives
								result.State = ResultState.Critical;

								message.AppendLine("   --ERROR: User archive " + 
									ui.Parent?.ToString() + ui.Name + " is corrupt");
								userRetVal = new ResultValue(ResultState.Critical);
								userRetVal.addValue("stateStr", "Corrupt");

								hasErr = true;
							}
							else
							{
								try
								{
									// For an intact file, the count is replaced by
									// getArchiveCountFromDir. That result starts at -1 and adds
									// one term for each file named exactly archive.dat. If it
									// stays -1, the itemCount test below fails and the user
									// appears in neither list.
									itemCount = getArchiveCountFromDir(ui.FullName);
								}
								catch (Exception) { }

								userRetVal = new ResultValue(ResultState.OK);
								userRetVal.addValue("stateStr", "OK");
								message.AppendLine("   --OK: User archive " + 
									ui.Parent?.ToString() + ui.Name + " is OK");
							}

							// With countIsInfo set, the count never raises an error. The entry is
							// marked Warning whether or not the limit is exceeded, and only the
							// message text differs.
							if (itemCount >= 0)
							{
								// The comparison is strict, so a count exactly equal to
								// maxItemCountInArchive passes.
								if (itemCount > maxItemCountInArchive)
								{
									if (countIsInfo)
									{
										userRetVal.addValue("itemCntStat", ResultState.Warning);
										message.AppendLine("----------INFO: Item count for " + 
											ui.Parent?.ToString() + ui.Name + " is " + itemCount);
									}
									else
									{
										result.State = ResultState.Critical;
										message.AppendLine("----------ERROR: Item count for " + 
											ui.Parent?.ToString() + ui.Name + " is " + itemCount);

										userRetVal.addValue("itemCntStat", ResultState.Critical);

										hasErr = true;
									}
								}
								else
								{
									//OK
									if (countIsInfo)
									{
										userRetVal.addValue("itemCntStat", ResultState.Warning);
									}
									else
									{
										userRetVal.addValue("itemCntStat", ResultState.OK);
									}
								}

								string usrNameDn = string.Empty;
								// prüfen ob der username aus der Datenbank ermittelt wurde. 
								// wenn nicht den archive.ini user nehmen.
								if (realNamesList.ContainsKey(ui.Parent.Name))
								{
									realNamesList.TryGetValue(ui.Parent.Name, out usrNameDn);
									// Ticket: 20181011000045: wenn Displayname aus der Datenbank fehlt den Username aus der Datenbank benutzen.
									if (String.IsNullOrEmpty(usrNameDn))
									{
										usrNameDn = userFromIni;
									}
								}
								
								// userDirName joins the parent name with the user number, which
								// was replaced by System for the all-zero number.
								userRetVal.addValue("userDirName", ui.Parent.Name + "/" + userNumber);
								userRetVal.addValue("userName", usrNameDn);
								userRetVal.addValue("itemCnt", itemCount);

								// hasErr is set either by a corrupt file or by an over-limit count
								// with countIsInfo off; those users go to errUserList.
								if (!hasErr)
								{
									okUserCnt++;
									succUserList.Add(userRetVal);
								}
								else
								{
									errUserList.Add(userRetVal);
								}
							}

						}
					}//foreach userDir

					ResultValue userOVVal = null;
					// Resets the shared output budget. At most 50 user entries are attached, error
					// entries first and then successes, while userCount still reports the full
					// total.
					occMaxOutput = 50;

					// Having no checked users at all, for example because checkUserDirs was empty,
					// is itself Critical.
					if (succUserList.Count == 0 && errUserList.Count == 0)
					{
						ResultValue noUsersRv = new ResultValue(ResultState.Critical);

						result.State = ResultState.Critical;

						result.addValue("missingUserList", noUsersRv);
					}
					else
					{
						if (errUserList.Count > 0)
						{
							userOVVal = new ResultValue(ResultState.Critical);

							result.State = ResultState.Critical;
						}
						else
						{
							userOVVal = new ResultValue(ResultState.OK);
						}
						userOVVal.addValue("userCount", succUserList.Count + errUserList.Count);
						userOVVal.addValue("userNoErrCount", okUserCnt);

						if (errUserList.Count > 0)
						{
							foreach (ResultValue item in errUserList)
							{
								if (occMaxOutput <= 0)
								{
									break;
								}
								userOVVal.addValue("items", item);
								occMaxOutput--;
							}
						}

						if (succUserList.Count > 0)
						{
							foreach (ResultValue item in succUserList)
							{
								if (occMaxOutput <= 0)
								{
									break;
								}
								userOVVal.addValue("items", item);
								occMaxOutput--;
							}
						}
						result.addValue("userList", userOVVal);
					}
				}
				catch (Exception e)
				{
					log4.Error("Tobit David, archiveConsCheck", e);

					result.State = ResultState.Critical;
					message.AppendLine("   --ERROR: No archive consistency information available");

					result.addValue("noArchErr", new ResultValue(ResultState.Critical));
				}

				// ARCHIVE/ARCHIVE.DAT darf nicht öfter als 5000 mal auftauchen.

				List<string> folders2 = getArchivesDir(Path.Combine(pathline, "Archive"));
				List<ResultValue> succArchList = new List<ResultValue>();
				int okSyncLogCnt = 0;

				if (folders2 != null)
				{
					log4.Debug("We have all folders, checking for oversize...");
					DirectoryInfo di = null;

					foreach (string folder in folders2)
					{
						// Skips paths containing faxbox or www anywhere, in any case, and also the
						// user archive subtree checked above.
						if (folder.ToLower().Contains("faxbox") ||
							folder.ToLower().Contains("www"))
						{
							continue;
						}
						di = new DirectoryInfo(folder);
						if (!di.FullName.ToLower().Contains("archive\\user"))
						{
							try
							{
								// get all dat files in folder
								double workingCount = 0;
								foreach (FileInfo fi in di.GetFiles("*.dat",
									SearchOption.TopDirectoryOnly))
								{
									//this includes also archive.dir because of pattern
									double cc = 0;

									if (fi.Name == "archive.dat")
									{
										// Here fi.Length / 430 is whole-number division on long
										// values. A 4301-byte file counts as 10 items and is not
										// flagged as corrupt.
										double itemCount = (fi.Length / 430);
										cc += itemCount;
									}

									// workingCount sums the counts of all files enumerated.
									workingCount += cc;
								}
								ResultValue archList = null;

								// This uses >= where the user check uses >. A folder with exactly
								// maxItemCountInArchive items is Critical here.
								if (workingCount >= maxItemCountInArchive)
								{
									// ERROR
									archList = new ResultValue(ResultState.Critical);
								}
								else
								{
									archList = new ResultValue(ResultState.OK);
									okSyncLogCnt++;
								}

								archList.addValue("name", di.Name);
								archList.addValue("size", workingCount);
								succArchList.Add(archList);
							}
							catch (Exception)
							{
								log4.Debug("Access denied: " + di.FullName);
							}
						}
					}//foreach folders2
				}
				// If no folder could be listed or read, nothing is attached and the state is left
				// as it was.
				if (succArchList.Count > 0)
				{
					ResultValue archiveOOVal = null;
					if (succArchList.Count == okSyncLogCnt)
					{
						archiveOOVal = new ResultValue(ResultState.OK);
						message.AppendLine("----OK: Folders with more than 5000 files not found");
					}
					else
					{
						archiveOOVal = new ResultValue(ResultState.Critical);
						message.AppendLine("----ERROR: Folders with more than 5000 files detected:");

						result.State = ResultState.Critical;
					}
					succArchList.ForEach(item => { archiveOOVal.addValue("items", item); });
					archiveOOVal.addValue("succCnt", okSyncLogCnt);

					result.addValue("archiveSize", archiveOOVal);
				}

				try
				{

					message.AppendLine("");
					message.AppendLine("Port information");

					// A value of -1 turns the process count check off completely.
					if (tldProcessCount == -1)
					{
						message.AppendLine("   --INFO: skipped port check!");
					}
					else
					{
						// Finds running processes named tld. Fewer than tldProcessCount is
						// Critical, while an equal or larger number is OK; for example, 3 running
						// against 4 expected reports "Only 3 of 4".
						Process[] process = System.Diagnostics.Process.GetProcessesByName("tld");
						if (process.Length == 0)
						{
							result.State = ResultState.Critical;
							message.AppendLine("   --ERROR: All ports are down (no tld proc found)");

							result.addValue("allPortsDown", new ResultValue(ResultState.Critical));
						}
						else
						{
							ResultValue portInfoVal = null;
							if (process.Length < tldProcessCount)
							{
								result.State = ResultState.Critical;
								message.AppendLine("   --Warning: Only " + process.Length + " of " +
									tldProcessCount + " ports are up and running");

								portInfoVal = new ResultValue(ResultState.Critical);
							}
							else
							{
								message.AppendLine("   --OK: All " + tldProcessCount +
									" ports are up and running");
								portInfoVal = new ResultValue(ResultState.OK);
							}

							foreach (Process proc in process)
							{
								ResultValue pr = new ResultValue(ResultState.Warning);
								pr.addValue("name", proc.ProcessName);
								portInfoVal.addValue("items", pr);
							}

							portInfoVal.addValue("procsRunning", process.Length);
							portInfoVal.addValue("shouldRunning", tldProcessCount);

							result.addValue("ports", portInfoVal);
						}

					}
				}
				catch (Exception e)
				{
					log4.Error("Tobit David, portProcess", e);

					result.State = ResultState.Critical;
					message.AppendLine("   --ERROR: No port-process information available");

					result.addValue("portError", new ResultValue(ResultState.Critical));
				}

				// The if governs the whole try statement that follows, catch included, so -1 skips
				// the backup log section entirely.
				if (maxBackupDayTime != -1)
				try
				{
					message.AppendLine("");
					message.AppendLine("Strong Box Job information");

					// A missing jobs.dat throws here, and the section reports strongBoxError.
					var jobNames = getJobNames(pathline);

					string userdir = Path.Combine(pathline,
						"Archive/SYSTEM/DAVID/Errlog");
					// A log file counts only if it was written within the last maxBackupDayTime
					// days and its extension contains .001. With 2 days, for example, a file
					// written 50 hours ago is ignored.
					var lastDays = DateTime.Now.AddDays(-1 * maxBackupDayTime);

					var sortedFiles = new DirectoryInfo(userdir).GetFiles()
						.Where(i => i.LastWriteTime > lastDays).Where(i => i.Extension.Contains(".001")).ToList();

					List<StrongBoxJob> sbJobList = new List<StrongBoxJob>();

					foreach (FileInfo file in sortedFiles)
					{
						using (StreamReader streamReader = new StreamReader(
							File.Open(file.FullName, FileMode.Open, 
							FileAccess.Read, FileShare.ReadWrite)))
						{
							string line = string.Empty;
							int cnt = 0;

							//first JobName, then Time, then Files written, then Result
							//we need Name, StartTime and Result and ErrorCount if >0

							StrongBoxJob sJob = new StrongBoxJob();

							bool currentJobSucc = true;

							while ((line = streamReader.ReadLine()) != null)
							{
								try
								{
									// Only the first parsed line is tested. If it lacks "Backup
									// Job", the rest of the file is consumed and the file yields
									// no job.
									if (cnt == 0 && !line.Contains("Backup Job"))
									{
										// ReadToEnd empties the reader, so the next ReadLine
										// returns null and the loop ends.
										line = streamReader.ReadToEnd();
										currentJobSucc = false;
										continue;
									}

									// Lines are matched by substring in this order, so a line
									// containing more than one label sets only the first matching
									// field.
									if (line.Contains("Name:"))
									{
										line = line.Replace("Name: ", "");
										sJob.Name = line;
									}
									else if (line.Contains("Time:"))
									{

										// Keeps the text from Time: up to the character before ->.
										// If Time: starts at 0 and -> at 25, the length is 25 - 1
										// - 0 = 24, which stops at the space before the arrow. A
										// line without -> gives a negative length, which throws.
										var firstTimeIndex = line.IndexOf("Time:");
										var lastTimeIndex = line.IndexOf("->") - 1 - firstTimeIndex;
										line = line.Substring(firstTimeIndex, lastTimeIndex);



										line = line.Replace("Time: ", "");
										// Parsed with the current culture's date format; a failure
										// is caught below and that line is skipped.
										sJob.Time = DateTime.Parse(line);
									}
									else if (line.Contains("Errors:"))
									{
										line = line.Replace("Errors: ", "");
										sJob.Errors = Int32.Parse(line);
									}
									else if (line.Contains("Result:"))
									{
										line = line.Replace("Result: ", "");

										// Any result text containing OK in any letter case counts
										// as success.
										if (line.ToUpper().Contains("OK"))
										{
											sJob.StateIsSuccess = true;
										}
										else
										{
											sJob.StateIsSuccess = false;
										}
										sJob.StateStr = line;
									}
									cnt++;
								}
								catch (Exception)
								{
									// A line that fails is logged and skipped, and cnt is not
									// advanced for it.
									log4.Debug("cant read line for strongbox " + line);
								}
							}

							// Keeps only files that passed the header test and named a job. For a
							// repeated name, compared after trimming, the entry with the later
							// Time replaces the earlier one.
							if (currentJobSucc && !String.IsNullOrEmpty(sJob.Name))
							{
								//add job if dont exist in list
								//delete and add job if file in list is ealier
								StrongBoxJob existentJobInList = sbJobList.Find(x => x.Name.Trim().Equals(sJob.Name.Trim()));

								if (existentJobInList != null)
								{
									log4.Debug("existentjob time is " + existentJobInList.Time.ToString());
									log4.Debug("sJob time is " + sJob.Time.ToString());

									if (existentJobInList.Time < sJob.Time)
									{
										log4.Debug("remove existentjob " + existentJobInList.Name + " " + existentJobInList.Time.ToString() +
											" and replace with sJob " + sJob.Name + " " + sJob.Time.ToString());
										sbJobList.Remove(existentJobInList);
										sbJobList.Add(sJob);
									}
								}
								else
								{
									log4.Debug("existentJobInList is null");
									sbJobList.Add(sJob);
								}
							}

						}//streamreader
					}

					// With no job logs in the time window and no jobs defined the section adds
					// nothing and stays OK.
					if (sbJobList.Count > 0 || jobNames.Count > 0)
					{
						List<ResultValue> jobOkList = new List<ResultValue>();
						List<ResultValue> jobErrList = new List<ResultValue>();

						int okJobCnt = 0;

						log4.Debug("max count " + jobNames.Count);
						foreach (StrongBoxJob item in sbJobList)
						{
							log4.Debug("sbj list " + item.Name.Trim());
						}

						// The configured names from jobs.dat decide the outcome. Each name is
						// matched to its latest log; a name without a log in the window goes to
						// the missing list, and logged jobs that are not configured are ignored.
						foreach (string strJob in jobNames)
						{
							log4.Debug("find " + strJob.Trim());
							StrongBoxJob strongBoxJob = sbJobList.Find(x => x.Name.Trim().Equals(strJob.Trim()));

							if (strongBoxJob != null)
							{
								//item found
								ResultValue jobResVal = null;
								if (strongBoxJob.StateIsSuccess)
								{
									jobResVal = new ResultValue(ResultState.OK);
									okJobCnt++;
									message.AppendLine("--OK: Job name is " + strongBoxJob.Name +
										" started at " + strongBoxJob.Time.ToString());
								}
								else
								{
									jobResVal = new ResultValue(ResultState.Critical);
									message.AppendLine("--ERROR: Job name is " +
										strongBoxJob.Name + " started at " + strongBoxJob.Time.ToString());
								}

								jobResVal.addValue("name", strongBoxJob.Name);
								jobResVal.addValue("stateMsg", strongBoxJob.StateStr);
								jobResVal.addValue("errors", strongBoxJob.Errors);
								jobResVal.addValue("time", strongBoxJob.Time);
								jobOkList.Add(jobResVal);

							}
							else
							{

								ResultValue jobResVal = new ResultValue(ResultState.Critical);
								message.AppendLine("--ERROR: Job " + strJob + " not found ");
								jobResVal.addValue("name", strJob);
								jobErrList.Add(jobResVal);

							}
						}
						//end foreach jobName

						if (jobOkList.Count > 0)
						{
							ResultValue jobsOOVal = null;

							// jobOkList holds every job that was found, failed ones included, so
							// this value is OK only when all found jobs reported success.
							if (jobOkList.Count == okJobCnt)
							{
								jobsOOVal = new ResultValue(ResultState.OK);
							}
							else
							{
								jobsOOVal = new ResultValue(ResultState.Critical);
								result.State = ResultState.Critical;
							}

							jobOkList.ForEach(item => { jobsOOVal.addValue("items", item); });
							jobsOOVal.addValue("succCnt", okJobCnt);

							result.addValue("strongBoxJob", jobsOOVal);
						}

						// Any configured job without a recent log makes the whole result Critical.
						if (jobErrList.Count > 0)
						{
							ResultValue jobsOOVal = new ResultValue(ResultState.Critical);

							jobErrList.ForEach(item => { jobsOOVal.addValue("items", item); });
							jobsOOVal.addValue("cnt", jobErrList.Count);

							result.addValue("missingStrongBoxJob", jobsOOVal);
							result.State = ResultState.Critical;
						}
					}
				}
				catch (Exception e)
				{
					log4.Error("Tobit David, strongBox", e);

					result.State = ResultState.Critical;
					message.AppendLine("   --ERROR: No strong box information available");

					result.addValue("strongBoxError", new ResultValue(ResultState.Critical));
				}

				#region checkprintqueue

				//checkPrintQueue
				if (checkPrintQueue)
				{
					try
					{

						message.AppendLine("");
						message.AppendLine("Print Queue Box Job information");

						var userPrdir = Path.Combine(pathline,
							"Code");

						log4.Debug("userPrdir " + userPrdir);

						// Only .prn files in the Code folder that were last written more than 30
						// minutes ago are examined; newer files are ignored.
						DateTime oldestWriteTime = DateTime.Now;

						oldestWriteTime = oldestWriteTime.AddMinutes(-30);

						log4.Debug("write time " + oldestWriteTime.ToString());

						var sortedFiles = new DirectoryInfo(userPrdir).GetFiles()
							.Where(i => i.LastWriteTime < oldestWriteTime)
							.Where(i => i.Extension.Contains(".prn")).ToList();

						List<ResultValue> jobErrList = new List<ResultValue>();

						log4.Debug("sortedFilesCount " + sortedFiles.Count);

						foreach (FileInfo file in sortedFiles)
						{
							// The first byte decides: a value of 1 counts as printed, and any
							// other value lists the file as pending. An empty file throws on the
							// index, and the section goes to its catch.
							bool isPrinted = Byte.Parse(File.ReadAllBytes(file.FullName)[0].ToString()) == 1 ? true : false;
							log4.Debug("isPrinted " + isPrinted);
							if (!isPrinted)
							{
								// not printed > old files
								ResultValue jobResVal = new ResultValue(ResultState.Critical);
								jobResVal.addValue("name", file.Name);
								jobErrList.Add(jobResVal);
							}
						}
						// all files printed 
						//(old print queue files excluded) or no prn files in print queue

						ResultValue OOValPrintJob = null; 
						if (jobErrList.Count > 0)
						{
							message.AppendLine("--Error: print queue is not empty");

							OOValPrintJob = new ResultValue(ResultState.Critical);

							jobErrList.ForEach(i => { OOValPrintJob.addValue("item", i); });

							result.State = ResultState.Critical;
						}
						else
						{
							OOValPrintJob = new ResultValue(ResultState.OK);
							message.AppendLine("--OK: print queue is empty");
						}

						OOValPrintJob.addValue("cnt", jobErrList.Count);
						result.addValue("printQueue", OOValPrintJob);

					}
					catch (Exception e)
					{
						log4.Error("Tobit David, printQueueError", e);

						result.State = ResultState.Critical;
						message.AppendLine("   --ERROR: No print queue information available");

						result.addValue("printQueueError", new ResultValue(
							ResultState.Critical));
					}



				}//end checkprintqueue





				#endregion

			}

			// This is the only place Message is set, so every section above writes to the same
			// builder.
			result.Message = message.ToString();

			return result;
		}

		/// <summary>
		/// haupt
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private Dictionary<string, string> getRealUserNames(string path)
		{
			Dictionary<string, string> outList = new Dictionary<string, string>();
			var mapUserNumber = string.Empty;
			using (BinaryReader b = new BinaryReader(
				File.Open(Path.Combine(path, "ARCHIVE\\USER\\archive.dir"),
				FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				string readValue = string.Empty;
				byte[] clusterValue = b.ReadBytes(430);
				while (clusterValue.Length != 0)
				{
					try
					{
						var byteArray = clusterValue;
						byte[] usernamebytes = new byte[100];

						readValue = System.Text.Encoding.GetEncoding(
								850).GetString(clusterValue);

						var tmp2 = readValue;

						// Trims the record text to start two characters before its first backslash
						// and drops its last 10 characters. The user number is then the text after
						// user\ up to the next NUL. A record without a backslash throws here.
						var firstBackSlash = readValue.IndexOf("\\");
						readValue = readValue.Remove(0, firstBackSlash - 2);
						readValue = readValue.Remove(readValue.Length - 10, 10);

						mapUserNumber = readValue.Substring(
							readValue.ToLower().IndexOf("user\\") + 5,
						readValue.IndexOf("\0", readValue.ToLower().IndexOf(
							"user")) - readValue.ToLower().IndexOf("user\\") - 5);

						// Records carrying the all-zero number are skipped without adding an
						// entry.
						if (mapUserNumber == "00000000")
						{
							clusterValue = b.ReadBytes(430);
							continue;
						}

						//username

						int arraypos = 0;
						// Copies bytes from offset 114 up to and including the first 0x00, leaving
						// out 0x1a bytes, into a 100-byte buffer. A longer run overflows the
						// buffer, throws, and the record is dropped.
						for (int i = 114; i < byteArray.Length - 1; i++)
						{
							if (byteArray.ElementAt(i) != 0x1a)
							{
								usernamebytes.SetValue(byteArray.ElementAt(i), arraypos);

								arraypos++;

								if (byteArray.ElementAt(i) == 0x00)
								{
									break;
								}
							}
						}
						// The decoded name keeps letters, digits, whitespace and control
						// characters, and drops NULs and punctuation.
						var username2 = new string(System.Text.Encoding.GetEncoding(
							850).GetString(usernamebytes).Where(item =>
						{
							if (item == 0)
							{
								return false;
							}
							if (Char.IsLetterOrDigit(item) || char.IsWhiteSpace(item) ||
								char.IsControl(item))
							{
								return true;
							}

							return false;
						}).ToArray());

						log4.Debug("username line " + username2);

						//firma fallback

						if (string.IsNullOrEmpty(username2))
						{
							firstBackSlash = readValue.IndexOf("\\");
							readValue = readValue.Remove(0, firstBackSlash - 2);

							readValue = readValue.Remove(readValue.Length - 10, 10);

							readValue = new string(readValue.Where(item =>
							{
								if (Char.IsLetterOrDigit(item) || char.IsWhiteSpace(item))
								{
									return true;
								}

								return false;
							}).ToArray());


							var countdigit = 0;
							foreach (char c in readValue)
							{
								countdigit++;
								Char.IsDigit(c);
							}

							tmp2 = tmp2.Substring(84, 200);

							firstBackSlash = tmp2.IndexOf("&");
							tmp2 = tmp2.Remove(firstBackSlash);
							tmp2 = new string(tmp2.Where(item =>
							{
								if (Char.IsLetterOrDigit(item) || char.IsWhiteSpace(item))
								{
									return true;
								}

								return false;
							}).ToArray());

							countdigit = 0;
							foreach (char c in tmp2)
							{
								countdigit++;
								Char.IsDigit(c);
							}

							username2 = tmp2;
						}

						outList.Add(mapUserNumber, username2);

					}
					catch (Exception)
					{
						clusterValue = b.ReadBytes(430);

					}
					clusterValue = b.ReadBytes(430);
				}

			}
			return outList;
		}




		/// <summary>
		/// Returns the trimmed text between the first and second = on the last line containing
		/// UserName= in path\Archive.ini that has a non-empty value there. Read errors are ignored.
		/// An empty result falls back to the name of path's parent directory; for ...\GROUP\0001
		/// this gives GROUP.
		/// </summary>
		private string findUsernameFromIni(string path)
		{
			string outval = string.Empty;
			try
			{
				using (StreamReader streamReader = new StreamReader(
					File.Open(System.IO.Path.Combine(path, "Archive.ini"),
					FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				{
					string line = string.Empty;

					while ((line = streamReader.ReadLine()) != null)
					{
						if (line.Contains("UserName="))
						{
							var splitedline = line.Split(new string[] { "=" },
								StringSplitOptions.None);

							if (!String.IsNullOrEmpty(splitedline[1]))
							{
								// Ticket: 20181011000045: take a trimmed string/username
								outval = splitedline[1].Trim();
							}
						}
					}
				}
			}
			catch (Exception)
			{
				//ignore
			}

			if (string.IsNullOrEmpty(outval))
			{
				var dirsWithoutArch = new DirectoryInfo(path);

				outval = dirsWithoutArch.Parent.Name;
			}

			return outval;
		}

		/// <summary>
		/// Reads Code/strongbox/jobs.dat in 1024-byte blocks. Leading blocks whose first byte is
		/// 0x02 are skipped; from the first other block on, every block yields one candidate name.
		/// </summary>
		private List<string> getJobNames(string pathline)
		{
			List<string> outval = new List<string>();
			using (BinaryReader b = new BinaryReader(
				File.Open(Path.Combine(pathline, "Code/strongbox/jobs.dat"),
				FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				string readValue = string.Empty;
				byte[] clusterValue = b.ReadBytes(1024);

				while (clusterValue.Length != 0)
				{

					if (clusterValue[0] == 0x02)
					{
						clusterValue = b.ReadBytes(1024);
						continue;
					}
					break;

				}




				while (clusterValue.Length != 0)
				{


					//namenszeile!!!
					// 2 bytes weg
					//end per 00
					byte[] usernamebytes = new byte[256];
					// Copies from byte 2 up to and including the first 0x00 into a 256-byte
					// buffer. This copy is outside the try, so a block without 0x00 before byte
					// 258 throws out of the method.
					for (int i = 2; i < clusterValue.Length - 1; i++)
					{
						usernamebytes.SetValue(clusterValue.ElementAt(i), i - 2);

						if (clusterValue.ElementAt(i) == 0x00)
						{
							break;
						}
					}

					try
					{
						readValue = System.Text.Encoding.GetEncoding(850).GetString(usernamebytes);
						// Keeps letters, digits, whitespace, control characters, hyphen and
						// underscore. Only results longer than three characters are added, so the
						// list may be empty.
						readValue = new string(readValue.Where(item =>
						{
							if (item == 0)
							{
								return false;
							}
							if (Char.IsLetterOrDigit(item) || char.IsWhiteSpace(item) 
							|| char.IsControl(item)  || item == '-' || item == '_')
							{
								return true;
							}
							return false;
						}).ToArray());

						if (readValue.Count() > 3)
						{
							outval.Add(readValue);
						}
					}
					catch (Exception)
					{
					}

					clusterValue = b.ReadBytes(1024);
				}

			}
			return outval;
		}

		/// <summary>
		/// Returns -1 when the directory is missing, unreadable or has no file named exactly
		/// archive.dat. Otherwise it adds each such file's length divided by 430, using
		/// whole-number division, to that starting -1.
		/// </summary>
		private double getArchiveCountFromDir(string dir)
		{
			double results = -1;

			try
			{

				if (Directory.Exists(dir))
				{
					DirectoryInfo di = new DirectoryInfo(dir);
					foreach (FileInfo fi in di.GetFiles("*.dat", SearchOption.TopDirectoryOnly))
					{
						//this includes also archive.dir because of pattern
						if (fi.Name == "archive.dat")
						{
							double itemCount = (fi.Length / 430);
							results += itemCount;
						}
					}
				}
			}
			catch (Exception) { }

			return results;
		}

		/// <summary>
		/// Adds the subdirectories of folder that match pattern. While actualDepthLevel is below
		/// maxDepthLevel it recurses into every subdirectory, so 0 and 1 give two levels and 0 and
		/// 0 give one. Errors are logged, and whatever was collected so far is returned.
		/// </summary>
		public List<string> getFolderRecursion(string folder, string pattern,
			int actualDepthLevel, int maxDepthLevel)
		{
			var returnStr = new List<string>();

			try
			{
				returnStr.AddRange(Directory.GetDirectories(folder, pattern, SearchOption.TopDirectoryOnly));

				if (actualDepthLevel < maxDepthLevel)
				{
					foreach (string s in Directory.GetDirectories(folder))
					{
						try
						{
							returnStr.AddRange(
								getFolderRecursion(s, pattern, actualDepthLevel + 1,
								maxDepthLevel));
						}
						catch (Exception ex)
						{
							log4.Debug("---cant read  directory" + s, ex);
						}
					}
				}
			}
			catch (Exception ex)
			{
				log4.Debug("---cant read  folders" + returnStr.ToString(), ex);
			}

			return returnStr;
		}

		/// <summary>
		/// Full-depth listing: matching subdirectories at every level below folder. A denied
		/// directory adds nothing beneath it, other errors are logged, and the partial list is
		/// returned.
		/// </summary>
		public List<string> getFolderRecursion(string folder, string pattern)
		{
			var returnStr = new List<string>();

			try
			{
				returnStr.AddRange(Directory.GetDirectories(folder, pattern, SearchOption.TopDirectoryOnly));

				foreach (string s in Directory.GetDirectories(folder))
				{

					returnStr.AddRange(getFolderRecursion(s, pattern));
				}

			}
			catch (UnauthorizedAccessException)
			{
				//occ: Your attempted read or write operation on a file system object
				//     has been denied.
			}
			catch (Exception ex)
			{
				log4.Error("Tobit David, getFolderRecursion", ex);
			}

			return returnStr;
		}

		/// <summary>
		/// Normally returns one level of subdirectories. The fallback branches run the full-depth
		/// listing and store it in bufferedDir9000List, with the time recorded in lastDir9000Scan.
		/// </summary>
		private List<string> getArchivesDir(string dir)
		{
			List<string> folders = null;

			try
			{
				folders = getFolderRecursion(dir, "*", 0, 0);

			}
			catch (UnauthorizedAccessException)
			{
				log4.Debug("Trying recursion in over 9000 check");
				if ((DateTime.Now - lastDir9000Scan) > TimeSpan.FromDays(1))
				{
					try
					{
						folders = getFolderRecursion(dir, "*");
						lastDir9000Scan = DateTime.Now;
						bufferedDir9000List = folders;
					}
					catch (Exception e2)
					{
						log4.Debug("Recursion didnt work either. ");
						throw e2;
					}

				}
				else
				{
					folders = bufferedDir9000List;
				}
			}
			catch (Exception e)
			{
				log4.Debug("Something different in archive check happened: ", e);
				try
				{
					folders = getFolderRecursion(dir, "*");
					lastDir9000Scan = DateTime.Now;
					bufferedDir9000List = folders;
				}
				catch (Exception e2)
				{
					log4.Debug("Recursion didnt work either. ");
					throw e2;
				}
			}

			return folders;
		}



		private bool hasArchiveOver5000(System.IO.FileInfo file)
		{
			double itemCount = -1;

			try
			{
				if (file.Name == "archive.dat")
				{
					itemCount = (file.Length / 430);
				}
			}
			catch (Exception) { }

			if (itemCount >= 5000)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// True when the registry root path is non-empty; any exception counts as not installed.
		/// </summary>
		public bool isInstalled()
		{
			bool isInstalled = false;

			try
			{
				if (getPathOfDavid() != string.Empty)
				{
					isInstalled = true;
				}
			}
			catch (Exception) { }

			return isInstalled;
		}

		/// <summary>
		/// Reads RootDirectory under Wow6432Node when OSTools.getArchitecture reports 64, and from
		/// the plain key otherwise. A missing key makes Registry.GetValue return null, ToString
		/// then throws, and the catch leaves the empty string.
		/// </summary>
		private String getPathOfDavid()
		{
			string result = string.Empty;

			try
			{
				if (OSTools.getArchitecture() == 64)
				{
					log4.Debug("Tobit 64 bit");
					result = Registry.GetValue(
						@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Tobit\David", "RootDirectory",
						"").ToString();
				}
				else
				{
					log4.Debug("Tobit 32 bit");
					result = Registry.GetValue(
						@"HKEY_LOCAL_MACHINE\SOFTWARE\Tobit\David", "RootDirectory", "").ToString();
				}
				log4.Error("TobitPath: " + result);
			}




			catch (Exception e)
			{
				log4.Error("Tobit Path Access exception", e);
			}

			return result;
		}

		/// <summary>
		/// Returns the ProductVersion of Code\sl.exe under the root. The result is empty when there
		/// is no root path or the file cannot be read.
		/// </summary>
		private String getTobitVersion()
		{
			String version2use = string.Empty;

			try
			{
				string pathline = getPathOfDavid();
				if (pathline != string.Empty)
				{
					System.Diagnostics.FileVersionInfo myFileVersionInfo =
						System.Diagnostics.FileVersionInfo.GetVersionInfo(
						System.IO.Path.Combine(pathline, @"Code\sl.exe"));
					version2use = myFileVersionInfo.ProductVersion;
				}
			}
			catch (Exception e)
			{
				log4.Error("TobitDavid, getVersion", e);
			}

			return version2use;
		}



		/// <summary>
		/// Collects file paths, not directory paths, that match pattern in folder and all its
		/// subfolders. A denied folder adds nothing, while any other exception propagates to the
		/// caller.
		/// </summary>
		public List<string> getUserFileListRecursion(string folder, string pattern)
		{
			var returnStr = new List<string>();

			try
			{

				returnStr.AddRange(Directory.GetFiles(folder, pattern, SearchOption.TopDirectoryOnly));


				foreach (string s in Directory.GetDirectories(folder))
				{

					returnStr.AddRange(getUserFileListRecursion(s, pattern));
				}



			}
			catch (UnauthorizedAccessException)
			{
				//occ: Your attempted read or write operation on a file system object
				//     has been denied.
			}
			return returnStr;
		}



		/// <summary>
		/// Splits on the separator and drops empty pieces without trimming the rest. For example,
		/// "a|,||,|b" gives a and b, "a" gives just a, and null or empty gives an empty list.
		/// </summary>
		public List<string> parseRemoteList(string rawStringFromOCC)
		{
			string[] array = new string[] { };

			if (!String.IsNullOrEmpty(rawStringFromOCC))
			{
				if (rawStringFromOCC.Contains(SPLIT_STRING))
				{
					array = rawStringFromOCC.Split(new string[] { SPLIT_STRING },
						StringSplitOptions.RemoveEmptyEntries);
				}
				else
				{
					array = new string[] { rawStringFromOCC };
				}
			}


			return new List<string>(array);
		}

		/// <summary>
		/// user map
		/// </summary>
		private Dictionary<string, string> userList = new Dictionary<string, string>();
		/// <summary>
		/// Output budget for user entries in the report; it is reset to 50 before each user
		/// listing.
		/// </summary>
		private int occMaxOutput = 50;

		/// <summary>
		/// Maps each direct subdirectory of ARCHIVE\USER to a display name. The key is the parent's
		/// text form, a slash and the directory name. The value comes first from getRealUserNames
		/// for the directory name, then from archive.ini in the directory or its out subfolder, and
		/// otherwise is the key itself. A missing user index file returns an empty map.
		/// </summary>
		public Dictionary<string, string> getUserList()
		{
			Dictionary<string, string> retVal = new Dictionary<string, string>();

			try
			{
				string pathline = getPathOfDavid();

				string userPath = string.Empty;
				var realNamesList = getRealUserNames(pathline);


				userPath = Path.Combine(pathline, "ARCHIVE\\USER");
				var folders = getFolderRecursion(userPath, "*", 0, 0);

				foreach (string userDir in folders)
				{
					try
					{
						DirectoryInfo archiveDirName = new DirectoryInfo(userDir);
						string userName = archiveDirName.Parent?.ToString() + "/" +
							archiveDirName.Name;

						string userFromIni = string.Empty;

						if (File.Exists(userDir + "\\Archive.ini"))
						{
							userFromIni = findUsernameFromIni(userDir);
						}
						else if (File.Exists(userDir + "\\out\\Archive.ini"))
						{
							userFromIni = findUsernameFromIni(userDir + "\\out");
						}

						var usrNameDn = string.Empty;

						if (realNamesList.ContainsKey(archiveDirName.Name))
						{
							realNamesList.TryGetValue(archiveDirName.Name, out usrNameDn);
						}

						if (!String.IsNullOrEmpty(usrNameDn))
						{
							if (!retVal.ContainsKey(usrNameDn))
							{
								retVal.Add(userName, usrNameDn);
							}
						}
						else if (!String.IsNullOrEmpty(userFromIni))
						{
							if (!retVal.ContainsKey(userFromIni))
							{
								retVal.Add(userName, userFromIni);
							}
						}
						else
						{
							if (!retVal.ContainsKey(userFromIni))
							{
								retVal.Add(userName, userName);
							}
						}


					}
					catch (Exception ex)
					{
						// A failure for one directory, such as a repeated key on Add, is logged
						// and the loop moves on without adding it.
						log4.Debug("Could not open directory: " + userDir + " ", ex);

						DirectoryInfo archiveDirName = new DirectoryInfo(userDir);
						string userName = archiveDirName.Parent?.ToString() + "/" +
							archiveDirName.Name;

						string userFromIni = findUsernameFromIni(pathline);
						log4.Debug("username " + userName + " iniUser " + userFromIni);

					}
				}//end foreach folder

			}
			catch (Exception ex)
			{
				log4.Debug("Could not generate userlist! ", ex);
			}

			return retVal;
		}
	}
}
