/*
 * Detects changes to user accounts between runs and reports them in a Result. getUserChanges lists
 * the current accounts into globalUserlist, either through Active Directory (AccountManagement) or
 * by parsing `net user` console output. It then loads a JSON snapshot saved on an earlier run.
 * With no snapshot it writes one and reports that monitoring has started; otherwise findNewUsers,
 * findDeletedUsers and passwordChanged compare the two lists, and each finding becomes a Result
 * value plus a line in a text summary. The comparison methods read globalUserlist, so they only
 * work after getUserChanges has filled it, and getUserChanges itself only writes a snapshot when
 * none exists.
 */
namespace QuaneVex.Agents.UserChangesAgent
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.DirectoryServices;
	using System.DirectoryServices.AccountManagement;
	using System.DirectoryServices.ActiveDirectory;
	using System.IO;
	using System.Linq;
	using System.Management;
	using System.Net;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using QuaneVex.Agents.ActiveDirectoryGroupChangeAgent;
	using QuaneVex.Agents.Helpers.OCC;
	using QuaneVex.DataTypes.Agents;
	using QuaneVex.Utilities;

	using log4net;

	using Newtonsoft.Json;

    public class UserChangesFuncs
    {
		#region Fields

		/// <summary>
		/// Number of attempts callNetUser makes. The loop stops once its failure counter reaches
		/// this value, so with 2 a failing `net` call is tried twice, with a 25-second pause after
		/// each failure.
		/// </summary>
		private const int RETRIES = 2;

		/// <summary>
		/// Older single-file snapshot location; deleteLegacyStuff removes it before a new snapshot
		/// is saved.
		/// </summary>
		private string legacyFile = PathTools.getDataFolder() + "\\UserChanges\\userlist.dat";

		private static readonly ILog log4 = LogManager.GetLogger(typeof(UserChangesAgent));

		private string saveFolder = PathTools.getDataFolder() + "\\UserChanges";

		/// <summary>
		/// Per-monitor snapshot path, rebuilt from the guid at the start of every getUserChanges
		/// call before anything is read.
		/// </summary>
		private string savePath;

		/// <summary>
		/// Text summary built during one getUserChanges call and copied into Result.Message at the
		/// end; it is reset at the start of each call.
		/// </summary>
		private StringBuilder oldMessage;

		/// <summary>
		/// Current account list from the latest createUserList call made by getUserChanges;
		/// findNewUsers, findDeletedUsers and passwordChanged all compare against it, so it must be
		/// set first.
		/// </summary>
		private List<UserListEntry> globalUserlist;

		/// <summary>
		/// Substrings, not whole names: any account whose name contains one of these is dropped by
		/// both enumeration paths.
		/// </summary>
		private List<string> userExcludeList = new List<string>() { "HealthMailbox", "extest_", "DefaultAccount" };

		#endregion

		#region Methods

		/// <summary>
		/// Runs one check and returns the same Result it was given, with State, values and Message
		/// filled in. A failure while building the current list stops all later stages. A failure
		/// inside a single comparison only empties that comparison's list and is logged. The guid
		/// selects the snapshot file, so separate monitors keep separate baselines.
		/// </summary>
		public Result getUserChanges(Result result, bool checkAddedUsers, bool ignoreDisabledUsers, 
			string userGeneratedExcludeList, bool ignorePasswordChange, string userMode, string ignoringUser, string guid)
		{
			this.savePath = PathTools.getDataFolder() + "\\UserChanges\\userlist-" + guid + ".dat";
			log4.Debug(this.savePath);
			bool reinitUserlist = false;
			bool anyChange = false;
			List<UserListEntry> oldUserlist = null;
			var newUserChanges = new List<UserListEntry>();
			var deletedUsers = new List<UserListEntry>();
			var changedPasswordUser = new List<UserListEntry>();

			this.oldMessage = new StringBuilder();
			try
			{
				this.oldMessage.AppendLine("User Changes Overview");
				this.oldMessage.AppendLine("--------------------------------");
				// State starts Ok, and each later stage runs only while it is still Ok; failures
				// and non-ignored changes set it to Error.
				result.State = ResultState.Ok;

				// we are using the globally stored list to avoid multiple network stack exceptions (specifically NE_DUP_NAME) when multiple simultanious queries are done
				this.globalUserlist = this.createUserList(userMode);
			}
			catch (PrincipalServerDownException pex)
			{
				// PrincipalServerDownException comes from the AD path when the domain cannot be
				// reached, so it is reported under its own key, separate from other init failures.
				log4.Debug("#1 Error creating userlist: " + pex.Message, pex);
				this.oldMessage.AppendLine("--ERROR: Could not create userlist. API is not available.");
				result.addValue("connectionError", new ResultValue(ResultState.Error));
				result.State = ResultState.Error;
			}
			catch (Exception ex)
			{
				log4.Debug("#1 Error creating userlist: " + ex.Message, ex);
				this.oldMessage.AppendLine("--ERROR: Unknown error creating userlist. Please check if LDAP is available.");
				result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
				result.State = ResultState.Error;
			}

			if (result.State == ResultState.Ok)
			{
				// check if there is an old userList
				try
				{
					// A missing or unreadable snapshot leaves oldUserlist null, which is handled
					// below as a first run.
					if (File.Exists(this.savePath))
					{
						log4.Debug("Old userlist found in " + this.savePath);
						try
						{
							// The timestamps are only logged; a failure to read them is ignored.
							log4.Debug("File Createdate: " + File.GetCreationTime(this.savePath) + "; last write access: " + File.GetLastWriteTime(this.savePath));
						}
						catch
						{
						}
						oldUserlist = this.loadListJSON(this.savePath);
					}
				}
				catch (Exception ex)
				{
					log4.Debug("#2 Unknown Error occured while loading old list.");
					log4.Debug("More information according this error: " + Environment.NewLine + ex.Message, ex);
					oldUserlist = null;
				}

				try
				{
					if (oldUserlist != null)
					{
						// we compare the users
						if (checkAddedUsers)
						{
							try
							{
								// New-user detection runs only when checkAddedUsers is set;
								// otherwise newUserChanges stays empty and no new-user section is
								// written.
								newUserChanges = this.findNewUsers(oldUserlist);
							}
							catch (Exception ex)
							{
								newUserChanges = new List<UserListEntry>();
								log4.Debug("Error while getting new users: ", ex);
							}
						}

						try
						{
							deletedUsers = this.findDeletedUsers(oldUserlist);
						}
						catch (Exception ex)
						{
							deletedUsers = new List<UserListEntry>();
							log4.Debug("Error while getting deleted users: ", ex);
						}

						try
						{
							changedPasswordUser = this.passwordChanged(oldUserlist, ignoreDisabledUsers);
						}
						catch (Exception ex)
						{
							changedPasswordUser = new List<UserListEntry>();
							log4.Debug("Error while getting changed passwords:", ex);
						}
					}
					else
					{
						log4.Debug("No userlist in " + this.savePath + " found");
						this.oldMessage.AppendLine("Monitoring started");
						result.addValue("monStarted", new ResultValue(ResultState.Ok));
						// On a first run every current account counts as new. reinitUserlist then
						// skips the reporting block, so nothing is flagged yet.
						newUserChanges = this.globalUserlist;

						// saveListJSON lists the accounts a second time rather than writing
						// globalUserlist.
						this.saveListJSON(true, userMode, guid);
						reinitUserlist = true;
					}
				}
				catch (Exception ex)
				{
					log4.Debug("#4 Exception: " + ex.Message, ex);
					result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
					result.State = ResultState.Error;
				}

				if (result.State == ResultState.Ok && !reinitUserlist)
				{
					// Starts with the user-supplied ignore list. When ignoreDisabledUsers is set,
					// disabled accounts found below are appended, and the whole list is reported
					// as ignUser if any change is detected.
					List<string> ignoredUserList = OCCRemoteListParser.parseRemoteList(ignoringUser);
					try
					{
						// parse the results for create
						log4.Debug("newUsers.Count: " + newUserChanges.Count);
						log4.Debug("changedPasswordUser.Count: " + changedPasswordUser.Count);
						log4.Debug("deletedUsers.Count: " + deletedUsers.Count);

						if (checkAddedUsers)
						{
							this.oldMessage.AppendLine();
							this.oldMessage.AppendLine("Checking for new users: ");
							if (newUserChanges.Count > 0)
							{
								int newUserInError = 0;
								ResultValue userList = new ResultValue(ResultState.Error);
								foreach (UserListEntry userEntry in newUserChanges)
								{
									// Under ignoreDisabledUsers a disabled account is never
									// reported as a change. It is only recorded once in the
									// ignored list, because of the Contains check.
									if (ignoreDisabledUsers && !userEntry.Enabled)
									{
										if (!ignoredUserList.Contains(userEntry.Username))
										{
											ignoredUserList.Add(userEntry.Username);
										}
									}
									else
									{
										// Ignore matching compares Username with List.Contains,
										// which is an exact, case-sensitive string comparison.
										if (!ignoredUserList.Contains(userEntry.Username))
										{
											anyChange = true;
											newUserInError++;
											ResultValue singleUser = new ResultValue(ResultState.Error);
											this.oldMessage.Append(userEntry.Username);
											if (!string.IsNullOrEmpty(userEntry.SamAccountName))
											{
												singleUser.addValue("userName", userEntry.Username);
											}
											else
											{
												singleUser.addValue("userName", " ");
											}

											// An empty account name is sent as a single space
											// rather than an empty string.
											if (!string.IsNullOrEmpty(userEntry.SamAccountName))
											{
												singleUser.addValue("samAccountName", userEntry.SamAccountName);
											}
											else
											{
												singleUser.addValue("samAccountName", " ");
											}
											singleUser.addValue("enabled", userEntry.Enabled.ToString());
											singleUser.addValue("lastChanged", userEntry.LastChanged.ToLocalTime());

											userList.addValue("items", singleUser);
										}
									}
								}

								// Only entries that are not ignored are counted. If every new
								// account was ignored, neither newUsers nor noNewUsers is added.
								if (newUserInError > 0)
								{
									result.addValue("newUsers", userList);
									result.State = ResultState.Error;
									this.oldMessage.AppendLine("--ERROR: " + newUserInError + " new users");
								}
							}
							else
							{
								this.oldMessage.AppendLine("--OK: No new users");
								ResultValue noNewUsers = new ResultValue(ResultState.Ok);
								result.addValue("noNewUsers", noNewUsers);
							}
						}
						this.oldMessage.AppendLine();
						this.oldMessage.AppendLine("Checking for deleted users: ");
						if (deletedUsers.Count > 0)
						{
							int deletedUserInError = 0;
							ResultValue userList = new ResultValue(ResultState.Error);
							foreach (UserListEntry userEntry in deletedUsers)
							{
								// Deleted entries come from the old snapshot, so their Enabled and
								// LastChanged values are the ones saved on the earlier run.
								if (ignoreDisabledUsers && !userEntry.Enabled)
								{
									if (!ignoredUserList.Contains(userEntry.Username))
									{
										ignoredUserList.Add(userEntry.Username);
									}
								}
								else
								{
									if (!ignoredUserList.Contains(userEntry.Username))
									{
										anyChange = true;
										deletedUserInError++;
										ResultValue singleUser = new ResultValue(ResultState.Error);
										this.oldMessage.Append(userEntry.Username);
										singleUser.addValue("userName", userEntry.Username);
										singleUser.addValue("enabled", userEntry.Enabled.ToString());
										singleUser.addValue("lastChanged", userEntry.LastChanged.ToLocalTime());
										if (string.IsNullOrEmpty(userEntry.SamAccountName))
										{
											singleUser.addValue("samAccountName", " ");
										}
										else
										{
											singleUser.addValue("samAccountName", userEntry.SamAccountName);
										}
										userList.addValue("items", singleUser);
									}
								}
							}

							if (deletedUserInError > 0)
							{
								result.addValue("deletedUsers", userList);
								result.State = ResultState.Error;
								this.oldMessage.AppendLine("--ERROR: " + deletedUserInError + " deleted users");
							}
						}
						else
						{
							this.oldMessage.AppendLine("--OK: No deleted users");
							ResultValue delChangeOK = new ResultValue(ResultState.Ok);
							result.addValue("noDelChange", delChangeOK);
						}

						this.oldMessage.AppendLine();
						this.oldMessage.AppendLine("Checking for password changes: ");
						if (changedPasswordUser.Count > 0)
						{
							int passwordChange = 0;
							ResultValue passwordResult = null;
							// ignorePasswordChange turns both the container and each item into
							// Info, and further down it keeps result.State from being set to
							// Error; the changes are still listed.
							if (ignorePasswordChange)
							{
								passwordResult = new ResultValue(ResultState.Info);
							}
							else
							{
								passwordResult = new ResultValue(ResultState.Error);
							}

							foreach (UserListEntry userEntry in changedPasswordUser)
							{
								if (ignoreDisabledUsers && !userEntry.Enabled)
								{
									if (!ignoredUserList.Contains(userEntry.Username))
									{
										ignoredUserList.Add(userEntry.Username);
									}
								}
								else
								{
									if (!ignoredUserList.Contains(userEntry.Username))
									{
										anyChange = true;
										// Unlike the other sections, each password change gets its
										// own line showing the new set time.
										this.oldMessage.AppendLine(userEntry.Username + " (" + userEntry.LastChanged.ToLocalTime() + ")");
										passwordChange++;
										ResultValue singleUser = null;
										if (ignorePasswordChange)
										{
											singleUser = new ResultValue(ResultState.Info);
										}
										else
										{
											singleUser = new ResultValue(ResultState.Error);
										}
										singleUser.addValue("userName", userEntry.Username);
										if (string.IsNullOrEmpty(userEntry.SamAccountName))
										{
											singleUser.addValue("samAccountName", " ");
										}
										else
										{
											singleUser.addValue("samAccountName", userEntry.SamAccountName);
										}
										singleUser.addValue("enabled", userEntry.Enabled.ToString());
										singleUser.addValue("lastChange", userEntry.LastChanged.ToLocalTime().ToString());
										passwordResult.addValue("items", singleUser);
									}
								}
							}

							if (passwordChange > 0)
							{
								if (ignorePasswordChange)
								{
									this.oldMessage.AppendLine("--INFO: " + passwordChange + " users changed passwords");
								}
								else
								{
									result.State = ResultState.Error;
									this.oldMessage.AppendLine("--ERROR: " + passwordChange + " users changed passwords");
								}

								result.addValue("changedPassword", passwordResult);
							}
						}
						else
						{
							this.oldMessage.AppendLine("--OK: No changed passwords");
							ResultValue noPwChangeRes = new ResultValue(ResultState.Ok);
							result.addValue("noPwChange", noPwChangeRes);
						}

						// anyChange is only set by entries that were actually reported, including
						// password changes shown only as Info.
						if (anyChange)
						{
							// ignoredUserList also holds the user-supplied entries, so
							// changeDetectedIgn is chosen whenever that list is non-empty, even if
							// none of its names matched a change.
							if (ignoredUserList.Count > 0)
							{
								result.addValue("changeDetectedIgn", new ResultValue(ResultState.Info));
								this.oldMessage.AppendLine("Info: Changes detected. Some of these changes are ignored due to the agent settings.");
								ResultValue ignVal = new ResultValue(ResultState.Info);
								ignoredUserList.ForEach(item => ignVal.addValue("user", item));
								result.addValue("ignUser", ignVal);
							}
							else
							{
								result.addValue("changeDetected", new ResultValue(ResultState.Info));
								this.oldMessage.AppendLine("Info: Changes detected.");
							}
							// getUserChanges never overwrites an existing snapshot, so the same
							// changes are reported again on every run until the list is rebuilt.
							this.oldMessage.AppendLine("To accept the changes please select the \"reinit the user list\" setting in the preferences.");
						}
					}
					catch (Exception ex)
					{
						log4.Debug("#5 Exception: " + ex.Message, ex);
						result.addValue("unknowniniterr", new ResultValue(ResultState.Error));
						result.State = ResultState.Error;
					}
				}
			}
			// The message is set on every path, including early failures, so it always holds at
			// least the heading.
			result.Message = this.oldMessage.ToString();
			return result;
		}

		#region Legacy Code

		/// <summary>
		/// Chooses where the accounts come from. In "Auto-DC" mode AD is used only when this
		/// machine is a domain controller, and `net user` otherwise. In any other mode AD is used
		/// whenever a domain name was found. Example: a domain member that is not a DC gets the AD
		/// list in other modes but the CLI list in "Auto-DC" mode.
		/// </summary>
		public List<UserListEntry> createUserList(string userMode)
		{
			string searchDomain = this.getMyDomain();

			List<UserListEntry> changedUserList = null;
			if (userMode == "Auto-DC")
			{
				// isADCCheck calls Domain.GetCurrentDomain, which throws on a machine outside a
				// domain. The exception is not caught here and goes to the caller.
				bool isADC = this.isADCCheck();
				if (isADC)
				{
					log4.Debug("Domain found");
					changedUserList = this.createUserListAD(searchDomain);
				}
				else
				{
					log4.Debug("Using command line");
					changedUserList = this.createUserListCLI();
				}
			}
			else if (string.IsNullOrEmpty(searchDomain))
			{
				log4.Debug("Using command line");
				changedUserList = this.createUserListCLI();
			}
			else
			{
				log4.Debug("Domain found");
				changedUserList = this.createUserListAD(searchDomain);
			}

			return changedUserList;
		}

		/// <summary>
		/// Reads `net user` output in two passes. The bare listing gives account names laid out in
		/// fixed-width columns. A second `net user` call for each account then fills in its
		/// details. Header, separator and trailer lines are recognised by fixed English or German
		/// text.
		/// </summary>
		public List<UserListEntry> createUserListCLI()
		{
			string result = null;

			string line;

			List<string> userListInit = new List<string>();
			List<UserListEntry> currentUserlist = new List<UserListEntry>();
			result = this.callNetUser(" user");

			using (StringReader reader = new StringReader(result))
			{
				while ((line = reader.ReadLine()) != null)
				{
					if (!string.IsNullOrEmpty(line))
					{
						if (!line.Contains("--------------") &&
							!line.Contains("Der Befehl") &&
							!line.Contains("The command") &&
							!line.Contains("Benutzerkonten") &&
							!line.Contains("User accounts"))
						{
							// Columns start at offsets 0, 25 and 50. Each piece is trimmed below,
							// so padding disappears and empty slots are skipped.
							string[] columns = new string[3];
							columns[0] = line.Substring(0, 25);
							if (line.Length > 25)
							{
								columns[1] = line.Substring(25, 25);
								if (line.Length > 50)
								{
									columns[2] = line.Substring(50, 25);
								}
							}

							foreach (string column in columns)
							{
								if (!string.IsNullOrEmpty(column))
								{
									try
									{
										string username = column.Trim();
										if (!string.IsNullOrEmpty(username))
										{
											bool ignoreIt = false;
											// Exclusion is a substring match, so "extest_" drops
											// every name that contains it.
											foreach (string single in this.userExcludeList)
											{
												if (username.Contains(single))
												{
													ignoreIt = true;
												}
											}
											if (!ignoreIt)
											{
												log4.Debug("Adding user " + username);
												userListInit.Add(username);
											}
										}
									}
									catch (Exception ex)
									{
										log4.Debug("probably empty user in line: ->|" + line + "|<-", ex);
									}
								}
							}
						}
					}
				}
			}

			// Sorting only sets the order of the detail calls and therefore of the returned list.
			userListInit.Sort();

			foreach (string username in userListInit)
			{
				if (!string.IsNullOrEmpty(username))
				{
					// The name is quoted so that an account name with spaces stays a single
					// argument.
					result = this.callNetUser(" user \"" + username + "\"");
					UserListEntry ule = new UserListEntry();
					DateTime passwordLastChanged = new DateTime();
					StringBuilder shownUsers = new StringBuilder();

					log4.Debug("Returned response buffer call net user " + result);
					using (StringReader reader = new StringReader(result))
					{
						while ((line = reader.ReadLine()) != null)
						{
							if (line.Contains("User name") || line.Contains("Benutzername"))
							{
								// Each detail line has the form "label<spaces>value", and the
								// value is taken after the last double space. Example: for
								// "Account active               Yes", LastIndexOf("  ")+1 lands on
								// the final space and Substring(1) drops it, leaving "Yes".
								line = line.Substring(line.LastIndexOf("  ") + 1);
								line = line.Substring(1);
								shownUsers.AppendLine(line);
								ule.SamAccountName = line;
							}

							if (line.Contains("Account active") || line.Contains("Konto aktiv"))
							{
								line = line.Substring(line.LastIndexOf("  ") + 1);
								line = line.Substring(1);
								shownUsers.AppendLine(line);
								// Only the exact words "Yes" or "Ja" mark the account enabled; any
								// other value counts as disabled.
								if (line.Equals("Ja") || line.Equals("Yes"))
								{
									ule.Enabled = true;
								}
								else
								{
									ule.Enabled = false;
								}
							}

							if (line.Contains("Password last set") || line.Contains("Letztes Setzen des Kennworts"))
							{
								line = line.Substring(line.LastIndexOf("  ") + 1);
								line = line.Substring(1);
								log4.Debug("the password line " + line);
								// If the date cannot be parsed, for example "Never", TryParse
								// leaves DateTime.MinValue, which passwordChanged later excludes.
								DateTime.TryParse(line, out passwordLastChanged);
								shownUsers.AppendLine(line);
								log4.Debug("the password date " + passwordLastChanged.ToString());
								ule.LastChanged = passwordLastChanged;
							}

							// The full-name value becomes Username. When it is empty, the listed
							// account name is used instead, so Username can hold either a display
							// name or an account name.
							if (line.Contains("Vollst") || line.Contains("Full Name"))
							{
								line = line.Substring(line.LastIndexOf("  ") + 1);
								line = line.Substring(1);
								shownUsers.AppendLine(line);
								if (string.IsNullOrEmpty(line))
								{
									ule.Username = username;
								}
								else
								{
									ule.Username = line;
								}
							}
						}
					}

					// An entry is added even if none of the labels matched; its fields then keep
					// their default values.
					currentUserlist.Add(ule);
				}
			}

			return currentUserlist;
		}

		/// <summary>
		/// Runs net.exe with the given arguments and returns its standard output, or an empty
		/// string when every attempt failed. Output is decoded with the system OEM code page, the
		/// one console programs write in, so non-ASCII names come through correctly.
		/// </summary>
		public string callNetUser(string username)
		{
			int i = 0;
			string results = string.Empty;
			Encoding myEncoding = Encoding.GetEncoding((int)GetOEMCP());

			ProcessStartInfo psi = new ProcessStartInfo("net");
			psi.CreateNoWindow = true;
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			psi.Arguments = username;
			psi.StandardErrorEncoding = myEncoding;
			psi.StandardOutputEncoding = myEncoding;

			do
			{
				Process pr = null;
				try
				{
					using (pr = new Process())
					{
						pr.StartInfo = psi;

						pr.Start();
						// Standard output is read to the end before waiting, so the child cannot
						// block on a full output pipe. WaitForExit then waits at most 25 seconds,
						// and the output is used either way.
						results = pr.StandardOutput.ReadToEnd();

						pr.WaitForExit(25000);
						// Success leaves the loop at once, so at most RETRIES attempts are made.
						break;
					}
				}
				catch (Exception ex)
				{
					log4.Debug("Error #3: Could not get information with cli, retry...", ex);
					i += 1;
					// After a failure the method sleeps 25 seconds, then tries to kill the process
					// if it is still running and disposes it before the next attempt.
					Thread.Sleep(25000);
					try
					{
						if (pr != null && !pr.HasExited)
						{
							pr.Kill();
						}
					}
					catch (Exception killEx)
					{
						log4.Debug("Could not stop net process", killEx);
					}

					if (pr != null)
					{
						pr.Dispose();
					}
				}
			} while (i < RETRIES);

			return results;
		}

		/// <summary>
		/// Collapses every run of spaces into one; for example, "a   b" becomes "a b".
		/// </summary>
		private string removeBlanks(string text)
		{
			return Regex.Replace(text, @"[ ]+", " ");
		}

		#endregion

		/// <summary>
		/// Lists the user principals of the given domain. The PrincipalSearcher's filter is a
		/// UserPrincipal with Name "*", so results are user principals, which the cast below relies
		/// on. Principals without a display name are skipped. A missing SamAccountName, Enabled or
		/// LastPasswordSet becomes " ", false or DateTime.MinValue.
		/// </summary>
		public List<UserListEntry> createUserListAD(string domainString)
		{
			// create your PrincipalContext
			List<UserListEntry> WebServiceUserList = null;

			using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, domainString))
			{
				// create your user principal
				using (UserPrincipal userPrincipal = new UserPrincipal(pc))
				{
					userPrincipal.Name = "*";
					using (PrincipalSearcher principalSearcher = new PrincipalSearcher())
					{
						principalSearcher.QueryFilter = userPrincipal;

						// perform the search using the specified context
						using (PrincipalSearchResult<Principal> result = principalSearcher.FindAll())
						{
							// Collects display names and password dates for the debug log only.
							StringBuilder sb = new StringBuilder();
							WebServiceUserList = new List<UserListEntry>();
							foreach (Principal p in result.ToList<Principal>())
							{
								using (p)
								{
									if (string.IsNullOrEmpty(p.DisplayName))
									{
										continue;
									}

									sb.Append(p.DisplayName);
									using (UserPrincipal user = (UserPrincipal)p)
									{
										UserListEntry ule = new UserListEntry();
										ule.Username = user.DisplayName;
										if (string.IsNullOrEmpty(user.SamAccountName))
										{
											ule.SamAccountName = " ";
										}
										else
										{
											ule.SamAccountName = user.SamAccountName;
										}

										if (user.Enabled.HasValue)
										{
											ule.Enabled = user.Enabled.Value;
										}
										else
										{
											ule.Enabled = false;
										}

										sb.AppendLine(": " + user.LastPasswordSet.ToString());
										if (user.LastPasswordSet.HasValue)
										{
											ule.LastChanged = user.LastPasswordSet.Value;
										}
										else
										{
											ule.LastChanged = DateTime.MinValue;
										}

										// Names starting with an underscore are left out of the
										// list, as are entries whose display name or account name
										// contains an exclude substring. They still appear in the
										// debug log.
										if (!user.DisplayName.StartsWith("_"))
										{
											bool ignore = false;
											foreach (string single in this.userExcludeList)
											{
												if (user.DisplayName.Contains(single))
												{
													ignore = true;
												}

												if (user.SamAccountName.Contains(single))
												{
													ignore = true;
												}
											}

											if (!ignore)
											{
												WebServiceUserList.Add(ule);
											}
										}
									}
								}
							}

							log4.Debug("raw output " + sb?.ToString());
						}
					}
				}
			}

			return WebServiceUserList;
		}

		#region User Detection

		/// <summary>
		/// Returns the Domain value of the first Win32_ComputerSystem object from WMI. It returns
		/// null when UserDomainTest reports no domain, when the query yields nothing, or when
		/// anything throws. Outside Auto-DC mode, a null result makes createUserList fall back to
		/// `net user`.
		/// </summary>
		private string getMyDomain()
		{
			try
			{
				// workaround, sometimes the activedirectory.getcurrentdomain fails
				// so first check by category if there is any domain possible
				if (UserDomainTest.IsInDomain())
				{
					using (ManagementObjectSearcher searcher =
						new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem"))
					{
						foreach (ManagementObject queryObj in searcher.Get())
						{
							using (queryObj)
							{
								return queryObj["Domain"].ToString();
							}
						}
						return null;
					}
				}

				return null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		#endregion

		#region List Comparison

		/// <summary>
		/// Finds accounts whose password set time differs from the snapshot. Copies of the current
		/// list are filtered first. Guest accounts are removed by their English, German and Spanish
		/// account names, disabled accounts when ignoreDisabledUsers is set, and entries with no
		/// known time (DateTime.MinValue). The rest are joined to the old list on SamAccountName,
		/// so accounts present in only one list are not reported here.
		/// </summary>
		public List<UserListEntry> passwordChanged(List<UserListEntry> oldList, bool ignoreDisabledUsers)
		{
			var jo =
				from gul in this.globalUserlist
				where gul.SamAccountName != "Gast" && gul.SamAccountName != "Guest" && gul.SamAccountName != "Invitado"
				select new UserListEntry
				{
					Username = gul.Username,
					Enabled = gul.Enabled,
					LastChanged = gul.LastChanged,
					SamAccountName = gul.SamAccountName
				};

			List<UserListEntry> newList = jo.ToList();

			if (ignoreDisabledUsers)
			{
				List<UserListEntry> interimList = new List<UserListEntry>();
				foreach (UserListEntry ule in newList)
				{
					if (ule.Enabled)
					{
						interimList.Add(new UserListEntry { Username = ule.Username, Enabled = ule.Enabled, LastChanged = ule.LastChanged, SamAccountName = ule.SamAccountName });
					}
				}

				newList = new List<UserListEntry>(interimList);
			}

			newList = (from cl in newList where cl.LastChanged != DateTime.MinValue select new UserListEntry { Username = cl.Username, Enabled = cl.Enabled, LastChanged = cl.LastChanged, SamAccountName = cl.SamAccountName }).ToList();

			// Times are compared truncated to the minute. 10:15:42 against 10:15:07 counts as
			// unchanged; 10:15:59 against 10:16:00 counts as changed. An account appearing twice
			// in the old list yields one result per matching old entry.
			return (from cl in newList
					join o in oldList on cl.SamAccountName equals o.SamAccountName
					where new DateTime(
						cl.LastChanged.Year, cl.LastChanged.Month, cl.LastChanged.Day, cl.LastChanged.Hour, cl.LastChanged.Minute, 0) != new DateTime(o.LastChanged.Year, o.LastChanged.Month, o.LastChanged.Day, o.LastChanged.Hour, o.LastChanged.Minute, 0)
					select new UserListEntry { Username = cl.Username, Enabled = cl.Enabled, LastChanged = cl.LastChanged, SamAccountName = cl.SamAccountName }).ToList();
		}

		/// <summary>
		/// Returns current entries not found in the snapshot. It uses Except, which relies on
		/// UserListEntry's own equality and also drops duplicates. If the comparison throws, the
		/// whole current list is reported as new.
		/// </summary>
		public List<UserListEntry> findNewUsers(List<UserListEntry> oldUserList)
		{
			List<UserListEntry> newList = new List<UserListEntry>();
			try
			{
				newList = globalUserlist.Except(oldUserList).ToList();
			}
			catch (Exception ex)
			{
				log4.Debug("New users intersect error, there is no overlap in new list and old list, so using the current list as new userlist", ex);
				newList = globalUserlist;
			}
			return newList;
		}

		/// <summary>
		/// Mirrors findNewUsers: returns snapshot entries missing from the current list. On an
		/// exception, every snapshot entry counts as deleted.
		/// </summary>
		public List<UserListEntry> findDeletedUsers(List<UserListEntry> oldUserList)
		{
			List<UserListEntry> newList = new List<UserListEntry>();
			try
			{
				newList = oldUserList.Except(globalUserlist).ToList();
			}
			catch (Exception ex)
			{
				log4.Debug("All old users are deleted, no intersect possible", ex);
				newList = oldUserList;
			}
			return newList;
		}

		#endregion

		#region DC Test

		/// <summary>
		/// Builds this host's fully qualified name from the first label of the DNS host name plus
		/// the current domain name, in lower case. It then looks that name up among the lower-cased
		/// names of the domain's controllers. Example: host "srv01" in domain "corp.local" is
		/// matched as "srv01.corp.local".
		/// </summary>
		public bool isADCCheck()
		{
			Domain domain = Domain.GetCurrentDomain();
			string machineName = string.Format("{0}.{1}", Dns.GetHostName().Split(new char[] { '.' })[0], domain.ToString());
			machineName = machineName.ToLower();

			log4.Debug("This machine: " + machineName);

			List<string> adcList = new List<string>();
			foreach (var controller in domain.DomainControllers)
			{
				string dcName = ((DomainController)controller).Name.ToLower();
				adcList.Add(dcName);
				log4.Debug("DC name: " + dcName);
			}

			return adcList.Contains(machineName);
		}

		#endregion

		#region Loading/Saving

		/// <summary>
		/// Deletes the old single-file snapshot, trying once more after five seconds if it is still
		/// there. Returns true when the file still exists afterwards, so true means the delete did
		/// not succeed. Errors are logged and not rethrown.
		/// </summary>
		public bool deleteLegacyStuff()
		{
			try
			{
				if (File.Exists(this.legacyFile))
				{
					File.Delete(this.legacyFile);
				}

				if (File.Exists(this.legacyFile))
				{
					Thread.Sleep(5000);
					File.Delete(this.legacyFile);
				}
			}
			catch (Exception ex)
			{
				log4.Debug("not critical: Could not delete legacyfile", ex);
			}

			return File.Exists(this.legacyFile);
		}

		/// <summary>
		/// Writes a fresh account list for userMode as indented JSON to userlist-&lt;guid&gt;.dat
		/// under CommonApplicationData\QuaneVex3\UserChanges, creating the folder first if needed.
		/// Any failure is logged and returned as false rather than thrown.
		/// </summary>
		public bool saveListJSON(bool checkAddedUsers, string userMode, string guid)
		{
			try
			{
				this.deleteLegacyStuff();
			}
			catch
			{
			}

			try
			{
				string path = Environment.GetFolderPath(
					Environment.SpecialFolder.CommonApplicationData) + @"\QuaneVex3\UserChanges\userlist-" + guid + ".dat";
				if (!Directory.Exists(Path.GetDirectoryName(path)))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(path));
				}

				string completeJson = JsonConvert.SerializeObject(
					this.createUserList(userMode),
					Newtonsoft.Json.Formatting.Indented);
				log4.Debug("saved following json " + completeJson);
				File.WriteAllText(path, completeJson);
				return true;
			}
			catch (Exception ex)
			{
				log4.Debug("Could not save savefile. ", ex);
				return false;
			}
		}

		/// <summary>
		/// Returns null for a missing, unreadable or unparseable file; getUserChanges treats null
		/// as a first run.
		/// </summary>
		public List<UserListEntry> loadListJSON(string filename)
		{
			List<UserListEntry> userList = null;
			try
			{
				if (File.Exists(filename))
				{
					string completeJson = File.ReadAllText(filename);
					log4.Debug("loaded list json " + completeJson);
					userList = JsonConvert.DeserializeObject<List<UserListEntry>>(completeJson);
				}
			}
			catch (Exception ex)
			{
				log4.Debug("Could not load old file ", ex);
				userList = null;
			}

			return userList;
		}

		#endregion

		#region Legacy WMI

		/// <summary>
		/// kernel32 GetOEMCP returns the OEM code page number, which callNetUser uses to decode
		/// console output.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern uint GetOEMCP();

		#endregion

		#endregion
	}
}
