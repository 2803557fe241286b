/*
 * Checks Active Directory for enabled user or computer accounts that have not logged on within a
 * set number of days, and returns a Result holding per-account values and a text report. The agent
 * class reads the "days", "mode", "alertSec" and "ignoredElements" parameters and passes them to
 * InactiveUsersFuncs.getInactiveTime, whose overloads all lead to one six-argument version. That
 * version resolves the domain and loads accounts through the ActiveDirectory helper, or through
 * the LDAP search in getADFallback when the helper returns nothing. It then sorts each account
 * into inactive, outdated-password or no-date groups. getRemoteData uses the same lookup and
 * fallback to list account names with their enabled flag, and getConfigurations offers a
 * configuration only on a domain controller.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Utilities;
using QuaneVex.Agents.Helpers.Windows;
using static QuaneVex.Agents.Helpers.Windows.ActiveDirectory;
using System.DirectoryServices;

namespace QuaneVex.Agents.InactiveUsersAgent
{
  [AgentAttribute("InactiveUsersAgent", "6F81D44C-B453-4E1C-9F32-B8065EED50D5", true, Author = "Jordan Miller", Version = "1.0.511.0", CreateDate = "13.10.2016", Category = "Network")]
  public class InactiveUsersAgent : GenericAgent
  {
    /// <summary>
    /// Static logger shared by every instance of the agent.
    /// </summary>
    private static readonly ILog log4 = LogManager.GetLogger(typeof(InactiveUsersAgent));
    /// <summary>
    /// InactiveUsersFuncs keeps no per-call state beyond its static logger, so one instance serves
    /// execute and getRemoteData alike.
    /// </summary>
    private InactiveUsersFuncs funcs = new InactiveUsersFuncs();

    /// <summary>
    /// Builds the check result. The defaults are mode "user", 3 days, no password alerting and no
    /// ignored accounts, and each parameter that is present overrides its default.
    /// </summary>
    public override Result execute()
    {
        // getInactiveTime only queries the directory while this result's State is Ok, so the
        // result must reach it without an earlier error.
        Result result = new Result("main", 100, this.Guid);
        string mode = "user";
        int days = 3;
        string ignoredElements = String.Empty;

        try
        {
            if (!isParameterEmpty("days"))
            {
                // On a value that does not parse, int.TryParse sets days to 0 rather than keeping
                // 3. With "days" = "abc", the cutoff becomes the current time, so every enabled
                // account with a logon date counts as inactive.
                int.TryParse(Parameter["days"], out days);
            }

            if (!isParameterEmpty("mode"))
            {
                // The value is used as given. Downstream only an exact, case-sensitive "user"
                // selects users, and any other text selects computers.
                mode = Parameter["mode"];
            }

            bool alertSec = false;

                try
                {
                    // A value that does not parse leaves alertSec false, and the empty catch keeps
                    // a failing parameter lookup from aborting the whole check.
                    if (!isParameterEmpty("alertSec")) { bool.TryParse(Parameter["alertSec"], out alertSec); }
                } catch { }
            try
            {
                if (!isParameterEmpty("ignoredElements"))
                {
                    // The raw list text is parsed later by getInactiveTime. If reading it fails,
                    // the check runs with no ignored accounts.
                    ignoredElements = Parameter["ignoredElements"];
                }
            } catch { }

            // This overload derives the password threshold as twice the inactivity threshold, for
            // example days 30 gives pwdDays 60.
            result = funcs.getInactiveTime(mode, days, alertSec, ignoredElements, result);
        }
        catch (Exception e)
        {
            // getInactiveTime catches its own lookup errors, so this handler mainly covers
            // parameter access and a null mode.
            log4.Error("InactiveUsers action", e);
            result.Message = "An unknown error occured during the initialisation of our InactiveUsers check!";
            result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            result.State = ResultState.Error;
        }

        // The summary value mirrors the final State and is added on both the success and the error
        // path.
        ResultValue summary = new ResultValue(result.State);
        result.addValue("summary", summary);
        return result;
    }

        /// <summary>
        /// Returns an empty list unless the host is detected as a domain controller. A detection
        /// exception also yields an empty list, after it is logged.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> configurations = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                if (DetectFunctions.isDomainController() == true)
                {
                    var ac = new QuaneVex.Agent.AgentConfiguration(AgentType, "Inactive Users ", 5);
                    configurations.Add(ac);
                }
            }
            catch (Exception ex)
            {
                log4.Error("InactiveUsers isInstallable", ex);
            }
            return configurations;
		}

        /// <summary>
        /// Reports true only when "mode" is missing. The other parameters are not consulted.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("mode"))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Lists each account's sAMAccountName mapped to its Enabled flag as text ("True"/"False"),
        /// using the same mode rule and fallback as the check itself.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();
            string mode = "user";
            List<ADObjectListEntry> data = new List<ADObjectListEntry>();
            string domain = NetworkTools.getDomainName();

            if (!isParameterEmpty("mode"))
            {
                mode = Parameter["mode"];
            }

            try
            {
                if (mode.Equals("user"))
                {
                    data = ActiveDirectory.getUsersAD(domain);
				
					// An empty helper result triggers the LDAP fallback. The fallback itself
					// returns an empty list on failure rather than throwing.
					if(data.Count == 0)
					{
						data = funcs.getADFallback(domain, mode);
					}
					
                } else
                {
                    data = ActiveDirectory.getComputersAD(domain);

                    if(data.Count == 0)
					{
						data = funcs.getADFallback(domain, mode);
					}
                }

                // Still empty after the fallback, the reply carries only an error message.
                if (data.Count == 0)
                {
                    remoteData.setError("No objects found!");
                }
                else
                {
                    foreach(ADObjectListEntry singleEntry in data)
                    {
                        remoteData.addValue(singleEntry.SamAccountName, singleEntry.Enabled.ToString());
                    }
                }

            } catch (Exception e)
            {
                log4.Error("Inactive Users RemoteData error while getting " + mode, e);
                // Any exception during lookup is logged and turned into a generic error message
                // instead of being rethrown.
                remoteData.setError("An error has occured while reading the requested information");
            }

            return remoteData;
        }
    }

    /// <summary>
    /// Holds the check logic used by the agent. Its only field is the static logger.
    /// </summary>
    public class InactiveUsersFuncs
    {

        /// <summary>
        /// The logger is keyed to InactiveUsersAgent, so messages from here appear under the
        /// agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(InactiveUsersAgent));

        /// <summary>
        /// Convenience overloads fill in pwdDays as days * 2 and ignoredElements as empty, then
        /// delegate to the six-argument version.
        /// </summary>
        public Result getInactiveTime(string mode, int days, bool alertSec, Result result)
        {
            return getInactiveTime(mode, days, alertSec, days * 2, result);
        }

        public Result getInactiveTime(string mode, int days, bool alertSec, int pwdDays, Result result)
        {
            return getInactiveTime(mode, days, alertSec, pwdDays, String.Empty, result);
        }

        public Result getInactiveTime(string mode, int days, bool alertSec, string ignoredElements, Result result)
        {
            return getInactiveTime(mode, days, alertSec, days*2, ignoredElements, result);
        }

        /// <summary>
        /// Builds the report and result values in one pass. The steps are: parse the ignore list,
        /// resolve the domain, load accounts, classify them, then emit counts, capped listings and
        /// the ignore list.
        /// </summary>
        public Result getInactiveTime(string mode, int days, bool alertSec, int pwdDays, string ignoredElements, Result result)
        {
            StringBuilder sb = new StringBuilder();
            bool checkUser = false;

            // Equals is exact and case-sensitive. A null mode throws here, outside any try block,
            // so the exception reaches the caller.
            if (mode.Equals("user"))
            {
                checkUser = true;
            }
            else
            {
                checkUser = false;
            }

            if (checkUser)
            {
                sb.AppendLine("Inactive Users Agent");
            } else
            {
                sb.AppendLine("Inactive Computers Agent");
            }

            sb.AppendLine("-------------------------------");

            List<string> listOfIgnoredElements = new List<string>();
            StringBuilder ingoredElementLogging = new StringBuilder();

            // Each parsed name becomes a Warning value "ignoredEle" and a line in the trailing
            // report section. On a parse failure the list is reset, but values already added stay
            // in the result.
            if(!String.IsNullOrEmpty(ignoredElements))
            {
                try
                {
                    listOfIgnoredElements = OCCRemoteListParser.parseRemoteList(ignoredElements);
                    ingoredElementLogging.AppendLine("");
                    ingoredElementLogging.AppendLine("Ignored elements: ");
                    ingoredElementLogging.AppendLine("-------------------------------");

                    foreach(string ignoredElement in listOfIgnoredElements)
                    {
                        var ignoredValue = new ResultValue(ResultState.Warning);
                        ignoredValue.addValue("ignoredElement", ignoredElement);

                        ingoredElementLogging.AppendLine("----" + ignoredElement);
                        result.addValue("ignoredEle", ignoredValue);
                    }

                } catch(Exception e)
                {
                    // An empty list means no account is ignored for the rest of the check.
                    listOfIgnoredElements = new List<string>();
                    log4.Debug("Ignore List parsing failure", e);
                }
            }

            try
            {
                string domain = NetworkTools.getDomainName();
                List<ADObjectListEntry> data = new List<ADObjectListEntry>();

                // An empty domain sets State to Error, which makes the State check below skip the
                // directory lookup entirely.
                if (String.IsNullOrEmpty(domain))
                {
                    log4.Debug("Could not resolve domain. ");
                    sb.AppendLine("--ERROR: Could not resolve domain. ");
                    result.addValue("domainErr", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }

                // This also skips the lookup when the caller's result already carried a non-Ok
                // state.
                if (result.State == ResultState.Ok)
                {

                    try
                    {
                        log4.Debug("Getting data for " + mode + ", that means checkUser is set on " + checkUser.ToString());


                        if (checkUser)
                        {

                            data = ActiveDirectory.getUsersAD(domain);

                            if (data.Count == 0)
                            {
                                log4.Debug("Could not determine any objects (user), using fallback... " + mode);
                                // When the helper finds nothing, the fallback runs an LDAP search.
                                // Its entries use DateTime.MinValue for unreadable dates.
                                data = getADFallback(domain, mode);
                            }
                        } else
                        {
                            data = ActiveDirectory.getComputersAD(domain);

                            if (data.Count == 0)
                            {
                                log4.Debug("Could not determine any objects (computers), using fallback... " + mode);
                                data = getADFallback(domain, mode);
                            }
                        }
                    } catch (Exception e)
                    {
                        log4.Debug("No active directory found!", e);
                        // A lookup exception leaves an empty list, which is then reported the same
                        // way as an empty directory, as noADAccessErr.
                        data = new List<ADObjectListEntry>();
                    }

                    if (data.Count > 0)
                    {
                        // Both cutoffs are the current time minus the thresholds, for example days
                        // 30 and pwdDays 60. Days beyond the TimeSpan range, or a cutoff before
                        // DateTime.MinValue, throw and end in the unknownErr handler. A negative
                        // days value puts the cutoff in the future.
                        TimeSpan inactivsince = new TimeSpan(days, 0, 0, 0);
                        TimeSpan inactivsincePwd = new TimeSpan(pwdDays, 0, 0, 0);
                        DateTime checkdate = DateTime.Now.Subtract(inactivsince);
                        DateTime checkdatePwd = DateTime.Now.Subtract(inactivsincePwd);
                        List<ADObjectListEntry> inactiveUsers = new List<ADObjectListEntry>();
                        List<ADObjectListEntry> inactiveUsersPwdOutdated = new List<ADObjectListEntry>();
                        List<ADObjectListEntry> inactiveUsersNoInfoAvailable = new List<ADObjectListEntry>();

                        int amountOfInactiveUsers = 0;
                        int amountOfOutdatedPasswords = 0;
                        int amountOfUsersWithoutInfo = 0;

                        // Accounts without a logon date go to the no-info group whether enabled or
                        // not. Only enabled accounts with a logon at or before the cutoff are
                        // treated as inactive. Ignored accounts are left out of every group.
                        foreach (ADObjectListEntry entry in data)
                        {
                            // DateTime.MinValue is the marker the fallback sets when lastLogon
                            // cannot be read.
                            if (entry.LastLogOn != DateTime.MinValue)   //Login date available?
                            {
                                // The comparison is inclusive, so an account whose last logon
                                // equals the cutoff is counted.
                                if (entry.LastLogOn <= checkdate && entry.Enabled)
                                {
                                    if (!listOfIgnoredElements.Contains(entry.SamAccountName))
                                    {
                                        amountOfInactiveUsers++;
                                        inactiveUsers.Add(entry);
                                    }

                                    // The password age is examined only for inactive enabled
                                    // accounts. A LastChanged of DateTime.MinValue, meaning
                                    // pwdLastSet was unreadable, is at or before any cutoff and
                                    // counts as outdated.
                                    if (entry.LastChanged <= checkdatePwd)
                                    {
                                        if (alertSec && !listOfIgnoredElements.Contains(entry.SamAccountName))
                                        {
                                            amountOfOutdatedPasswords++;
                                            inactiveUsersPwdOutdated.Add(entry);
                                        }
                                    }
                                }
                            } else
                            {
                                if (!listOfIgnoredElements.Contains(entry.SamAccountName))
                                {
                                    amountOfUsersWithoutInfo++;
                                    inactiveUsersNoInfoAvailable.Add(entry);
                                }
                            }
                            
                        }

                        if(checkUser)
                        {
                            sb.AppendLine("Inactive users: " + amountOfInactiveUsers.ToString());
                        } else
                        {
                            sb.AppendLine("Inactive computers: " + amountOfInactiveUsers.ToString());
                        }

                        // The Warning is raised only above 15 accounts, for example 16 inactive
                        // users add tooManyInactiveUsers with amount "16". It is independent of
                        // the 15-entry listing cap below.
                        if (amountOfInactiveUsers > 15)
                        {
                            ResultValue tooManyInactiveUsers = new ResultValue(ResultState.Warning);
                            tooManyInactiveUsers.addValue("amount", amountOfInactiveUsers.ToString());

                            if (checkUser)
                            {
                                result.addValue("tooManyInactiveUsers", tooManyInactiveUsers);
                            } else
                            {
                                result.addValue("tooManyInactiveComp", tooManyInactiveUsers);
                            }
                        }

                        // With bool operands, & gives the same result as &&, so password output
                        // appears only for users with alertSec set.
                        if (alertSec & checkUser)
                        {
                            sb.AppendLine("Outdated passwords: " + amountOfOutdatedPasswords.ToString());

                            if (amountOfOutdatedPasswords > 15)
                            {
                                ResultValue tooManyOutdated = new ResultValue(ResultState.Warning);
                                tooManyOutdated.addValue("amount", amountOfOutdatedPasswords.ToString());
                                result.addValue("tooManyPasswordsUser", tooManyOutdated);
                            }
                        }


                        sb.AppendLine();

                        // Any inactive account makes the whole result Error.
                        if (inactiveUsers.Count > 0)
                        {

                            if(checkUser)
                            {
                                sb.AppendLine("Inactive Users: (since > " + days.ToString() + " days no login)");

                                // At most 15 entries go into the report and result values. The
                                // rest are written only to the debug log.
                                if (inactiveUsers.Count > 15)
                                {
                                    sb.AppendLine("(listing first 15 users)");
                                }
                            } else
                            {
                                sb.AppendLine("Inactive computers: (since > " + days.ToString() + " days no login)");

                                if (inactiveUsers.Count > 15)
                                {
                                    sb.AppendLine("(listing first 15 computers)");
                                }
                            }

                            

                            sb.AppendLine("-------------------------------");
                            result.State = ResultState.Error;

                            int amount = 0;
                            foreach (ADObjectListEntry ie in inactiveUsers)
                            {
                                if (amount < 15)
                                {
                                    ResultValue iu = new ResultValue(ResultState.Error);
                                    iu.addValue("sam", ie.SamAccountName);
                                    iu.addValue("lastlogon", ie.LastLogOn);
                                    iu.addValue("threshold", days.ToString());

                                    if(checkUser)
                                    {
                                        result.addValue("inactiveUser", iu);
                                    } else
                                    {
                                        result.addValue("inactiveComputer", iu);
                                    }

                                    sb.AppendLine("--" + ie.SamAccountName +
                                            ", last log in: " + ie.LastLogOn.ToString());
                                    amount++;
                                }
                                else {
                                    log4.Debug("Just logging: " + ie.SamAccountName + "(" + ie.LastLogOn.ToString() + ")");
                                }
                            }

                            sb.AppendLine();

                            // The password section is built only inside this branch. That loses
                            // nothing, because outdated-password accounts are always a subset of
                            // the inactive ones.
                            if (alertSec & checkUser)
                            {
                                sb.AppendLine("Outdated passwords (>" + pwdDays.ToString() + " days): ");
                                sb.AppendLine("-------------------------------");

                                if (inactiveUsersPwdOutdated.Count > 0)
                                {
                                    if (inactiveUsersPwdOutdated.Count > 15)
                                    {
                                        sb.AppendLine("(listing first 15 users)");
                                    }


                                    // Outdated passwords keep the result at Error, a state already
                                    // set by the inactive listing above.
                                    result.State = ResultState.Error;

                                    amount = 0;
                                    foreach (ADObjectListEntry ie in inactiveUsersPwdOutdated)
                                    {
                                        if (amount < 15)
                                        {
                                            ResultValue iu = new ResultValue(ResultState.Error);
                                            iu.addValue("sam", ie.SamAccountName);
                                            iu.addValue("lastlogon", ie.LastLogOn);
                                            iu.addValue("lastChanged", ie.LastChanged);
                                            iu.addValue("threshold", pwdDays.ToString());
                                            result.addValue("inactiveUserPwd", iu);

                                            sb.AppendLine("--" + ie.SamAccountName +
                                                ", last log in: " + ie.LastLogOn.ToString() +
                                                ", last changed: " + ie.LastChanged.ToString());
                                            amount++;
                                        }
                                        else
                                        {
                                            log4.Debug("Just logging: " + ie.SamAccountName + "(" + ie.LastLogOn.ToString() + ")");
                                        }
                                    }
                                } else
                                {
                                    // An Ok value records that alerting ran and found no outdated
                                    // passwords. It does not lower the State.
                                    ResultValue noInactiveInfo = new ResultValue(ResultState.Ok);
                                    result.addValue("noInactiveUserPwd", noInactiveInfo);
                                    sb.AppendLine("--OK: No users with outdated passwords. ");
                                }
                            }

                        } else
                        {
                            // With no inactive accounts, an Ok value is added and State is left as
                            // it was.
                            ResultValue noInactiveInfo = new ResultValue(ResultState.Ok);

                            if (checkUser)
                            {
                                result.addValue("noInactiveUser", noInactiveInfo);
                                sb.AppendLine("--OK: No inactive but enabled users. ");
                            }
                            else
                            {
                                result.addValue("noInactiveComputer", noInactiveInfo);
                                sb.AppendLine("--OK: No inactive but enabled computers. ");
                            }
                        }

                        // Accounts without dates produce Warning values and a report section but
                        // do not change the State. Listing is capped at 15 as above.
                        if (inactiveUsersNoInfoAvailable.Count > 0)
                        {
                            int amount = 0;
                            sb.AppendLine("No dates available: ");
                            sb.AppendLine("-------------------------------");

                            foreach (ADObjectListEntry ie in inactiveUsersNoInfoAvailable)
                            {
                                if (amount < 15)
                                {
                                    ResultValue iu = new ResultValue(ResultState.Warning);
                                    iu.addValue("sam", ie.SamAccountName);
                                    iu.addValue("lastlogon", ie.LastLogOn);
                                    iu.addValue("lastChanged", ie.LastChanged);
                                    iu.addValue("threshold", pwdDays.ToString());
                                    result.addValue("noData", iu);

                                    sb.AppendLine("--" + ie.SamAccountName +
                                        ", last log in: " + ie.LastLogOn.ToString() +
                                        ", last changed: " + ie.LastChanged.ToString());
                                    amount++;
                                }
                                else
                                {
                                    log4.Debug("Just logging: " + ie.SamAccountName + "(" + ie.LastLogOn.ToString() + ")");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached when both the helper and the fallback return nothing, or when
                        // the lookup threw.
                        ResultValue noADAccess = new ResultValue(ResultState.Error);
                        sb.AppendLine("--ERROR: No access to Active Directory!");
                        result.State = ResultState.Error;
                        result.addValue("noADAccessErr", noADAccess);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any other failure, such as an out-of-range threshold, is logged, marked
                // unknownErr, and sets the State to Error.
                log4.Error("Inactive Users Agent, funcs, unknown error", ex);
                sb.AppendLine("An unknown error occured during the execution of our Inactive Users check");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            // The ignore list goes at the end of the message on every path, including error paths.
            sb.Append(ingoredElementLogging);
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Searches the domain over LDAP for objects of category "user", or "computer" for any
        /// other mode, and builds entries from their attributes. Entries with an unreadable
        /// sAMAccountName or userAccountControl are skipped.
        /// </summary>
        public List<ADObjectListEntry> getADFallback(string domain, string mode)
        {
            log4.Debug("Using Fallback method, mode " + mode);
            if (!mode.Equals("user"))
            {
                mode = "computer";
            }
            log4.Debug("In Fallback, method set to " + mode);

            List<ADObjectListEntry> data = new List<ADObjectListEntry>();
            try
            {
                using (var de = new DirectoryEntry("LDAP://" + domain))
                using (var ds = new DirectorySearcher(de))
                {
                    // A nonzero PageSize makes DirectorySearcher use paged results, so FindAll can
                    // return more objects than a single server response allows.
                    ds.Filter = "(objectCategory=" + mode + ")";
                    ds.PageSize = 1000;
                    foreach (SearchResult res in ds.FindAll())
                    {
                        ADObjectListEntry entry = new ADObjectListEntry();

                        // Name returns the relative name with its "CN=" prefix, which is stripped
                        // before storing.
                        string username = res.GetDirectoryEntry().Name;
                        DateTime lastlogin = DateTime.MinValue;
                        try
                        {
                            // lastLogon is stored as a Windows file time. A missing value throws
                            // on the index, and the entry keeps DateTime.MinValue as the no-date
                            // marker.
                            lastlogin = DateTime.FromFileTimeUtc((long)res.Properties["lastLogon"][0]);
                        } catch(Exception)
                        {
                            lastlogin = DateTime.MinValue;
                        }

                        string samAccountName = String.Empty;
                        try {
                            // Without an account name the entry cannot be matched against the
                            // ignore list or reported, so it is skipped.
                            samAccountName = res.GetDirectoryEntry().Properties["sAMAccountName"].Value.ToString();
                        } catch(Exception)
                        {
                            continue;
                        }

                        DateTime lastPasswordChange = DateTime.MinValue;
                        try
                        {
                            // A missing pwdLastSet leaves DateTime.MinValue, which the check later
                            // treats as an outdated password.
                            lastPasswordChange = DateTime.FromFileTimeUtc((long)res.Properties["pwdLastSet"][0]);
                        } catch(Exception)
                        {
                            //Just do nothing...
                        }

                        int activceBit = 0;
                        try
                        {
                            activceBit = Int32.Parse(res.GetDirectoryEntry().Properties["userAccountControl"].Value.ToString());
                        } catch(Exception)
                        {
                            continue;
                        }

                        bool active = false;

                        // Objects without a readable userAccountControl are skipped above, so the
                        // search continues with the remaining entries.
                        int[] bitArray = Convert.ToString(activceBit, 2).PadLeft(8, '0').Select(c => int.Parse(c.ToString())).ToArray();

                        // The second-to-last binary digit is the 2 bit of userAccountControl, the
                        // account-disabled flag, and the padding to 8 digits guarantees that
                        // position exists. For example, 512 is "1000000000", which has 0 there and
                        // is active, while 514 is "1000000010", which has 1 and is disabled.
                        if (bitArray[bitArray.Length - 2] == 0)
                        {
                            active = true;
                        } else
                        {
                            active = false;
                        }


                        // Replace removes every "CN=" occurrence in the name, not only the leading
                        // one.
                        username = username.Replace("CN=", "");

                        entry.Username = username;
                        entry.SamAccountName = samAccountName;
                        entry.LastChanged = lastPasswordChange;
                        entry.Enabled = active;
                        entry.LastLogOn = lastlogin;

                        data.Add(entry);
                    }
                }
            }
            catch (Exception)
            {

            }

            // An exception while binding or searching ends the search silently. The method returns
            // whatever entries were gathered so far, which may be none.
            return data;
        }
    }
}
