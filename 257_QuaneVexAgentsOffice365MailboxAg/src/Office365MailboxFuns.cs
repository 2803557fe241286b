/*
 * Checks an Office 365 tenant's mailboxes and users and turns the findings into a Result that
 * holds a text report and structured values. The main entry first fills an Exchange token and a
 * Graph token into instance fields. It then reads every mailbox page from the Exchange admin API,
 * compares sizes with a threshold, collects archive and litigation-hold gaps, optionally checks
 * password expiry and licences, and lists the subscribed SKUs. The private fetch helpers read the
 * cached tokens, so they must run after the tokens are set. The mailbox fetch sets the shared
 * access-denied flag, which the caller resets first and reads afterwards.
 */
using log4net;
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.RestAPI.AzureAD;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.Office365MailboxAgent
{
    /// <summary>
    /// Keeps the two tokens and the access-denied flag between calls, so one instance reuses its
    /// tokens across runs. Its fetch methods depend on getOffice365MailboxInfo or the public
    /// getMailBoxes having set those tokens first.
    /// </summary>
    public class Office365MailboxFuns
    {
        /// <summary>
        /// The logger is keyed by the agent type, so entries from these functions appear under that
        /// agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Office365MailboxAgent));

        /// <summary>
        /// Exchange authentification token
        /// </summary>
        AuthenticationResult tokenEx;
        /// <summary>
        /// GraphAPI authentification token
        /// </summary>
        AuthenticationResult tokenGraph;
        /// <summary>
        /// stores if a service denied acces to the requested data
        /// </summary>
        bool accessDenied;

        /// <summary>
        /// Provides several informations about the Mailboxes from an O365 organisation
        /// </summary>
        /// <param name="tenantID">tenand id</param>
        /// <param name="appID">application id</param>
        /// <param name="clientSecret">client secrect</param>
        /// <param name="mbSelectionRaw">selected mailboxes raw data</param>
        /// <param name="mbMode">mailbox selection mode (config or positive)</param>
        /// <param name="ignoredMBLitigationRaw">ignored mailbox litigation status check</param>
        /// <param name="maxMailboxSizeRAW">max allowed mailbox size (rawvalue)</param>
        /// <param name="checkArchive">1 = mailboxes get checked if the archive status is positive</param>
        /// <param name="checkLitigationHold">1 = mailboxes get checked if the litigation hold is enabled</param>
        /// <param name="minDaysBeforePWExpire">-1 = no password expire check | otherwise = limit if password expire status check is positive</param>
        /// <param name="result">result object</param>
        /// <returns>filled result object</returns>
        public Result getOffice365MailboxInfo(string tenantID, string appID, string clientSecret,
            string mbSelectionRaw, string mbMode, string ignoredMBLitigationRaw,
            string maxMailboxSizeRAW, bool checkArchive, bool checkLitigationHold, int minDaysBeforePWExpire, Result result)
        {
            // The report is built line by line in this builder and copied into result.Message only
            // at the end, so every branch, including the failure ones, adds to the same text.
            StringBuilder message = new StringBuilder();
            message.AppendLine("Office365 Mailbox Overview");
            message.AppendLine("------------------------------------------------");

            // Stays null until the try block sets it. The mailbox loop runs only while the state
            // is still Ok, which on this path means the try block finished and assigned it.
            GenericUnit maxMailboxSize = null;

            // Holds the parsed mailbox selection. In positive mode it lists the only mailboxes to
            // check, and in any other mode the mailboxes to skip; an empty list means every
            // mailbox is checked.
            List<string> ignoredMailboxes = OCCRemoteListParser.parseRemoteList(mbSelectionRaw);
            // Account names listed here are exempt from the litigation-hold check below but are
            // still checked for size and archive.
            List<string> ignoredMailboxesLitigation = OCCRemoteListParser.parseRemoteList(ignoredMBLitigationRaw);

            try
            {
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.MByte);

                // Tokens are kept in fields across calls; a new one is requested only when
                // aquireNewToken returns true for the held token.
                if (AZTokenRefresher.aquireNewToken(tokenEx))
                {
                    // The Exchange token is used by the mailbox listing and by the per-mailbox
                    // statistics requests in getMailBoxes.
                    tokenEx = AZTokenRefresher.refreshToken("https://outlook.office.com/.default", tenantID, appID, clientSecret);
                }

                if (AZTokenRefresher.aquireNewToken(tokenGraph))
                {
                    // The Graph token feeds getUsers and getAzureSKUs, which send it without
                    // checking it, so it must be in place before either is called.
                    tokenGraph = AZTokenRefresher.refreshToken("https://graph.microsoft.com/.default", tenantID, appID, clientSecret);
                }

                // A null token after the refresh attempt is reported as a credential error.
                // Setting Critical here also stops the data queries below from running, because
                // they require state Ok.
                if (tokenGraph == null || tokenEx == null)
                {
                    message.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                    result.State = ResultState.Critical;
                    result.addValue("credErr", new ResultValue(ResultState.Critical));
                }

                // Only a raw value containing '|' is handed to GenericUnit. Anything else, or a
                // value it rejects, becomes the -1 byte sentinel, which makes each mailbox fall
                // back to its own warning quota.
                if (maxMailboxSizeRAW.Contains("|"))
                {
                    try
                    {
                        maxMailboxSize = new GenericUnit(maxMailboxSizeRAW);
                    }
                    catch (Exception)
                    {
                        log4.Debug("failed parsing GenericUnit");
                        // A parse failure is logged at debug level only, so a bad threshold
                        // switches to the per-mailbox quota instead of failing the check.
                        maxMailboxSize = new GenericUnit(-1, MeasurementUnit.Byte);
                    }
                }
                else
                {
                    log4.Debug("use the 1 byte");
                    maxMailboxSize = new GenericUnit(-1, MeasurementUnit.Byte);
                }
            }
            catch (Exception e)
            {
                // Prefers the inner exception's message when there is one, because the substrings
                // tested below are matched against that message alone. The nested try keeps a
                // failure while reading it from replacing the outer text.
                string exMsg = e.Message;
                if (e.InnerException != null)
                {
                    try
                    {
                        exMsg = e.InnerException.Message;
                    }
                    catch (Exception) { }
                }

                // Tells a wrong tenant ID and a wrong application ID apart by substrings of the
                // error text, and each gets its own result key. Every other failure falls back to
                // credErr.
                if (exMsg.Contains("Check to make sure you have the correct tenant ID"))
                {
                    message.AppendLine("--ERROR: Login was not possible! The tenant ID seems to be incorrect!");
                    result.State = ResultState.Critical;
                    result.addValue("tenantErr", new ResultValue(ResultState.Critical));
                }
                else if (exMsg.Contains("was not found in the directory") && exMsg.Contains("Application with identifier"))
                {
                    message.AppendLine("--ERROR: Login was not possible! The application ID seems to be incorrect!");
                    result.State = ResultState.Critical;
                    result.addValue("appIDErr", new ResultValue(ResultState.Critical));
                }
                else
                {
                    message.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                    result.State = ResultState.Critical;
                    result.addValue("credErr", new ResultValue(ResultState.Critical));
                }
            }

            // The queries run only if nothing above marked the result, so the result passed in
            // must start in state Ok for any data to be collected.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    // Reset before the mailbox fetch, which is the only code that sets it, so a
                    // 401 from an earlier run on this instance does not carry into this one.
                    accessDenied = false;

                    // Asks for full details, which costs one statistics request per mailbox on top
                    // of the paged listing. A failure gives an empty or partial list rather than
                    // an exception.
                    List<Office365Mailbox> mailboxInformations = getMailBoxes(tenantID, false);
                    // Counts mailboxes that survive the selection filter. After the loop it is
                    // compared with the selection size to detect selected names that were not
                    // found.
                    int mbCnt = 0;
                    // Every distinct account name seen, selected or not. It is used after the loop
                    // to find missing selections and to list the skipped mailboxes.
                    List<string> mailboxNamesInternal = new List<string>();

                    StringBuilder ignMbOnScript = new StringBuilder();

                    // A 401 from the Exchange admin API is reported as missing rights, and then
                    // none of the mailbox, user or SKU sections run.
                    if (accessDenied)
                    {
                        result.State = ResultState.Critical;
                        message.AppendLine("--ERROR: Access denied to the Office365 service api! Please make sure that the given application has the required rights assigned!");
                        result.addValue("rightsErr", new ResultValue(ResultState.Critical));
                    }
                    else
                    {
                        // No mailboxes is Critical, but the password and SKU sections after this
                        // block still run because they sit outside it.
                        if (mailboxInformations.Count == 0)
                        {
                            result.State = ResultState.Critical;
                            result.addValue("noMbx", new ResultValue(ResultState.Critical));
                            message.AppendLine("---ERROR: No mailboxes found!");
                        }
                        else
                        {
                            // Fail and success counters are kept apart so each list can show its
                            // own first ten entries. Their sum equals the number of mailboxes that
                            // passed the selection.
                            int failMailboxes = 0;
                            int successMailboxes = 0;
                            StringBuilder failMessages = new StringBuilder();
                            StringBuilder successMessages = new StringBuilder();
                            // Both maps are keyed by account name, so a mailbox seen twice is
                            // counted once; the value is the display name used in the report.
                            Dictionary<string, string> archiveErrorCnt = new Dictionary<string, string>();
                            Dictionary<string, string> litigationErrorCnt = new Dictionary<string, string>();

                            foreach (Office365Mailbox mailbox in mailboxInformations)
                            {
                                // Recorded before the selection filter, so skipped mailboxes are
                                // still known when the ignored-mailbox listing is built at the
                                // end.
                                if (!mailboxNamesInternal.Contains(mailbox.SamAcc))
                                {
                                    mailboxNamesInternal.Add(mailbox.SamAcc);
                                }

                                // With an empty selection every mailbox is processed regardless of
                                // mode. Otherwise positive mode keeps only listed accounts, and
                                // any other mode drops them.
                                if (ignoredMailboxes.Count > 0)
                                {
                                    if (mbMode == "positive")
                                    {
                                        if (ignoredMailboxes.Contains(mailbox.SamAcc))
                                        {
                                            // package selected mailbox stuff
                                        } else
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        if (ignoredMailboxes.Contains(mailbox.SamAcc))
                                        {
                                            continue;
                                        } else
                                        {
                                            // compute this mailbox
                                        }
                                    }
                                }

                                ++mbCnt;

                                // The own threshold wins. With the -1 sentinel the mailbox's
                                // warning quota is used, and when that is also -1 the mailbox
                                // cannot fail the size check. Example: threshold -1, quota
                                // 53,150,220,288 bytes and size 60,000,000,000 bytes give
                                // Critical.
                                double compareSize = -1;
                                if (maxMailboxSize.getAsByte() != -1)
                                {
                                    compareSize = maxMailboxSize.getAsByte();
                                }
                                else
                                {
                                    compareSize = mailbox.WarnQuotaBytes;
                                }

                                ResultValue rv = null;
                                if (compareSize != -1 && mailbox.TotalItemSizeBytes > compareSize)
                                {
                                    ++failMailboxes;
                                    rv = new ResultValue(ResultState.Critical);
                                    // Every over-size mailbox is counted, but only the first ten
                                    // get a detail entry and a report line; the full count still
                                    // goes into mailboxOverSize below.
                                    if (failMailboxes <= 10)
                                    {
                                        rv.addValue("accName", mailbox.SamAcc);
                                        rv.addValue("dispName", mailbox.DisplayName);
                                        rv.addValue("database", mailbox.Database);
                                        // Sizes are converted in 1024 steps and rounded to one
                                        // decimal: 5,368,709,120 bytes gives 5120 MB and 5 GB.
                                        rv.addValue("sizeinMB", Math.Round(mailbox.TotalItemSizeBytes / 1024d / 1024d, 1));
                                        rv.addValue("sizeinGB", Math.Round(mailbox.TotalItemSizeBytes / 1024d / 1024d / 1024d, 1));
                                        // -1 marks a quota that is unlimited or could not be read,
                                        // so it is left out rather than shown as a negative size.
                                        if (mailbox.WarnQuotaBytes != -1)
                                        {
                                            rv.addValue("warnQuotaGB", Math.Round(mailbox.WarnQuotaBytes / 1024d / 1024d / 1024d, 1));
                                        }
                                        rv.addValue("logon", mailbox.LastLogon);
                                        result.addValue("failListMB", rv);
                                        // The report line carries only the MB figure; the GB
                                        // value, quota, database and last logon exist only in the
                                        // structured entry.
                                        failMessages.AppendLine("    Mailbox " + mailbox.DisplayName + " Size: " + Math.Round(mailbox.TotalItemSizeBytes / 1024d / 1024d, 1) + " MB");
                                    }
                                }
                                else
                                {
                                    ++successMailboxes;
                                    rv = new ResultValue(ResultState.Ok);
                                    // Uses the same ten-entry cap as the failure list but counts
                                    // separately, so up to ten of each kind are reported.
                                    if (successMailboxes <= 10)
                                    {
                                        rv.addValue("accName", mailbox.SamAcc);
                                        rv.addValue("dispName", mailbox.DisplayName);
                                        rv.addValue("database", mailbox.Database);
                                        rv.addValue("sizeinMB", Math.Round(mailbox.TotalItemSizeBytes / 1024d / 1024d, 1));
                                        rv.addValue("sizeinGB", Math.Round(mailbox.TotalItemSizeBytes / 1024d / 1024d / 1024d, 1));
                                        if (mailbox.WarnQuotaBytes != -1)
                                        {
                                            rv.addValue("warnQuotaGB", Math.Round(mailbox.WarnQuotaBytes / 1024d / 1024d / 1024d, 1));
                                        }
                                        rv.addValue("logon", mailbox.LastLogon);
                                        result.addValue("succListMB", rv);
                                        successMessages.AppendLine("    Mailbox " + mailbox.DisplayName + " Size: " + Math.Round(mailbox.TotalItemSizeBytes / 1024d / 1024d, 1) + " MB");
                                    }
                                }

                                // Only mailboxes of recipient type UserMailbox with archive status
                                // None count as archive problems. They are collected even when
                                // checkArchive is false, so the count always appears in
                                // mbOverviewOwn.
                                if (mailbox.ArchiveStatus == "None" && mailbox.RecipientType == "UserMailbox" && !archiveErrorCnt.ContainsKey(mailbox.SamAcc))
                                {
                                    archiveErrorCnt.Add(mailbox.SamAcc, mailbox.DisplayName);
                                }

                                // A mailbox counts as a litigation problem unless it is on the
                                // litigation exemption list, has hold enabled, or is the discovery
                                // search mailbox, which is matched by its display name.
                                if (!ignoredMailboxesLitigation.Contains(mailbox.SamAcc) && !mailbox.IsLigitationHoldEnabled && mailbox.DisplayName != "Discovery Search Mailbox" && !litigationErrorCnt.ContainsKey(mailbox.SamAcc))
                                {
                                    litigationErrorCnt.Add(mailbox.SamAcc, mailbox.DisplayName);
                                }
                            }

                            // Both branches write the same mbOverviewOwn fields, and only the
                            // state and heading differ; the failing branch also lists the passing
                            // mailboxes after the failures. total counts all fetched mailboxes,
                            // including those the selection skipped.
                            if (failMailboxes > 0)
                            {
                                result.State = ResultState.Critical;
                                ResultValue rv = new ResultValue(ResultState.Critical);
                                rv.addValue("mailboxOverSize", failMailboxes);
                                // The threshold text is added only for an own threshold, since the
                                // -1 sentinel has no size worth showing.
                                if (maxMailboxSize.getAsByte() != -1)
                                {
                                    rv.addValue("mbUnitString", maxMailboxSize.getAsCustom(maxMailboxSize.Unit) + " " + maxMailboxSize.UnitAsString);
                                }
                                rv.addValue("total", mailboxInformations.Count);
                                rv.addValue("archErrCnt", archiveErrorCnt.Count);
                                rv.addValue("ligiErrCnt", litigationErrorCnt.Count);
                                result.addValue("mbOverviewOwn", rv);
                                message.AppendLine("ERROR: " + failMailboxes + " mailboxes over your threshhold ( " + maxMailboxSize.getAsCustom(maxMailboxSize.Unit) + " " + maxMailboxSize.UnitAsString + " )");
                                message.AppendLine(failMessages.ToString());
                                message.AppendLine("Other mailboxes:");
                                message.AppendLine(successMessages.ToString());
                            }
                            else
                            {
                                ResultValue rv = new ResultValue(ResultState.Ok);
                                rv.addValue("mailboxOverSize", failMailboxes);
                                if (maxMailboxSize.getAsByte() != -1)
                                {
                                    rv.addValue("mbUnitString", maxMailboxSize.getAsCustom(maxMailboxSize.Unit) + " " + maxMailboxSize.UnitAsString);
                                }
                                rv.addValue("total", mailboxInformations.Count);
                                rv.addValue("archErrCnt", archiveErrorCnt.Count);
                                rv.addValue("ligiErrCnt", litigationErrorCnt.Count);
                                result.addValue("mbOverviewOwn", rv);
                                message.AppendLine("OK: " + failMailboxes + " mailboxes over your threshhold ( " + maxMailboxSize.getAsCustom(maxMailboxSize.Unit) + " " + maxMailboxSize.UnitAsString + " )");
                                message.AppendLine(successMessages.ToString());
                            }

                            // Archive problems make the whole result Critical only when this check
                            // is enabled. The report names at most ten mailboxes while the loop
                            // still walks them all.
                            if (checkArchive)
                            {
                                message.AppendLine();
                                message.AppendLine("Mailboxes with Archive Problems");
                                message.AppendLine("---------------------------------------------------------");
                                if (archiveErrorCnt.Count == 0)
                                {
                                    // allArchOK is written only when the check is on and no user
                                    // mailbox lacks an archive.
                                    message.AppendLine("---OK: All mailboxes have a positive archive status!");
                                    result.addValue("allArchOK", new ResultValue(ResultState.Ok));
                                }
                                else
                                {
                                    result.State = ResultState.Critical;
                                    int ercCnt = 0;
                                    foreach (KeyValuePair<string, string> entry in archiveErrorCnt)
                                    {
                                        if (ercCnt < 10)
                                        {
                                            message.AppendLine("---ERROR: Mailbox " + entry.Value + " has no archive!");
                                            ResultValue rv = new ResultValue(ResultState.Critical);
                                            rv.addValue("name", entry.Value);
                                            result.addValue("missArchs", rv);
                                        }
                                        ++ercCnt;
                                    }
                                }
                            }

                            // Follows the archive section with the same ten-name cap, adding
                            // missLiti entries and allLitiOK.
                            if (checkLitigationHold)
                            {
                                int errCount = litigationErrorCnt.Count;
                                message.AppendLine();
                                message.AppendLine("Mailboxes with Litigation Problems");
                                message.AppendLine("---------------------------------------------------------");
                                if (errCount == 0)
                                {
                                    message.AppendLine("---OK: All mailboxes have an enabled litigation hold!");
                                    result.addValue("allLitiOK", new ResultValue(ResultState.Ok));
                                }
                                else
                                {
                                    result.State = ResultState.Critical;
                                    int ercCnt = 0;
                                    foreach (KeyValuePair<string, string> entry in litigationErrorCnt)
                                    {
                                        if (ercCnt < 10)
                                        {
                                            message.AppendLine("---ERROR: Mailbox " + entry.Value + " has a disabled litigation hold!");
                                            ResultValue rv = new ResultValue(ResultState.Critical);
                                            rv.addValue("name", entry.Value);
                                            result.addValue("missLiti", rv);
                                        }
                                        ++ercCnt;
                                    }
                                }
                            }
                        }

                        // -1 turns off the password section, which also skips the licence
                        // overview, because both are built from the same Graph user list.
                        if (minDaysBeforePWExpire != -1)
                        {
                            // check password expire
                            List<AzureADUser> userInformations = getUsers();

                            message.AppendLine("");
                            message.AppendLine("User Status");
                            message.AppendLine("------------------------------------------------");

                            if (userInformations.Count == 0)
                            {
                                result.State = ResultState.Critical;
                                result.addValue("noUsers", new ResultValue(ResultState.Critical));
                                message.AppendLine("---ERROR: No users found!");
                            }
                            else
                            {
                                List<string> notLicensedUsers = new List<string>();
                                int licensedUserCnt = 0;
                                int unlicensedUserCnt = 0;
                                List<ResultValue> usrsOnResExp = new List<ResultValue>();
                                int succCnt = 0;

                                foreach (AzureADUser user in userInformations)
                                {
                                    ResultValue rv = null;
                                    bool hideEntry = false;

                                    // 999 acts as never expiring. It is kept when the policy is
                                    // None or cannot be parsed as a whole number of days, so such
                                    // users pass unless the limit is above 999.
                                    double daysBeforeExpire = 999;
                                    if (user.PasswordPolicy != "None")
                                    {
                                        try
                                        {
                                            // The policy string is read as the maximum password
                                            // age in days. Example: policy 90 with the last change
                                            // 80 days ago leaves about 10 days, and with
                                            // minDaysBeforePWExpire 14 the user is Critical.
                                            int maxNumberDays = int.Parse(user.PasswordPolicy);
                                            // When Graph gave no change date, LastPasswordChange
                                            // stays DateTime.MinValue. Adding the policy days
                                            // still lies far in the past, so such a user counts as
                                            // expired.
                                            daysBeforeExpire = user.LastPasswordChange.AddDays(maxNumberDays).Subtract(DateTime.Now).TotalDays;
                                        }
                                        catch (Exception) { }
                                    }

                                    // Failing users are always reported and listed. Passing users
                                    // past the tenth still appear in the text report but not in
                                    // the structured items.
                                    if (daysBeforeExpire < minDaysBeforePWExpire)
                                    {
                                        result.State = ResultState.Critical;
                                        rv = new ResultValue(ResultState.Critical);
                                        message.AppendLine("--ERROR: User " + user.Name + "(" + user.Principial + ") last password change was on " + user.LastPasswordChange.ToString());
                                    }
                                    else
                                    {
                                        // succCnt counts every passing user, hidden or not, so it
                                        // can be compared with the user total afterwards.
                                        if (succCnt >= 10)
                                        {
                                            hideEntry = true;
                                        }
                                        ++succCnt;

                                        rv = new ResultValue(ResultState.Ok);
                                        message.AppendLine("--OK: User " + user.Name + "(" + user.Principial + ") last password change was on " + user.LastPasswordChange.ToString());
                                    }

                                    // Licence counts cover every user whatever the password
                                    // outcome; the unlicensed name list keeps each display name
                                    // once.
                                    if (user.IsLicensed)
                                    {
                                        ++licensedUserCnt;
                                    }
                                    else
                                    {
                                        if (!notLicensedUsers.Contains(user.Name))
                                        {
                                            notLicensedUsers.Add(user.Name);
                                        }
                                        ++unlicensedUserCnt;
                                    }

                                    if (!hideEntry)
                                    {
                                        rv.addValue("name", user.Name);
                                        rv.addValue("pName", user.Principial);
                                        rv.addValue("daysBeforeExp", daysBeforeExpire);
                                        // MinValue is the marker getUsers sets for a missing
                                        // change date, so no lastChange is written for such users.
                                        if (user.LastPasswordChange != DateTime.MinValue) {
                                            rv.addValue("lastChange", user.LastPasswordChange.ToString());
                                        }
                                        usrsOnResExp.Add(rv);
                                    }
                                }

                                // The summary is Critical when any user failed, since succCnt then
                                // falls short of the user total. The collected entries go under
                                // items in loop order.
                                if (usrsOnResExp.Count > 0)
                                {
                                    ResultValue userOVVal = null;
                                    if (succCnt != userInformations.Count)
                                    {
                                        result.State = ResultState.Critical;
                                        userOVVal = new ResultValue(ResultState.Critical);
                                    }
                                    else
                                    {
                                        userOVVal = new ResultValue(ResultState.Ok);
                                    }
                                    // succCnt includes the hidden passing users, so succCnt
                                    // against total gives the true pass ratio even though items
                                    // holds at most ten passes.
                                    userOVVal.addValue("succCnt", succCnt);
                                    userOVVal.addValue("total", userInformations.Count);
                                    usrsOnResExp.ForEach(item =>
                                    {
                                        userOVVal.addValue("items", item);
                                    });
                                    result.addValue("userInfo", userOVVal);
                                }

                                message.AppendLine("");
                                message.AppendLine("License Overview");
                                message.AppendLine("------------------------------------------------");
                                message.AppendLine("--Licensed users: " + licensedUserCnt.ToString());
                                message.AppendLine("--Unlicensed users: " + unlicensedUserCnt.ToString());

                                // licInfo is created without a state, because it only carries
                                // counts and names.
                                ResultValue licInfo = new ResultValue();
                                licInfo.addValue("licCnt", licensedUserCnt);
                                licInfo.addValue("unlicCnt", unlicensedUserCnt);

                                // Only the first five unlicensed names become entries, while the
                                // unlicCnt count above covers all of them.
                                if (notLicensedUsers.Count > 0)
                                {
                                    int ulusrscnt = 0;
                                    foreach (string usr in notLicensedUsers)
                                    {
                                        if (ulusrscnt < 5)
                                        {
                                            ResultValue rv = new ResultValue(ResultState.Note);
                                            rv.addValue("name", usr);
                                            licInfo.addValue("unlicUsers", rv);
                                        }

                                        ++ulusrscnt;
                                    }
                                }

                                result.addValue("licInfo", licInfo);
                            }
                        }

                        message.AppendLine("");
                        message.AppendLine("SKU Overview");
                        message.AppendLine("------------------------------------------------");
                        // SKUs are listed whenever access was not denied, whatever the mailbox and
                        // password results. A failed SKU request just gives an empty section.
                        foreach (AzureSKU sku in getAzureSKUs())
                        {
                            ResultValue rv = new ResultValue(ResultState.Note);
                            message.AppendLine("--Name: " + sku.SkuID);
                            message.AppendLine("-----Active: " + sku.Active.ToString());
                            message.AppendLine("-----Warnings: " + sku.Warnings.ToString());
                            message.AppendLine("-----Consumed: " + sku.Consumed.ToString());
                            rv.addValue("skuId", sku.SkuID);
                            rv.addValue("active", sku.Active);
                            rv.addValue("warnings", sku.Warnings);
                            rv.addValue("consumed", sku.Consumed);
                            result.addValue("skuInfo", rv);
                            message.AppendLine();
                        }
                    }

                    // This follow-up also runs after access was denied, when no names were
                    // collected, so in positive mode every selected name is then reported missing.
                    if (ignoredMailboxes.Count > 0)
                    {
                        // In positive mode a count mismatch means some selected names matched no
                        // fetched mailbox. Example: selection a, b, c with fetched mailboxes a and
                        // b gives mbCnt 2, so c is listed under missMBInfo.
                        if (mbMode == "positive" && mbCnt != ignoredMailboxes.Count)
                        {
                            result.State = ResultState.Critical;
                            message.AppendLine("");
                            message.AppendLine("---Error: Selection of jobs is faulty.. Please recheck your selection. " + Environment.NewLine + " --------Missing mailboxes found: ");
                            result.addValue("missMBHead", new ResultValue(ResultState.Critical));
                            foreach (string selectedMB in ignoredMailboxes)
                            {
                                if (!mailboxNamesInternal.Contains(selectedMB))
                                {
                                    ResultValue rv = new ResultValue(ResultState.Critical);
                                    rv.addValue("name", selectedMB);
                                    result.addValue("missMBInfo", rv);
                                    message.AppendLine("-----------Job: " + selectedMB);
                                }
                            }
                        }

                        // Lists every fetched mailbox that the selection excluded as Note entries:
                        // unselected ones in positive mode, selected ones in any other mode.
                        foreach (string configMB in mailboxNamesInternal)
                        {
                            if ((!ignoredMailboxes.Contains(configMB) && mbMode == "positive") || (ignoredMailboxes.Contains(configMB) && mbMode != "positive"))
                            {
                                ResultValue rv = new ResultValue(ResultState.Note);
                                rv.addValue("name", configMB);
                                result.addValue("ignMBInfo", rv);
                                ignMbOnScript.AppendLine("-----------Job: " + configMB);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception in the query and evaluation steps ends them with a generic
                    // error. Values and report lines added before it stay in the result.
                    result.State = ResultState.Critical;
                    log4.Error("Office365 mailbox failure", e);
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    message.AppendLine("--An unknown error occured during the execution of our Office365 mailbox check");
                }
            }

            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// Gets the office 365 mailboxes
        /// </summary>
        /// <param name="tenantID">my tenant id</param>
        /// <param name="appID">my app id</param>
        /// <param name="clientSecret">my client secret</param>
        /// <returns>dictionary with samaccount (key) and givenname (value) of my office365 mailboxes</returns>
        public Dictionary<string, string> getMailBoxes(string tenantID, string appID, string clientSecret)
        {
            // Builds a map from account name to display name using the basic listing, which skips
            // the per-mailbox statistics requests.
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            // Only the Exchange token is refreshed here, since the basic listing needs nothing
            // else. It is stored in the field and reused by later calls on this instance.
            if (AZTokenRefresher.aquireNewToken(tokenEx))
            {
                tokenEx = AZTokenRefresher.refreshToken("https://outlook.office.com/.default", tenantID, appID, clientSecret);
            }

            // Duplicate account names keep the first display name seen. A failed fetch gives an
            // empty or partial map, and any accessDenied it sets is not read here.
            foreach (Office365Mailbox mailbox in getMailBoxes(tenantID, true))
            {
                if (!retVal.ContainsKey(mailbox.SamAcc))
                {
                    retVal.Add(mailbox.SamAcc, mailbox.DisplayName);
                }
            }

            return retVal;
        }

        /// <summary>
        /// gets office 365 mailboxes
        /// </summary>
        /// <param name="tenantID">tenant id</param>
        /// <param name="justBasicInfo">flag for less / de detailled output</param>
        /// <returns>list with office 365 mailboxes</returns>
        private List<Office365Mailbox> getMailBoxes(string tenantID, bool justBasicInfo)
        { 
            // Collects across all pages; on an error the mailboxes read so far are returned.
            List<Office365Mailbox> outVal = new List<Office365Mailbox>();

            try
            {
                // APidoc https://developer.microsoft.com/en-us/office/blogs/working-with-mailboxes-using-new-exchange-online-powershell-v2-preview-module-and-the-rpspowershell/
                string nextUri = "https://outlook.office.com/adminApi/beta/" + tenantID + "/Mailbox?$select=DisplayName,SamAccountName,Identity,IssueWarningQuota,Database,ArchiveStatus,RecipientTypeDetails,LitigationHoldEnabled";

                // Follows @odata.nextLink page by page until a response has none. Each page sends
                // the current tokenEx, so the token must already be set.
                do
                {
                    // A new request is built for each page, with the bearer token read from
                    // tokenEx at that moment.
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(nextUri);
                    webRequest.Method = "GET";
                    webRequest.PreAuthenticate = true;
                    webRequest.Headers.Add("Authorization", "Bearer " + tokenEx.AccessToken);
                    webRequest.Accept = "application/json";

                    using (HttpWebResponse server_response = (HttpWebResponse)webRequest.GetResponse())
                    {
                        using (StreamReader stream = new StreamReader(server_response.GetResponseStream()))
                        {
                            JObject json = JObject.Parse(stream.ReadToEnd());

                            // SamAccountName and DisplayName are read without guards, so an entry
                            // missing either one throws to the outer catch and ends the listing
                            // there.
                            foreach (JObject item in (JArray)json["value"])
                            {
                                Office365Mailbox info = new Office365Mailbox();
                                info.SamAcc = ((JValue)item["SamAccountName"]).Value.ToString();
                                info.DisplayName = ((JValue)item["DisplayName"]).Value.ToString();

                                // Basic mode stops after the two names. Only detailed mode reads
                                // the status fields and makes the extra statistics request for
                                // each mailbox.
                                if (justBasicInfo)
                                {
                                    outVal.Add(info);
                                }
                                else
                                {
                                    // These fields are required, and a missing or null one throws
                                    // to the outer catch. Database is optional and is left unset
                                    // when absent.
                                    info.ArchiveStatus = ((JValue)item["ArchiveStatus"]).Value.ToString();
                                    info.IsLigitationHoldEnabled = bool.Parse(((JValue)item["LitigationHoldEnabled"]).Value.ToString());
                                    info.RecipientType = ((JValue)item["RecipientTypeDetails"]).Value.ToString();
                                    try
                                    {
                                        info.Database = ((JValue)item["Database"]).Value.ToString();
                                    }
                                    catch (Exception) { }
                                    // The quota text is converted to bytes, and -1 means unlimited
                                    // or unreadable.
                                    info.WarnQuotaBytes = translateQuotaStringToDouble(((JValue)item["IssueWarningQuota"]).Value.ToString());

                                    /*detailed information here*/
                                    try
                                    {
                                        // The Identity goes into the request path Base64-encoded,
                                        // with isEncoded=true in the query marking it as encoded.
                                        string id = StringTools.Base64Encode(((JValue)item["Identity"]).Value.ToString());
                                        Stopwatch sw = new Stopwatch();

                                        sw.Start();
                                        // A second request for this one mailbox asks for its total
                                        // size, storage limit status, quarantine flag and last
                                        // logon time.
                                        HttpWebRequest webRequestMailboxStats = (HttpWebRequest)WebRequest.Create("https://outlook.office.com/adminApi/beta/" + tenantID + "/Mailbox('" + id + "')/Exchange.GetMailboxStatistics()?isEncoded=true&$select=StorageLimitStatus,TotalItemSize,IsQuarantined,LastLogonTime");
                                        webRequestMailboxStats.Method = "GET";
                                        webRequestMailboxStats.PreAuthenticate = true;
                                        webRequestMailboxStats.Headers.Add("Authorization", "Bearer " + tokenEx.AccessToken);
                                        webRequestMailboxStats.Accept = "application/json";

                                        using (HttpWebResponse server_responseMailboxStats = (HttpWebResponse)webRequestMailboxStats.GetResponse())
                                        {
                                            sw.Stop();
                                            using (StreamReader stream2 = new StreamReader(server_responseMailboxStats.GetResponseStream()))
                                            {
                                                JObject jsonMailboxStats = JObject.Parse(stream2.ReadToEnd());

                                                // TotalItemSize must parse as a plain number of
                                                // bytes. Otherwise the catch below leaves the size
                                                // at its default, and the mailbox is still added.
                                                info.TotalItemSizeBytes = double.Parse(((JValue)jsonMailboxStats["TotalItemSize"]).Value.ToString());

                                                // A null LastLogonTime leaves LastLogon unset.
                                                // Otherwise the time is parsed and turned back into
                                                // text in the current culture's format.
                                                if (jsonMailboxStats["LastLogonTime"] != null && ((JValue)jsonMailboxStats["LastLogonTime"]).Value != null)
                                                {
                                                    info.LastLogon = DateTime.Parse(((JValue)jsonMailboxStats["LastLogonTime"]).Value.ToString()).ToString();
                                                }

                                                try
                                                {
                                                    // StorageLimitStatus may be absent or null; either
                                                    // case leaves the field unset without affecting the
                                                    // fields around it.
                                                    object storageLimit = ((JValue)jsonMailboxStats["StorageLimitStatus"]).Value;
                                                    if (storageLimit != null)
                                                    {
                                                        info.StorageLimitStatus = storageLimit.ToString();
                                                    }
                                                } catch (Exception) { }

                                                info.IsQuarantined = bool.Parse(((JValue)jsonMailboxStats["IsQuarantined"]).Value.ToString());
                                            }
                                        }
                                    } catch (Exception e)
                                    {
                                        // Detail failures are logged per mailbox and do not stop
                                        // the listing. The mailbox is added with whatever fields
                                        // were set before the failure.
                                        log4.Error("Office365 mailbox parsing failure on details", e);
                                    }

                                    outVal.Add(info);
                                }
                            }

                            // The nextLink is a full address used as is for the next request, and
                            // the empty string ends the loop.
                            if (json.ContainsKey("@odata.nextLink"))
                            {
                                nextUri = ((JValue)json["@odata.nextLink"]).Value.ToString();
                            }
                            else
                            {
                                nextUri = string.Empty;
                            }
                        }
                    }
                }
                while (!string.IsNullOrEmpty(nextUri));
            }
            catch (WebException we) when (we.Response is HttpWebResponse)
            {
                // Only a 401 sets accessDenied. Other HTTP errors, such as 400 or 403, are only
                // logged, and the caller then sees an empty or partial list.
                HttpWebResponse errorResponse = we.Response as HttpWebResponse;
                log4.Debug("Office365 service communication webEx", we);
                /*possible errors: BadRequest | Unauthorized | Forbidden*/
                if (errorResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    accessDenied = true;
                }
            }
            catch (Exception e)
            {
                log4.Error("Office365 mailbox parsing failure", e);
            }

            return outVal;
        }

        /// <summary>
        /// gets the azure users
        /// </summary>
        /// <returns>ist with my azure users</returns>
        private List<AzureADUser> getUsers()
        {
            // Reads all users page by page from Microsoft Graph with the fields the password and
            // licence checks need. An error ends the paging and returns the users read so far.
            List<AzureADUser> outVal = new List<AzureADUser>();

            try
            {
                string nextUri = "https://graph.microsoft.com/v1.0/users?$select=userPrincipalName,displayName,passwordPolicies,lastPasswordChangeDateTime,assignedLicenses,IndirectLicenseErrors";

                do
                {
                    HttpWebRequest webRequestUsers = (HttpWebRequest)WebRequest.Create(nextUri);
                    webRequestUsers.Method = "GET";
                    webRequestUsers.PreAuthenticate = true;
                    // Sends tokenGraph as is, so it must have been set earlier in the same run.
                    webRequestUsers.Headers.Add("Authorization", "Bearer " + tokenGraph.AccessToken);
                    webRequestUsers.Accept = "application/json";

                    using (HttpWebResponse server_responseUsers = (HttpWebResponse)webRequestUsers.GetResponse())
                    {
                        using (StreamReader stream3 = new StreamReader(server_responseUsers.GetResponseStream()))
                        {
                            JObject jsonUsers = JObject.Parse(stream3.ReadToEnd());

                            foreach (JObject item in (JArray)jsonUsers["value"])
                            {
                                AzureADUser user = new AzureADUser();
                                // The principal name and display name are required; a missing
                                // value throws and ends the paging.
                                user.Principial = ((JValue)item["userPrincipalName"]).Value.ToString();
                                user.Name = ((JValue)item["displayName"]).Value.ToString();
                                // A user counts as licensed with at least one assigned licence.
                                // The assignedLicenses array must be present, or the cast throws
                                // and paging stops.
                                if (((JArray)item["assignedLicenses"]).Count == 0)
                                {
                                    user.IsLicensed = false;
                                }
                                else
                                {
                                    user.IsLicensed = true;
                                }

                                // MinValue marks an unknown change date. The caller checks for it
                                // before writing lastChange, and it makes the expiry calculation
                                // fall far in the past.
                                user.LastPasswordChange = DateTime.MinValue;
                                try
                                {
                                    object val = ((JValue)item["lastPasswordChangeDateTime"]).Value;
                                    if (val != null)
                                    {
                                        user.LastPasswordChange = DateTime.Parse(val.ToString());
                                    }
                                } catch (Exception) { }

                                // PasswordPolicy is set only when Graph returns a value; otherwise
                                // it keeps the AzureADUser default.
                                try
                                {
                                    object val = ((JValue)item["passwordPolicies"]).Value;
                                    if (val != null) {
                                        user.PasswordPolicy = val.ToString();
                                    }
                                } catch (Exception) { }

                                outVal.Add(user);
                            }

                            // Paging follows nextLink exactly as in the mailbox listing, ending
                            // when a page has none.
                            if (jsonUsers.ContainsKey("@odata.nextLink"))
                            {
                                nextUri = ((JValue)jsonUsers["@odata.nextLink"]).Value.ToString();
                            }
                            else
                            {
                                nextUri = string.Empty;
                            }
                        }
                    }
                }
                while (!string.IsNullOrEmpty(nextUri));
            }
            catch (Exception e)
            {
                log4.Error("AzureAD users parsing failure", e);
            }

            return outVal;
        }

        /// <summary>
        /// gets the azure SKUs
        /// </summary>
        /// <returns>list of sku</returns>
        private List<AzureSKU> getAzureSKUs()
        {
            // Makes one request without paging. Each SKU needs all four fields as whole numbers,
            // and a missing or non-numeric one ends the list at the SKUs already read.
            List<AzureSKU> outVal = new List<AzureSKU>();

            try
            {
                HttpWebRequest webRequestUsers = (HttpWebRequest)WebRequest.Create("https://graph.microsoft.com/v1.0/subscribedSkus");
                webRequestUsers.Method = "GET";
                webRequestUsers.PreAuthenticate = true;
                webRequestUsers.Headers.Add("Authorization", "Bearer " + tokenGraph.AccessToken);
                webRequestUsers.Accept = "application/json";

                using (HttpWebResponse server_responseUsers = (HttpWebResponse)webRequestUsers.GetResponse())
                {
                    using (StreamReader stream3 = new StreamReader(server_responseUsers.GetResponseStream()))
                    {
                        JObject jsonUsers = JObject.Parse(stream3.ReadToEnd());

                        foreach (JObject item in (JArray)jsonUsers["value"])
                        {
                            AzureSKU sku = new AzureSKU();
                            // skuPartNumber is stored as SkuID, and the report prints it as the
                            // SKU name.
                            sku.SkuID = ((JValue)item["skuPartNumber"]).Value.ToString();
                            sku.Consumed = int.Parse(((JValue)item["consumedUnits"]).Value.ToString());
                            // Enabled prepaid units become Active and warning prepaid units become
                            // Warnings; consumedUnits is stored as Consumed.
                            sku.Active = int.Parse(((JValue)item["prepaidUnits"]["enabled"]).Value.ToString());
                            sku.Warnings = int.Parse(((JValue)item["prepaidUnits"]["warning"]).Value.ToString());
                            outVal.Add(sku);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("AzureAD SKU parsing failure", e);
            }

            return outVal;
        }

        /// <summary>
        /// translates the raw quota string to double
        /// </summary>
        /// <param name="quotaVal">raw quota value</param>
        /// <returns>parsed double value (bytes)</returns>
        private double translateQuotaStringToDouble(string quotaVal)
        {
            // -1 is returned for unlimited, for text in neither format and for anything that fails
            // to parse. The caller reads it as having no quota to compare against.
            double retVal = -1;
            try
            {
                // Text with a parenthesised byte count uses that count. Example: '49.5 GB
                // (53,150,220,288 bytes)' becomes '53,150,220,288 bytes', then '53,150,220,288',
                // then 53150220288.
                if (quotaVal != "unlimited" && quotaVal.Contains("("))
                {
                    // bytes reference exists
                    quotaVal = quotaVal.Substring(quotaVal.IndexOf("(") + 1, quotaVal.IndexOf(")") - quotaVal.IndexOf("(") - 1);
                    quotaVal = quotaVal.Replace("bytes", "").Trim();
                    while (quotaVal.Contains(","))
                    {
                        quotaVal = quotaVal.Replace(",", "");
                    }
                    retVal = double.Parse(quotaVal);
                } else if (quotaVal.EndsWith("B")) {
                    // Otherwise a value ending in B is read as a plain byte count with that letter
                    // cut off, so '1024B' gives 1024. 'unlimited' matches neither branch and stays
                    // -1.
                    retVal = double.Parse(quotaVal.Substring(0, quotaVal.Length - 1));
                }
            } catch (Exception e) {
                // Parse failures are logged with the raw text at debug level and give -1, so the
                // mailbox falls back to having no quota rather than failing.
                log4.Debug("Error during parsing", e);
                log4.Debug("Raw value is: " + quotaVal);
            }

            return retVal;
        }
    }
}
