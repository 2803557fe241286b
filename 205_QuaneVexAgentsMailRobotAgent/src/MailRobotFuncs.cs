/*
 * Runs a mailbox monitoring check over POP3, IMAP, Exchange Web Services or
 * ExchangeOnlineGraphClient. It proves the connection, collects mails received inside a time
 * window, sorts each one into a positive or a bad list by keyword matches, and can delete older
 * mails. getMailRobotInfo drives the whole run: it calls one of the is…ConnectOK methods, then the
 * matching checkVia… method, and writes the resulting MailRobotResult as JSON to a per-Guid file
 * so later calls reuse it until resetCurrentResult removes it as too old. Every protocol path
 * passes each message through checkForKeywords, isTextOK and containsKeyword, and classified
 * failures surface as MailRobotException, which reportException turns into result entries and
 * report text. The instance keeps the report text, the detected Exchange version and an access
 * token between calls, so getMailRobotInfo resets the report before anything writes to it.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Search;
using MailKit.Security;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.RestAPI.AzureAD;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.MailRobotAgent
{
    /// <summary>
    /// Instances carry state between calls: the report buffer, the cached Exchange version text,
    /// the cached access token and one shared ExchangeOnlineGraphClient.
    /// </summary>
    class MailRobotFuncs
    {
        /// <summary>
        /// Fixed well-known ports; the SSL variants are chosen only when MailConfig.UseSSL is set,
        /// and no value from the configuration replaces them anywhere in this class.
        /// </summary>
        private const int IMAP_PORT = 143;
        private const int IMAP_SSL_PORT = 993;
        private const int POP_PORT = 110;
        private const int POP_SSL_PORT = 995;
        /// <summary>
        /// The logger is registered under the MailRobotAgent type, so entries from these helpers
        /// appear under the agent's own log category.
        /// </summary>
        static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(MailRobotAgent));

        //save game path ;-)
        private static readonly String MAIL_RESULT_SAVE_PATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\QuaneVex3\MailRobot";
        /// <summary>
        /// Version text from getExchangeServerVersion. isExchangeConnectOK looks it up only while
        /// the field is empty, whereas checkViaExchange overwrites it on every call; an empty value
        /// makes both choose the parameterless ExchangeService constructor.
        /// </summary>
        private String detectedExchangeVersion = string.Empty;
        /// <summary>
        /// Report text built by getMailRobotInfo and reportException; it is replaced at the start
        /// of each getMailRobotInfo call and copied into result.Message at its end, so
        /// reportException only makes sense inside that call.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Token reused across calls for the app-based EWS login; it is replaced whenever
        /// AZTokenRefresher.aquireNewToken returns true for the current value.
        /// </summary>
        private AuthenticationResult azureToken;
        /// <summary>
        /// One client serves the Exchange Online connection test, both inbox queries and the
        /// deletions.
        /// </summary>
        private readonly ExchangeOnlineGraphClient exchangeOnlineGraphClient = new ExchangeOnlineGraphClient();
        /// <summary>
        /// Main entry point for our mailrobot check
        /// </summary>
        /// <param name="server"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="useSSL"></param>
        /// <param name="protocol"></param>
        /// <param name="timeRaw"></param>
        /// <param name="mailFilterRaw"></param>
        /// <param name="badkeywordsRaw"></param>
        /// <param name="posKeywordsRaw"></param>
        /// <param name="minEmailCount"></param>
        /// <param name="daysToCheckRaw"></param>
        /// <param name="deleteMailsForSpan"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public QuaneVex.DataTypes.Agents.Result getMailRobotInfo(string server, string username, string password, bool useSSL, string protocol, string timeRaw, string mailFilterRaw, string badkeywordsRaw, string posKeywordsRaw, int minEmailCount, string daysToCheckRaw, int deleteMailsForSpan, string usedExchange, string ewsUrl, string appID, string tenantID, string exEmail, Boolean alreadyRan, string Guid, QuaneVex.DataTypes.Agents.Result result)
        {
            // Empty lists mean no filter and no keywords: the checkVia… methods treat an empty
            // address filter as accepting every mail, and an empty positive list makes mails
            // without bad matches positive.
            List<string> badKeywords = new List<string>();
            List<string> posKeywords = new List<string>();
            List<string> mailAddressesFilter = new List<string>();

            int daysToCheck = 1; // default value is 1
            // compareDate is the configured start time parsed from timeRaw; mails are only checked
            // once the current time is past it.
            DateTime compareDate = DateTime.MinValue;
            // Despite its name, deleteDate becomes the start of the search window (now minus
            // daysToCheck) and is passed as the compareDate argument of checkVia…; the deletion
            // cutoff is dl, computed in the check phase.
            DateTime deleteDate = DateTime.MinValue;

            MailConfig config = null;
            // A fresh buffer per call keeps text from an earlier run out of this result.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Mail Robot Overview");
            oldMessage.AppendLine("--------------------------------------------");

            try
            {
                // DateTime.Parse follows the current culture; text it cannot read throws into the
                // generic catch below and ends as unknownInitErr.
                compareDate = DateTime.Parse(timeRaw);
                // The same config object serves the connection test and the mail check, so any
                // change a method makes to it (such as stripping a domain from the login) carries
                // over to the later call.
                config = new MailConfig(username, password, server, protocol, useSSL, usedExchange, ewsUrl, appID, tenantID, exEmail, deleteMailsForSpan);

                //parse keywords
                if (!String.IsNullOrEmpty(badkeywordsRaw))
                {
                    // Split keeps empty entries and surrounding spaces, e.g. "error, failed" gives
                    // "error" and " failed". containsKeyword trims each keyword when matching, but
                    // an empty entry produced by ",," trims to nothing and then matches any
                    // non-empty text.
                    if (badkeywordsRaw.Contains(","))
                    {
                        badKeywords = new List<string>(badkeywordsRaw.Split(new String[] { "," }, StringSplitOptions.None));
                    }
                    else
                    {
                        badKeywords = new List<string>() { badkeywordsRaw };
                    }
                }

                if (!String.IsNullOrEmpty(posKeywordsRaw))
                {
                    if (posKeywordsRaw.Contains(","))
                    {
                        posKeywords = new List<string>(posKeywordsRaw.Split(new String[] { "," }, StringSplitOptions.None));
                    }
                    else
                    {
                        posKeywords = new List<string>() { posKeywordsRaw };
                    }
                }

                // Filter entries are kept exactly as split, including any leading space, because
                // the containsFilterContent overloads compare them without trimming.
                if (!String.IsNullOrEmpty(mailFilterRaw))
                {
                    if (mailFilterRaw.Contains(","))
                    {
                        mailAddressesFilter = new List<string>(mailFilterRaw.Split(new String[] { "," }, StringSplitOptions.None));
                    }
                    else
                    {
                        mailAddressesFilter = new List<string>() { mailFilterRaw };
                    }
                }



                //calc
                var interimDaysToCheck = daysToCheckRaw.Split(new string[] { "|" }, StringSplitOptions.None);
                // daysToCheckRaw has the form count|unit: "2|weeks" gives 14, "3|days" gives 3,
                // and any other unit is read as days. Text without "|" makes index 1 throw, and a
                // non-numeric count makes int.Parse throw; both end as unknownInitErr.
                switch (interimDaysToCheck[1])
                {
                    case @"days":
                        daysToCheck = int.Parse(interimDaysToCheck[0]);
                        break;

                    case @"weeks":
                        {
                            daysToCheck = int.Parse(interimDaysToCheck[0]) * 7;
                        }
                        break;

                    default:
                        daysToCheck = int.Parse(interimDaysToCheck[0]);
                        break;
                }

                // Removes the cached result file once it is older than daysToCheck, which forces a
                // fresh mail check below. deleteDate still holds DateTime.MinValue here, so
                // resetCurrentResult measures the file's age from midnight of the day it was
                // written.
                resetCurrentResult(Guid, daysToCheck, deleteDate);

                // Start of the search window: with daysToCheck 7 and the current time at noon,
                // only mails received after noon seven days ago are considered.
                deleteDate = DateTime.Now.AddDays(-daysToCheck);
                // The connection test runs only when alreadyRan is false. Failures arrive as
                // exceptions caught below, and the returned flag is ignored.
                if (alreadyRan == false)
                {
                    switch (config.UsedProtocol)
                    {
                        case SupportedProtocol.POP3:
                            isPOPConnectOK(config);
                            break;

                        case SupportedProtocol.IMAP:
                            isImapConnectOK(config);
                            break;

                        case SupportedProtocol.EXCHANGE:
                            isExchangeConnectOK(config);
                            break;
                        case SupportedProtocol.EXCHANGE_ONLINE:
                            
                            isExchangeOnlineConnectOK(config);
                            break;

                        // Reached when config.UsedProtocol is none of the four handled values; the
                        // Error state set here also keeps the check phase from running.
                        default:
                            result.State = ResultState.Error;
                            oldMessage.AppendLine("--ERROR: No supported protocol chosen. Please select between POP3, IMAP, Exchange or Exchange Online!");
                            result.addValue("noSptProt", new ResultValue(ResultState.Error));
                            break;
                    }
                }
            }
            catch (MailRobotException mailEx)
            {
                // The ErrorCase carried by the exception picks the result key and text in
                // reportException; the state becomes Error, so the check phase below is skipped.
                result = reportException(mailEx, result);
            }
            catch (Exception ex)
            {
                // Any other exception, such as unreadable time or span text or a failure while
                // building MailConfig, is logged and reported as unknownInitErr.
                log4.Error("MailRobot, funcs, init", ex);
                oldMessage.AppendLine("An unknown error occured during the initialisation of our Mail Robot check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            //from here, everything should be working
            if (result.State == ResultState.OK)
            {
                // Runs only when initialisation left the result OK; any other state goes straight
                // to copying the report text into the result.
                try
                {
                    DateTime now = DateTime.Now;


                    MailRobotResult mailResult = null;
                    // dl is the deletion cutoff. It stays DateTime.MinValue when
                    // DeleteMailsForSpan is -1, which each checkVia… method reads as deletion off;
                    // otherwise it is now minus that many days, e.g. 30 selects mails older than
                    // 30 days.
                    DateTime dl = DateTime.MinValue;

                    if (config.DeleteMailsForSpan != -1)
                    {
                        dl = DateTime.Now.AddDays(-config.DeleteMailsForSpan);
                    }



                    // Three cases. Past the start time with no cached file, a new check runs and
                    // is saved. Before the start time on a first run, only "monitoring started" is
                    // reported. Before the start time on later runs with no cached file, the state
                    // becomes ParamsMissing.
                    if (now > compareDate)
                    {
                        // An existing file means an earlier result is still valid, so the mailbox
                        // is not contacted again until resetCurrentResult deletes the file.
                        if (!doesSaveGameExists(Guid))
                        {
                            switch (config.UsedProtocol)
                            {
                                case SupportedProtocol.POP3:
                                    mailResult = checkViaPop(config, mailAddressesFilter, badKeywords, posKeywords, deleteDate, dl);
                                    break;

                                case SupportedProtocol.IMAP:
                                    mailResult = checkViaImap(config, mailAddressesFilter, badKeywords, posKeywords, deleteDate, dl);
                                    break;

                                case SupportedProtocol.EXCHANGE:
                                    mailResult = checkViaExchange(config, mailAddressesFilter, badKeywords, posKeywords, deleteDate, dl);
                                    break;

                                case SupportedProtocol.EXCHANGE_ONLINE:
                                    mailResult = checkViaExchangeOnline(config, mailAddressesFilter, badKeywords, posKeywords, deleteDate, dl);
                                    break;

                                default:
                                    result.State = ResultState.Error;
                                    oldMessage.AppendLine("--ERROR: No supported protocol chosen. Please select between POP3, IMAP, Exchange or Exchange Online!");
                                    result.addValue("noSptProt", new ResultValue(ResultState.Error));
                                    break;
                            }
                            //save Mail result, so we can check less often
                            saveCurrentResult(mailResult, Guid);
                        }
                    }
                    else if (!alreadyRan)
                    {
                        log4.Debug("send monitoring started!");
                        oldMessage.AppendLine("Monitoring  started");
                        // "monStarted" tells the caller monitoring has begun before any mail was
                        // read; no file is written in this case.
                        result.addValue("monStarted", new ResultValue(ResultState.OK));
                        alreadyRan = true;

                    }
                    else
                    {
                        if (!doesSaveGameExists(Guid))
                        {
                            // ParamsMissing signals that the start time has not passed yet and
                            // there is still no stored result to report.
                            result.State = ResultState.ParamsMissing;

                            log4.Debug("send param missing because already ran and no result yet available!");
                        }
                    }


                    // Reports from the stored file, whether it was just written or left by an
                    // earlier run. If saving failed, no file exists and no counts are added.
                    if (doesSaveGameExists(Guid))
                    {
                        ResultValue conditions = new ResultValue(ResultState.Info);
                        ResultValue statsRes = null;
                        // loadCurrentResult returns null when the file cannot be read or parsed;
                        // the member accesses below then throw, which ends in the unknownErr
                        // handler.
                        mailResult = loadCurrentResult(Guid);
                        // The file's last write time is shown as the time the check was done.
                        FileInfo fileInfo = new FileInfo(Path.Combine(MAIL_RESULT_SAVE_PATH, Guid));

                        oldMessage.AppendLine("--INFO: Check done at " + fileInfo.LastWriteTime.ToString());

                        //conditions
                        string conditionOneString;
                        bool conditionOneResult;


                        string conditionTwoString;
                        bool conditionTwoResult;



                        // Pass rule: with minEmailCount above 0, at least that many positive mails
                        // are needed and bad mails are ignored; with 0, there must be no bad
                        // mails; a negative value never passes. Example: minimum 3 with 2 positive
                        // mails gives Error; minimum 0 with 5 positive and 1 bad also gives Error.
                        if ((mailResult.PosMails.Count >= minEmailCount && minEmailCount > 0) || (minEmailCount == 0 && mailResult.PosMails.Count >= 0 && mailResult.BadMails.Count == 0))
                        {
                            statsRes = new ResultValue(ResultState.OK);
                            oldMessage.AppendLine("---OK: " + mailResult.PosMails.Count + " positive emails found!");
                            oldMessage.AppendLine("---OK: " + mailResult.BadMails.Count + " bad emails found!");
                        }
                        else
                        {
                            statsRes = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;

                            oldMessage.AppendLine("---ERROR: " + mailResult.PosMails.Count + " positive emails found!");
                            oldMessage.AppendLine("---ERROR: " + mailResult.BadMails.Count + " bad emails found!");
                        }

                        // Condition one mirrors the first half of the pass rule, and its text
                        // shows the actual comparison, e.g. "2>=3".
                        conditionOneString = mailResult.PosMails.Count + ">=" + minEmailCount;

                        conditionOneResult = (mailResult.PosMails.Count >= minEmailCount && minEmailCount > 0);

                        conditions.addValue("con1", conditionOneString);

                        // With minEmailCount 0 the first condition does not decide the outcome, so
                        // it is marked Info with "notImportant".
                        if (minEmailCount == 0)
                        {
                            conditions.addValue("con1Result", "notImportant");
                            conditions.addValue("con1State", ResultState.Info);
                        }
                        else
                        {
                            conditions.addValue("con1Result", conditionOneResult.ToString());
                            if (conditionOneResult)
                            {
                                conditions.addValue("con1State", ResultState.OK);
                            }
                            else
                            {
                                conditions.addValue("con1State", ResultState.Error);
                            }
                        }
                        // Condition two's text is built from the number of configured positive
                        // keywords and the bad-mail count, e.g. "2>= 0 & 1== 0"; its boolean
                        // result equals the second half of the pass rule.
                        conditionTwoString = posKeywords.Count + ">= 0 & " + mailResult.BadMails.Count + "== 0";

                        conditionTwoResult = (minEmailCount == 0 && posKeywords.Count >= 0 && mailResult.BadMails.Count == 0);


                        conditions.addValue("con2", conditionTwoString);

                        // Only one condition is decisive: with minEmailCount above 0 this one is
                        // marked Info. A negative minEmailCount leaves both conditions evaluated
                        // as false with Error.
                        if (minEmailCount > 0)
                        {
                            conditions.addValue("con2Result", "notImportant");
                            conditions.addValue("con2State", ResultState.Info);
                        }
                        else
                        {
                            conditions.addValue("con2Result", conditionTwoResult.ToString());
                            if (conditionTwoResult)
                            {
                                conditions.addValue("con2State", ResultState.OK);
                            }
                            else
                            {
                                conditions.addValue("con2State", ResultState.Error);
                            }
                        }

                        result.addValue("conditionInfo", conditions);

                        // statsRes carries the counts and the check time. posState or badState
                        // repeats the overall state, whichever count decided the outcome, and the
                        // other one is Info.
                        statsRes.addValue("time", fileInfo.LastWriteTime.ToString());
                        statsRes.addValue("posCnt", mailResult.PosMails.Count);
                        statsRes.addValue("badCnt", mailResult.BadMails.Count);

                        if (minEmailCount > 0)
                        {
                            statsRes.addValue("posState", statsRes.State);
                            statsRes.addValue("badState", ResultState.Info);
                        }
                        else
                        {
                            statsRes.addValue("posState", ResultState.Info);
                            statsRes.addValue("badState", statsRes.State);
                        }

                        result.addValue("robotSummary", statsRes);

                        // At most nine mails are listed: count is incremented before the test, so
                        // it passes for 1 to 9 and fails from the tenth on. The counts above still
                        // include every mail.
                        if (mailResult.PosMails.Count > 0)
                        {
                            int count = 0;
                            oldMessage.AppendLine("");
                            oldMessage.AppendLine("Positive emails found");
                            oldMessage.AppendLine("-------------------------------------");
                            foreach (MailObject mail in mailResult.PosMails)
                            {
                                count++;
                                if (count < 10)
                                {

                                    ResultValue printSettings = new ResultValue(ResultState.Info);
                                    oldMessage.AppendLine("---From: " + mail.EmailFrom);
                                    oldMessage.AppendLine("---Date: " + mail.Date.ToString());

                                    printSettings.addValue("from", mail.EmailFrom);
                                    printSettings.addValue("date", mail.Date);


                                    // A positive mail has no positive location only when no
                                    // positive keywords are configured, so its subject is shown
                                    // instead. Otherwise there is one entry per matched location,
                                    // in the order checkForKeywords recorded them.
                                    if (mail.PosKeywordsLocs.Count == 0)
                                    {
                                        oldMessage.AppendLine("---Subject: " + mail.Subject);
                                        printSettings.addValue("subj", mail.Subject);
                                    }
                                    else
                                    {
                                        foreach (KeywordLocation loc in mail.PosKeywordsLocs)
                                        {
                                            switch (loc)
                                            {
                                                case KeywordLocation.Body:
                                                    // The body here is the stored text, which the check
                                                    // methods have already cut to at most 300
                                                    // characters.
                                                    oldMessage.AppendLine("---Body: " + mail.Body);
                                                    printSettings.addValue("body", mail.Body);
                                                    break;

                                                case KeywordLocation.Subject:
                                                    oldMessage.AppendLine("---Subject: " + mail.Subject);
                                                    printSettings.addValue("subj", mail.Subject);
                                                    break;

                                                case KeywordLocation.Attachment:
                                                    oldMessage.AppendLine("-----keyword found in attachment!");
                                                    printSettings.addValue("isInAtt", 1);
                                                    break;
                                            }
                                        }
                                    }
                                    result.addValue("posList", printSettings);
                                    oldMessage.AppendLine("");
                                }
                            }
                        }

                        // Bad mails are listed with the same nine-entry limit, but the body is
                        // always added after the locations, so a body match is only flagged with
                        // "inBody".
                        if (mailResult.BadMails.Count > 0)
                        {
                            int count = 0;
                            oldMessage.AppendLine("");
                            oldMessage.AppendLine("Bad emails found");
                            oldMessage.AppendLine("-------------------------------------");
                            foreach (MailObject mail in mailResult.BadMails)
                            {
                                count++;
                                if (count < 10)
                                {

                                    ResultValue printSettings = new ResultValue(ResultState.Info);
                                    oldMessage.AppendLine("---From: " + mail.EmailFrom);
                                    oldMessage.AppendLine("---Date: " + mail.Date.ToString());

                                    printSettings.addValue("from", mail.EmailFrom);
                                    printSettings.addValue("date", mail.Date);

                                    // A bad mail can have no bad location: when positive keywords
                                    // are configured and none matched, the mail is counted as bad
                                    // without any bad keyword.
                                    if (mail.BadKeywordLocs.Count == 0)
                                    {
                                        string subj = string.Empty;
                                        if (!String.IsNullOrEmpty(mail.Subject))
                                        {
                                            subj = mail.Subject;
                                        }
                                        oldMessage.AppendLine("---Subject: " + subj);
                                        printSettings.addValue("subj", subj);
                                    }
                                    else
                                    {
                                        foreach (KeywordLocation loc in mail.BadKeywordLocs)
                                        {
                                            switch (loc)
                                            {
                                                case KeywordLocation.Body:
                                                    printSettings.addValue("inBody", 1);
                                                    break;

                                                case KeywordLocation.Subject:
                                                    oldMessage.AppendLine("---Subject: " + mail.Subject);
                                                    printSettings.addValue("subj", mail.Subject);
                                                    break;

                                                case KeywordLocation.Attachment:
                                                    oldMessage.AppendLine("-----keyword found in attachment!");
                                                    printSettings.addValue("isInAtt", 1);
                                                    break;
                                            }
                                        }
                                    }

                                    oldMessage.AppendLine("-----Body: " + mail.Body);
                                    printSettings.addValue("body", mail.Body);
                                    result.addValue("negList", printSettings);
                                    oldMessage.AppendLine("");
                                }
                            }
                        }
                    }
                }
                catch (MailRobotException mailEx)
                {
                    // Failures of the check itself, including those rethrown by the checkVia…
                    // methods, are reported the same way as in initialisation.
                    result = reportException(mailEx, result);
                }
                catch (Exception ex)
                {
                    // Anything not classified, including a null result read back from the file, is
                    // logged and reported as unknownErr.
                    log4.Error("MailRobot, funcs, exec", ex);
                    oldMessage.AppendLine("An unknown error occured during the execution of our Mail Robot check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }
            }
            // The message holds every section appended above, including error text added by
            // reportException.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Checks the given pop3 settings
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        private Boolean isPOPConnectOK(MailConfig config)
        {
            // Returns true after a successful login; any failure becomes a MailRobotException, so
            // false is never returned here.
            Pop3Client popClient = new Pop3Client();

            int port = 0;
            Boolean isValid = false;

            if (config.UseSSL)
            {
                port = POP_SSL_PORT;
            }
            else
            {
                port = POP_PORT;
            }
            try
            {
                if (config.UseSSL)
                {
                    // TLS 1.2 is allowed alongside the framework default, and the boolean Connect
                    // overload encrypts from the start on port 995.
                    popClient.SslProtocols = SslProtocols.Tls12 | SslProtocols.Default;
                    popClient.Connect(config.MailServer, port, config.UseSSL);
                }
                else
                {
                    // A plain connection on port 110 with no TLS upgrade, because
                    // SecureSocketOptions.None is requested.
                    popClient.Connect(config.MailServer, port, SecureSocketOptions.None);
                }

                popClient.Authenticate(config.MailLoginUser, config.MailLoginPass);
                isValid = true;
            }

            catch (Exception ex3)
            {//pop3 err //credentials, connect?
                log4.Error("MailRobot, validate, pop3 error, unknown", ex3);
                MailRobotException mailEx = new MailRobotException();
                // Classification uses the message text: "Authentication failed" means wrong
                // credentials, a SocketException means the server is unreachable, anything else is
                // unknown. No OriginalEx is attached here, so reportException adds no "msg" value.
                if (ex3.Message.Contains("Authentication failed"))
                {
                    mailEx.ErrorCase = ErrorCase.CredentialErr;
                }
                else if (ex3 is SocketException)
                {
                    mailEx.ErrorCase = ErrorCase.ServerNotAvailable;
                }
                else
                {
                    mailEx.ErrorCase = ErrorCase.UnknownError;
                }

                throw mailEx;
            }
            finally
            {
                try
                {
                    // Disconnect(true) sends QUIT before closing; errors while disconnecting are
                    // ignored so they cannot replace the outcome above.
                    if (popClient.IsConnected)
                    {
                        popClient.Disconnect(true);
                    }
                }
                catch
                {
                    //do not report in log, should be ok
                }
            }

            return isValid;
        }


        /// <summary>
        /// Checks the given imap settings
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        private Boolean isImapConnectOK(MailConfig config)
        {
            // Port 143 is used unless SSL is set, which switches to 993.
            int port = IMAP_PORT;
            Boolean isValid = false;
            if (config.UseSSL)
            {
                port = IMAP_SSL_PORT;
            }

            ImapClient client = null;
            try
            {
                client = new ImapClient();
                // For SSL, TLS 1.0 to 1.2 are allowed and the connection is encrypted from the
                // start on port 993.
                if (config.UseSSL)
                {
                    //newer needs it!
                    client.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
                    client.Connect(config.MailServer, port, config.UseSSL);
                }
                else
                {
                    client.Connect(config.MailServer, port, SecureSocketOptions.None);
                }
                // Login happens only when Connect left the client connected; if it did not, the
                // method returns false without throwing.
                if (client.IsConnected)
                {
                    try
                    {
                        client.Authenticate(config.MailLoginUser, config.MailLoginPass);
                        isValid = true;
                    }

                    catch (Exception ex)
                    {
                        log4.Error("MailRobot, validate,imap login error, ", ex);
                        MailRobotException mailEx = new MailRobotException();
                        // Login failures are classified by message text or SocketException, and
                        // the cause is kept in OriginalEx so reportException can show its message.
                        if (ex.Message.Contains("Authentication failed"))
                        {
                            mailEx.ErrorCase = ErrorCase.CredentialErr;
                        }
                        else if (ex is SocketException)
                        {
                            mailEx.ErrorCase = ErrorCase.ServerNotAvailable;
                        }
                        else
                        {
                            mailEx.ErrorCase = ErrorCase.UnknownError;
                        }
                        mailEx.OriginalEx = ex;
                        throw mailEx;
                    }
                }
            }

            catch (MailRobotException)
            {
                // The MailRobotException built by the login handler is rethrown unchanged, so the
                // general handler below cannot classify it a second time.
                throw;
            }
            catch (Exception ex2)
            {
                //imap err //credentials, connect?
                log4.Error("MailRobot, validate,imap connect error, ", ex2);
                // Connect-stage failures get the same text-based classification as login failures.
                MailRobotException mailEx = new MailRobotException();
                if (ex2.Message.Contains("Authentication failed"))
                {
                    mailEx.ErrorCase = ErrorCase.CredentialErr;
                }
                else if (ex2 is SocketException)
                {
                    mailEx.ErrorCase = ErrorCase.ServerNotAvailable;
                }
                else
                {
                    mailEx.ErrorCase = ErrorCase.UnknownError;
                }
                mailEx.OriginalEx = ex2;
                throw mailEx;
            }

            finally
            {
                try
                {
                    // Disconnect and Dispose run on every path; the null check covers a failure
                    // before the client was assigned.
                    if (client != null)
                    {
                        if (client.IsConnected)
                        {
                            client.Disconnect(true);
                        }
                        client.Dispose();
                        client = null;
                    }
                }
                catch (Exception)
                {
                    //do not report, should be ok
                }
            }
            return isValid;
        }


        /// <summary>
        /// Checks the given exchange master settings
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        private Boolean isExchangeConnectOK(MailConfig config)
        {
            ExchangeService service = null;
            Boolean isValid = false;
            try
            {
                // The version is looked up once per instance; an empty result leaves the field
                // empty, so the lookup is repeated on the next call.
                if(detectedExchangeVersion == "")
                {
                    detectedExchangeVersion = getExchangeServerVersion(config.ExchangeServer);
                }
                
                // Version tests are substring checks on the stored text in this order, so "15.1"
                // is tested before "15.0". This method maps 15.1 to Exchange2013_SP1, while
                // checkViaExchange maps it to Exchange2016.
                ExchangeVersion exchangeVersion = ExchangeVersion.Exchange2007_SP1;

                Boolean specificVersionFound = false;

                //could not simply use the build number, because the Ex client api (and its versions) are split into all major release versions ( tread lightly round here ;-) )
                if (detectedExchangeVersion.Contains("15.1"))
                {
                    exchangeVersion = ExchangeVersion.Exchange2013_SP1;
                }
                else if (detectedExchangeVersion.Contains("15.0"))
                {
                    exchangeVersion = ExchangeVersion.Exchange2013;
                }
                else if (detectedExchangeVersion.Contains("14.1"))
                {
                    exchangeVersion = ExchangeVersion.Exchange2010_SP1;
                }
                else if (detectedExchangeVersion.Contains("14.0"))
                {
                    exchangeVersion = ExchangeVersion.Exchange2010;
                }
                else if (detectedExchangeVersion.Contains("14.2") || detectedExchangeVersion.Contains("14.3"))
                {
                    exchangeVersion = ExchangeVersion.Exchange2010_SP2;
                }
                else if (detectedExchangeVersion.Contains("8."))
                {
                    exchangeVersion = ExchangeVersion.Exchange2007_SP1;
                }
                else
                {
                    // Text matching none of the tests, including an empty lookup result, sets
                    // specificVersionFound, which selects the parameterless ExchangeService
                    // constructor and the library's default requested version.
                    specificVersionFound = true;
                }

                if (specificVersionFound)
                {
                    service = new ExchangeService();
                }
                else
                {
                    service = new ExchangeService(exchangeVersion);
                }

                // Without an explicit EWS URL the endpoint is found by Autodiscover, using
                // ExchangeEmail when set and the login name otherwise; Autodiscover failures are
                // classified by the outer handler from their message.
                if (String.IsNullOrEmpty(config.ExchangeEWSUrl))
                {
                    if (string.IsNullOrEmpty(config.ExchangeEmail))
                    {
                        service.AutodiscoverUrl(config.MailLoginUser);
                    }
                    else
                    {
                        service.AutodiscoverUrl(config.ExchangeEmail);
                    }
                }
                else
                {
                    service.Url = new Uri(config.ExchangeEWSUrl);
                }
                //if app is empty, perform credential login
                if (string.IsNullOrEmpty(config.AppID))
                {
                    service.UseDefaultCredentials = false;
                    String domain = string.Empty;
                    try
                    {
                        if (config.MailLoginUser.Contains("\\"))
                        {
                            domain = config.MailLoginUser.Split(new string[] { "\\" }, StringSplitOptions.None)[0].ToString();
                            config.MailLoginUser = config.MailLoginUser.Split(new string[] { "\\" }, StringSplitOptions.None)[1].ToString();
                        }
                    }
                    catch (Exception) { }
                    if(domain != String.Empty)
                    {
                        service.Credentials = new WebCredentials(config.MailLoginUser, config.MailLoginPass, domain);
                    }
                    else
                    {
                        service.Credentials = new WebCredentials(config.MailLoginUser, config.MailLoginPass);
                    }                    
                }
                else //azure app login (tested with exchange online)
                {
                    // The new token is stored in azureToken, so the following checkViaExchange
                    // call can reuse it instead of requesting another.
                    if (AZTokenRefresher.aquireNewToken(this.azureToken))
                    {
                        this.azureToken = AZTokenRefresher.refreshToken("https://outlook.office365.com/.default", config.MailLoginUser, config.AppID, config.MailLoginPass);
                    }

                    service.Credentials = new OAuthCredentials(this.azureToken.AccessToken);
               
                    // The app identity acts for ExchangeEmail through impersonation, and the
                    // X-AnchorMailbox header routes the requests to that mailbox.
                    service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, config.ExchangeEmail);
                    service.HttpHeaders.Add("X-AnchorMailbox", config.ExchangeEmail);                     
                }
                try
                {
                    // Lists at most 50 inbox items by id and loads the sender of only the first
                    // one, which exercises the endpoint, the credentials and mailbox access
                    // without reading mail content.
                    PropertySet ps = new PropertySet(BasePropertySet.IdOnly);
                    ItemView iv = new ItemView(50);
                    iv.PropertySet = ps;

                    FindItemsResults<Item> findResultsInbox = service.FindItems(WellKnownFolderName.Inbox, iv);
                    foreach (EmailMessage emailItem in findResultsInbox)
                    {
                        emailItem.Load(new PropertySet(EmailMessageSchema.Sender));
                        break;
                    }

                    isValid = true;
                }
                catch (ServiceResponseException ex5)//exchange err
                {
                    MailRobotException mailEx = new MailRobotException();
                    // A ServiceResponseException whose message contains its own type name is
                    // treated as a transient request error: after 20 seconds the listing is
                    // retried once, this time loading the sender of every returned item.
                    if (ex5.Message.Contains("Microsoft.Exchange.WebServices.Data.ServiceResponseException")) //request error
                    {
                        System.Threading.Thread.Sleep(20000);
                        try
                        {
                            FindItemsResults<Item> findResultsInbox = service.FindItems(WellKnownFolderName.Inbox, new ItemView(50));
                            foreach (EmailMessage emailItem in findResultsInbox)
                            {
                                emailItem.Load(new PropertySet(EmailMessageSchema.Sender));
                            }
                            isValid = true;
                        }
                        catch (ServiceResponseException ex7)
                        {
                            log4.Error("MailRobot, validate,exchange service response error, ", ex7);
                            mailEx.OriginalEx = ex7;
                            // Retry failures are classified by message: "401" as credentials, the
                            // "cannot service this request" text as a request error, anything else
                            // as unknown.
                            if (ex7.Message.Contains("401"))
                            {
                                mailEx.ErrorCase = ErrorCase.CredentialErr;
                            }
                            else if (ex7.Message.Contains("The server cannot service this request right now. Try again later"))
                            {
                                mailEx.ErrorCase = ErrorCase.EWS_RequestError;
                            }
                            else
                            {
                                mailEx.ErrorCase = ErrorCase.UnknownError;
                            }
                        }
                    }
                    else
                    {
                        mailEx.ErrorCase = ErrorCase.UnknownError;
                        mailEx.OriginalEx = ex5;
                    }
                    throw mailEx;
                }
            }
            catch (Exception ex3)
            {
                //exchange err
                log4.Error("MailRobot, validate,exchange generic error, ", ex3);
                MailRobotException mailEx = new MailRobotException();

                // This handler catches every exception from the try above, including the
                // MailRobotException thrown there, and classifies it by its message text: "(401)",
                // the Autodiscover text or the unsupported-version text.
                if (ex3.Message.Contains("(401)")) //credentaiols
                {
                    mailEx.ErrorCase = ErrorCase.CredentialErr;
                }
                else if (ex3.Message.Contains("The Autodiscover service couldn't be located"))
                {
                    mailEx.ErrorCase = ErrorCase.EWS_AutodiscoverError;
                }
                else if (ex3.Message.Contains("doesn't support the requested version"))
                {
                    mailEx.ErrorCase = ErrorCase.EWS_UnsupportedVersion;
                }
                else
                {
                    mailEx.ErrorCase = ErrorCase.UnknownError;
                }
                mailEx.OriginalEx = ex3;
                throw mailEx;
            }
            finally
            {
                try
                {
                    service = null;
                }
                catch (Exception)
                {
                    //dispose failed
                }
            }
            return isValid;
        }

        private bool isExchangeOnlineConnectOK(MailConfig config)
        {
            try
            {
                // Requests a single inbox message with only its id; reaching the return means the
                // client could authenticate and read the mailbox.
                exchangeOnlineGraphClient.GetFolderMessages(config, "inbox", "id", 1);
                return true;
            }
            catch (MailRobotException)
            {
                // A MailRobotException from the client already carries its ErrorCase and passes
                // through unchanged; any other exception is logged and becomes UnknownError.
                throw;
            }
            catch (Exception ex)
            {
                log4.Error("MailRobot, validate, exchange online generic error", ex);
                throw CreateMailRobotException(ErrorCase.UnknownError, ex);
            }
        }


        /// <summary>
        /// Checks for mails, for the given imap settings
        /// </summary>
        /// <param name="config"></param>
        /// <param name="mailAddressesFilter"></param>
        /// <param name="badKeywords"></param>
        /// <param name="posKeywords"></param>
        /// <param name="compareDate"></param>
        /// <param name="deleteDate"></param>
        /// <returns></returns>
        public MailRobotResult checkViaImap(MailConfig config, List<string> mailAddressesFilter, List<string> badKeywords, List<string> posKeywords, DateTime compareDate, DateTime deleteDate)
        {
            // Returns the mails received after compareDate, sorted into PosMails and BadMails; a
            // deleteDate of DateTime.MinValue turns deletion off. Every failure except those in
            // the deletion step ends as a MailRobotException.
            MailRobotResult mailResult = new MailRobotResult();
            int port = IMAP_PORT;
            if (config.UseSSL)
            {
                port = IMAP_SSL_PORT;
            }
            ImapClient client = new ImapClient();
            try
            {

                if (config.UseSSL)
                {
                    //newer needs it!

                    client.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
                    client.Connect(config.MailServer, port, config.UseSSL);
                }
                else
                {
                    client.Connect(config.MailServer, port, SecureSocketOptions.None);
                }
                // Connect normally throws on failure; this guard covers a return without a live
                // connection.
                if (!client.IsConnected)
                {
                    
                    log4.Error("MailRobot, validate,imap error, connect error");
                    throw new MailRobotException() { ErrorCase = ErrorCase.ServerNotAvailable, OriginalEx = null };
                }

                if (client.IsConnected)
                {
                    //account lockout scenario: account was already locked, this is the first try to connect since the lock
                    //first try will result in an exception and the second will be ignored...many retry logics do not trigger an exception prior to the lockout
                    try
                    {
                        client.Authenticate(config.MailLoginUser, config.MailLoginPass);
                    }
                    catch (Exception)
                    {
                        // The retry waits 15 seconds; a second failure propagates to the handler
                        // at the end of the method and is classified there.
                        Thread.Sleep(15000);
                        client.Authenticate(config.MailLoginUser, config.MailLoginPass);
                    }
                    // A login that returned without error but left the client unauthenticated is
                    // reported as a credential error.
                    if (!client.IsAuthenticated)
                    {
                        log4.Error("MailRobot, validate,imap error, credential error");
                        throw new MailRobotException() { ErrorCase = ErrorCase.CredentialErr, OriginalEx = null };
                    }
                    var inbox = client.Inbox;
                    // Opened read-write because the deletion step below sets Deleted flags and
                    // expunges in this same folder.
                    client.Inbox.Open(FolderAccess.ReadWrite);
                    // The window is sent as an age in seconds: a compareDate two days back gives
                    // 172800, and the server returns only messages younger than that. An int holds
                    // spans up to about 68 years.
                    int secondsToCompareDate = (int)(DateTime.Now - compareDate).TotalSeconds;
                    var uids = inbox.Search(SearchQuery.YoungerThan(secondsToCompareDate));

                    // Envelope and preview are fetched together, so the address filter can run
                    // before any full message is downloaded.
                    foreach (IMessageSummary message in inbox.Fetch(uids, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.PreviewText))
                    {
                        //check address
                        String addressFrom = message.Envelope.From.Mailboxes.FirstOrDefault().Address;
                        if (mailAddressesFilter.Count > 0)
                        {
                            log4.Debug("containsFilterContent(mailAddressesFilter, msg.From.Address):" + containsFilterContent(mailAddressesFilter, addressFrom));
                            log4.Debug("containsFilterContent(mailAddressesFilter, msg.To): " + containsFilterContent(mailAddressesFilter, message.Envelope.To.Mailboxes.ToList()));
                            log4.Debug("...negate both values... and combine with AND");
                            log4.Debug("msg.From:" + addressFrom + "||");
                            foreach (var to in message.Envelope.To.Mailboxes)
                            {
                                log4.Debug("msg.To:" + to.Address.ToString() + "||");
                            }
                            foreach (var compareTo in mailAddressesFilter)
                            {
                                log4.Debug("compareTo:" + compareTo + "||");
                            }
                            // A message is kept when its sender contains any filter entry as a
                            // substring or any To address equals an entry exactly; otherwise it is
                            // skipped without downloading it.
                            if (!containsFilterContent(mailAddressesFilter, addressFrom) && !containsFilterContent(mailAddressesFilter, message.Envelope.To.Mailboxes.ToList()))
                            {
                                log4.Debug("Step over (continue)");
                                continue;
                            }
                        }
                        // The full MIME message is downloaded only after the filter; plain text is
                        // preferred over HTML as the text to search.
                        var msg = inbox.GetMessage(message.UniqueId);
                        String bodyText = string.Empty;
                        if(!string.IsNullOrEmpty(msg.TextBody))
                        {
                            bodyText = msg.TextBody;
                        }
                        else if (!string.IsNullOrEmpty(msg.HtmlBody))
                        {
                            bodyText = msg.HtmlBody;
                        }
                        MailObject obj = new MailObject();
                        obj.Date = msg.Date.LocalDateTime;
                        obj.EmailFrom = addressFrom;
                        try
                        {
                            // An empty To list makes FirstOrDefault return null; the resulting
                            // exception is swallowed and EmailTo stays unset.
                            obj.EmailTo = message.Envelope.To.Mailboxes.ToList().FirstOrDefault().Address;
                        }
                        catch (Exception)
                        {
                        }
                        string subjectText = string.Empty;
                        if (!string.IsNullOrEmpty(msg.Subject))
                        {
                            subjectText = msg.Subject;
                        }
                        obj.Subject = subjectText;

                        // Keywords are matched against the full body before it is cut to 300
                        // characters for storage, so a keyword beyond the cut still counts.
                        obj = checkForKeywords(badKeywords, posKeywords, bodyText, KeywordLocation.Body, obj);
                        if (bodyText.Length > 300)
                        {
                            bodyText = bodyText.Substring(0, 300);
                        }
                        obj.Body = bodyText;
                        string subj = string.Empty;
                        if (!string.IsNullOrEmpty(msg.Subject))
                        {
                            subj = obj.Subject;
                        }
                        // Locations are recorded body first, then subject, then each attachment,
                        // and the report prints them in that order.
                        obj = checkForKeywords(badKeywords, posKeywords, subj, KeywordLocation.Subject, obj);
                        foreach (var atts in msg.Attachments)
                        {
                            try
                            {
                                // Only TextPart attachments are searched; any other part type
                                // fails the cast and is skipped.
                                string interim = ((TextPart)atts).Text;
                                obj = checkForKeywords(badKeywords, posKeywords, interim, KeywordLocation.Attachment, obj);
                            }
                            catch (Exception) { }
                        }

                        // Positive when any location matched a positive keyword, or when no
                        // positive keywords are configured and nothing bad matched; otherwise bad.
                        // A positive match anywhere wins, e.g. a bad word in the body with a good
                        // word in the subject makes the mail positive.
                        if (obj.PosKeywordsLocs.Count > 0 || (obj.PosKeywordsLocs.Count == 0 && obj.BadKeywordLocs.Count == 0 && posKeywords.Count == 0))
                        {
                            mailResult.PosMails.Add(obj);
                        }
                        else
                        {
                            mailResult.BadMails.Add(obj);
                        }
                    }

                    //delete old mails
                    try
                    {
                        if (deleteDate != DateTime.MinValue)
                        {
                            // IMAP date searches compare dates without time of day, so messages
                            // delivered on days before deleteDate's day are candidates; the same
                            // address filter limits deletion to monitored mails.
                            var uids2 = inbox.Search(SearchQuery.DeliveredBefore(deleteDate));
                            foreach (IMessageSummary item in inbox.Fetch(uids2, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope))
                            {
                                MessageSummary summary = (MessageSummary)item;
                                if (mailAddressesFilter.Count > 0)
                                {
                                    String addressFrom = summary.Envelope.From.Mailboxes.FirstOrDefault().Address;
                                    if (!containsFilterContent(mailAddressesFilter, addressFrom) && !containsFilterContent(mailAddressesFilter, summary.Envelope.To.Mailboxes.ToList()))
                                    {
                                        continue;
                                    }
                                }
                                // The flag is added silently (third argument true), and nothing is
                                // removed before Expunge.
                                client.Inbox.AddFlags(summary.UniqueId, MessageFlags.Deleted, true);
                            }
                        }
                        // Expunge runs even when deletion is off, so any message already carrying
                        // the Deleted flag is removed. Errors in this whole step are ignored so
                        // the collected result is still returned.
                        client.Inbox.Expunge();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (MailRobotException mailEx)
            {
                // Failures already classified above pass through unchanged.
                throw mailEx;
            }
            catch (Exception ex)
            {
                // Other errors get the same message-text and SocketException classification as the
                // connection test, with the cause kept in OriginalEx.
                log4.Error("MailRobot, validate,imap error, unknown error", ex);
                MailRobotException mailEx = new MailRobotException();
                if (ex.Message.Contains("Authentication failed"))
                {
                    mailEx.ErrorCase = ErrorCase.CredentialErr;
                }
                else if (ex is SocketException)
                {
                    mailEx.ErrorCase = ErrorCase.ServerNotAvailable;
                }
                else
                {
                    mailEx.ErrorCase = ErrorCase.UnknownError;
                }
                mailEx.OriginalEx = ex;
                throw mailEx;
            }
            finally
            {
                try
                {
                    if (client != null)
                    {
                        if (client.IsConnected)
                            client.Disconnect(true);
                        client.Dispose();
                        client = null;
                    }
                }
                catch (Exception)
                {
                    //do not report in log, should be ok
                }
            }

            return mailResult;
        }


        /// <summary>
        /// Checks for mails, for the given pop3 settings
        /// </summary>
        /// <param name="config"></param>
        /// <param name="mailAddressesFilter"></param>
        /// <param name="badKeywords"></param>
        /// <param name="posKeywords"></param>
        /// <param name="compareDate"></param>
        /// <param name="deleteDate"></param>
        /// <returns></returns>
        public MailRobotResult checkViaPop(MailConfig config, List<string> mailAddressesFilter, List<string> badKeywords, List<string> posKeywords, DateTime compareDate, DateTime deleteDate)
        {
            // POP3 offers no server-side search here, so every message is downloaded and compared
            // with compareDate and deleteDate locally; deletions are collected during the scan and
            // issued after it.
            MailRobotResult mailResult = new MailRobotResult();

            Pop3Client popClient = new Pop3Client();

            int port = 0;
            List<int> deleteMailsByID = new List<int>();

            if (config.UseSSL)
            {
                port = POP_SSL_PORT;
            }
            else
            {
                port = POP_PORT;
            }
            try
            {
                // The inner try repeats connect and login once after 15 seconds for the lockout
                // case noted below; a second failure falls to the outer handler.
                try
                {

                    if (config.UseSSL)
                    {
                        popClient.SslProtocols = SslProtocols.Tls12 | SslProtocols.Default;
                        popClient.Connect(config.MailServer, port, config.UseSSL);
                    }
                    else
                    {
                        popClient.Connect(config.MailServer, port, SecureSocketOptions.None);
                    }

                    popClient.Authenticate(config.MailLoginUser, config.MailLoginPass);
                }
                catch (Exception)
                {
                    //account lockout scenario: account was already locked, this is the first try to connect since the lock
                    //first try will result in an exception and the second will be ignored...many retry logics do not trigger an exception prior to the lockout
                    Thread.Sleep(15000);
                    if (!popClient.IsConnected)
                    {
                        // The retry reconnects only if the first attempt did not stay connected,
                        // and it uses the boolean-SSL Connect overload in both modes.
                        popClient.Connect(config.MailServer, port, config.UseSSL);
                    }
                    popClient.Authenticate(config.MailLoginUser, config.MailLoginPass);
                }

                int count = popClient.GetMessageCount();

                // Each message is fetched in full, so the run time grows with the mailbox size
                // regardless of the time window. A failure on one message is logged at debug level
                // and the loop goes on.
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        var msg = popClient.GetMessage(i);

                        String addressFrom = msg.From.Mailboxes.FirstOrDefault().Address;
                        // Same filter rule as the other protocols: the sender matches by
                        // substring, To addresses by exact equality.
                        if (mailAddressesFilter.Count > 0 && !containsFilterContent(mailAddressesFilter, addressFrom) && !containsFilterContent(mailAddressesFilter, msg.To.Mailboxes.ToList()))
                        {
                            continue;
                        }


                        DateTime recDate = msg.Date.LocalDateTime;

                        // Deletion is decided before the window test, so an old message is marked
                        // for deletion whether or not it is also classified.
                        if (deleteDate != DateTime.MinValue && recDate < deleteDate)
                        {
                            deleteMailsByID.Add(i);
                        }

                        // Strictly after compareDate, so a message dated exactly at that instant
                        // is left out.
                        if (recDate > compareDate)
                        {
                            string body = string.Empty;
                            if (!string.IsNullOrEmpty(msg.TextBody))
                            {
                                body = msg.TextBody;
                            }
                            else if (!string.IsNullOrEmpty(msg.HtmlBody))
                            {
                                body = msg.HtmlBody;
                            }
                            MailObject obj = new MailObject();
                            obj.Date = recDate;
                            obj.EmailFrom = addressFrom;
                            try
                            {
                                obj.EmailTo = msg.To.Mailboxes.ToList().FirstOrDefault().Address;
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                // Reading Subject can throw when the header is missing; the
                                // subject then becomes an empty string.
                                obj.Subject = msg.Subject;
                            }
                            catch (Exception ex14)
                            {
                                log4.Debug("No Header given, setting as empty string", ex14);
                                obj.Subject = "";
                            }
                            // As with IMAP, the full body is searched before it is cut to 300
                            // characters, and locations are recorded body, subject, then
                            // attachments.
                            obj = checkForKeywords(badKeywords, posKeywords, body, KeywordLocation.Body, obj);
                            if (body.Length > 300)
                            {
                                body = body.Substring(0, 300);
                            }
                            obj.Body = body;
                            obj = checkForKeywords(badKeywords, posKeywords, obj.Subject, KeywordLocation.Subject, obj);
                            foreach (var atts in msg.Attachments)
                            {
                                try
                                {
                                    string interim = ((TextPart)atts).Text;
                                    obj = checkForKeywords(badKeywords, posKeywords, interim, KeywordLocation.Attachment, obj);
                                }
                                catch (Exception) { }
                            }
                            if (obj.PosKeywordsLocs.Count > 0 || (obj.PosKeywordsLocs.Count == 0 && obj.BadKeywordLocs.Count == 0 && posKeywords.Count == 0))
                            {
                                mailResult.PosMails.Add(obj);
                            }
                            else
                            {
                                mailResult.BadMails.Add(obj);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("MailRobot, pop mail failure in item nr " + i, ex);
                    }
                }
                //delete old mails
                try
                {
                    // DeleteMessage only marks messages; the server removes them when the session
                    // ends with QUIT, which Disconnect(true) in the finally block sends. Errors
                    // while marking are ignored.
                    if (deleteMailsByID.Count > 0)
                    {
                        foreach (int id in deleteMailsByID)
                        {
                            popClient.DeleteMessage(id);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            catch (Exception ex3)
            {//pop3 err //credentials, connect?
                // Failures of the retried login land here too and are classified by message text
                // or SocketException, with the cause kept in OriginalEx.
                log4.Error("MailRobot, validate, pop3 error, unknown", ex3);
                MailRobotException mailEx = new MailRobotException();
                if (ex3.Message.Contains("Authentication failed"))
                {
                    mailEx.ErrorCase = ErrorCase.CredentialErr;
                }
                else if (ex3 is SocketException)
                {
                    mailEx.ErrorCase = ErrorCase.ServerNotAvailable;
                }
                else
                {
                    mailEx.ErrorCase = ErrorCase.UnknownError;
                }
                mailEx.OriginalEx = ex3;
                throw mailEx;
            }
            finally
            {
                try
                {
                    if (popClient.IsConnected)
                    {
                        popClient.Disconnect(true);
                    }
                }
                catch
                {
                    //do not report in log, should be ok
                }
            }

            return mailResult;
        }


        /// <summary>
        /// Checks for mails, for the given exchange master settings
        /// </summary>
        /// <param name="config"></param>
        /// <param name="mailAddressesFilter"></param>
        /// <param name="badKeywords"></param>
        /// <param name="posKeywords"></param>
        /// <param name="compareDate"></param>
        /// <param name="deleteDate"></param>
        /// <returns></returns>
        public MailRobotResult checkViaExchange(MailConfig config, List<String> mailAddressesFilter, List<string> badKeywords, List<string> posKeywords, DateTime compareDate, DateTime deleteDate)
        {
            // Unlike isExchangeConnectOK, the version is looked up again on every call and
            // overwrites the cached field.
            Boolean specificVersionFound = false;
            string domain = string.Empty;
            MailRobotResult mailResult = new MailRobotResult();
            ExchangeService service = null;

            detectedExchangeVersion = getExchangeServerVersion(config.ExchangeServer);
            log4.Debug("Detected version: " + detectedExchangeVersion);

            ExchangeVersion exchangeVersion = ExchangeVersion.Exchange2007_SP1;

            // "15.0.1" is tested before "15.0", because any text containing the former also
            // contains the latter; the order of these branches therefore decides the chosen
            // version.
            if (detectedExchangeVersion.Contains("15.1"))
            {
                exchangeVersion = ExchangeVersion.Exchange2016;
            }
            else if (detectedExchangeVersion.Contains("15.0.1"))
            {
                exchangeVersion = ExchangeVersion.Exchange2013_SP1;
            }
            else if (detectedExchangeVersion.Contains("15.0"))
            {
                exchangeVersion = ExchangeVersion.Exchange2013;
            }
            else if (detectedExchangeVersion.Contains("14.1"))
            {
                exchangeVersion = ExchangeVersion.Exchange2010_SP1;
            }
            else if (detectedExchangeVersion.Contains("14.0"))
            {
                exchangeVersion = ExchangeVersion.Exchange2010;
            }
            else if (detectedExchangeVersion.Contains("14.2") || detectedExchangeVersion.Contains("14.3"))
            {
                exchangeVersion = ExchangeVersion.Exchange2010_SP2;
            }
            else if (detectedExchangeVersion.Contains("8."))
            {
                exchangeVersion = ExchangeVersion.Exchange2007_SP1;
            }
            else
            {
                specificVersionFound = true;
            }

            if (specificVersionFound)
            {
                service = new ExchangeService();
            }
            else
            {
                service = new ExchangeService(exchangeVersion);
            }

            // Endpoint and credentials are set up outside the try below, so a failure here, such
            // as in Autodiscover, leaves the method as the original exception and getMailRobotInfo
            // reports it as unknownErr.
            if (String.IsNullOrEmpty(config.ExchangeEWSUrl))
            {
                if (string.IsNullOrEmpty(config.ExchangeEmail))
                {
                    service.AutodiscoverUrl(config.MailLoginUser);
                }
                else
                {
                    service.AutodiscoverUrl(config.ExchangeEmail);
                }
            }
            else
            {
                service.Url = new Uri(config.ExchangeEWSUrl);
            }

            //if app is empty, perform credential login
            if (string.IsNullOrEmpty(config.AppID))
            {
                service.UseDefaultCredentials = false;
                try
                {
                    if (config.MailLoginUser.Contains("\\"))
                    {
                        domain = config.MailLoginUser.Split(new string[] { "\\" }, StringSplitOptions.None)[0].ToString();
                        config.MailLoginUser = config.MailLoginUser.Split(new string[] { "\\" }, StringSplitOptions.None)[1].ToString();
                    }
                }
                catch { } //finding slash is not important
                if (domain != string.Empty)
                {
                    service.Credentials = new WebCredentials(config.MailLoginUser, config.MailLoginPass, domain);
                }
                else
                {
                    service.Credentials = new WebCredentials(config.MailLoginUser, config.MailLoginPass);
                }
            }
            else //azure app login
            {
                // Reuses the token cached by the connection test unless
                // AZTokenRefresher.aquireNewToken asks for a new one.
                if (AZTokenRefresher.aquireNewToken(this.azureToken))
                {
                    this.azureToken = AZTokenRefresher.refreshToken("https://outlook.office365.com/.default", config.MailLoginUser, config.AppID, config.MailLoginPass);
                }

                service.Credentials = new OAuthCredentials(this.azureToken.AccessToken);
              
                service.HttpHeaders.Add("X-AnchorMailbox", config.ExchangeEmail);

                service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, config.ExchangeEmail);
            }
            try
            {
                PropertySet ps = new PropertySet(BasePropertySet.IdOnly);
                // Server-side filter on DateTimeReceived at or after compareDate; pages of 50
                // items carry ids only, and further properties are loaded per item.
                SearchFilter sf = new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeReceived, compareDate);
                ItemView iv = new ItemView(50);
                iv.PropertySet = ps;

                FindItemsResults<Item> findResultsInbox;

                // maxCount counts every item seen, filtered or not; the loop stops after the page
                // on which it reaches 1000 or when no more pages exist, so at most 20 full pages
                // are read.
                int maxCount = 0;

                do
                {
                    findResultsInbox = service.FindItems(WellKnownFolderName.Inbox, sf, iv);
                    foreach (EmailMessage emailItem in findResultsInbox.Items)
                    {
                        maxCount++;

                        // The first load brings only recipients, sender and received time, enough
                        // for the filter; subject, body and attachments are loaded later, only for
                        // mails that pass.
                        emailItem.Load(new PropertySet(EmailMessageSchema.ToRecipients, EmailMessageSchema.From, ItemSchema.DateTimeReceived));

                        if (mailAddressesFilter.Count > 0)
                        {
                            log4.Debug("from address: " + emailItem.From.Address);
                            if (!containsFilterContent(mailAddressesFilter, emailItem.From.Address) && !containsFilterContent(mailAddressesFilter, emailItem.ToRecipients))
                            {
                                log4.Debug("Skipped E-Mail from  " + emailItem.DateTimeReceived.ToString());
                                continue;
                            }

                        }
                        // The search is inclusive but this test is strict, so a mail received
                        // exactly at compareDate is skipped.
                        DateTime dt = emailItem.DateTimeReceived;

                        //CompareDateTime is always less(!more in the past)
                        if (!(dt > compareDate))
                        {
                            log4.Debug("skipped due to date: " + dt.ToString());
                            continue;
                        }
                        else
                        {
                            string body = string.Empty;
                            string subj = string.Empty;
                            MailObject obj = new MailObject();
                            obj.EmailFrom = emailItem.From.Address;
                            try
                            {
                                obj.EmailTo = emailItem.ToRecipients[0].Address;
                            }
                            catch (Exception)
                            {
                            }
                            log4.Debug("Found E-Mail" + emailItem.From.Address + " Date:" + emailItem.DateTimeReceived.ToString());


                            emailItem.Load(new PropertySet(ItemSchema.Subject, ItemSchema.Body, ItemSchema.Attachments));
                            subj = emailItem.Subject;
                            // Body.Text can throw when no body was returned; the body then stays
                            // empty.
                            try
                            {
                                body = emailItem.Body.Text;
                            }
                            catch
                            {//no body => exception
                            }

                            obj.Subject = subj;
                            obj.Date = dt;
                            // Here the subject is checked before the body, so Subject is recorded
                            // first when both match, unlike the IMAP and POP3 order.
                            obj = checkForKeywords(badKeywords, posKeywords, subj, KeywordLocation.Subject, obj);
                            log4.Debug("Keyword check pos, subject: " + obj.PosKeywordsLocs.Count);
                            obj = checkForKeywords(badKeywords, posKeywords, body, KeywordLocation.Body, obj);
                            log4.Debug("Keyword check pos ,body: " + obj.PosKeywordsLocs.Count);
                            if (body.Length > 300)
                            {
                                body = body.Substring(0, 300);
                            }
                            obj.Body = body;
                            foreach (Microsoft.Exchange.WebServices.Data.FileAttachment attachment in emailItem.Attachments)
                            {
                                // Only attachments whose content type contains "text/" are read.
                                // Each is loaded into memory and rewound to position 0 before
                                // reading, because writing left the stream at its end.
                                if (attachment.ContentType.Contains("text/"))
                                {
                                    Stream attCont = new MemoryStream();
                                    string interim = string.Empty;

                                    attachment.Load(attCont);
                                    attCont.Position = 0;
                                    try
                                    {
                                        using (var readStream = new StreamReader(attCont))
                                        {
                                            interim = readStream.ReadToEnd();
                                        }
                                    }
                                    catch (Exception) { }

                                    obj = checkForKeywords(badKeywords, posKeywords, interim, KeywordLocation.Attachment, obj);
                                }
                            }
                            log4.Debug("Condition, Pos Locs:" + obj.PosKeywordsLocs.Count + " badKeyLocs: " + obj.BadKeywordLocs.Count + " , posKey Count:" + posKeywords.Count);
                            if (obj.PosKeywordsLocs.Count > 0 || (obj.PosKeywordsLocs.Count == 0 && obj.BadKeywordLocs.Count == 0 && posKeywords.Count == 0))
                            {
                                log4.Debug(" mail positive");
                                mailResult.PosMails.Add(obj);
                            }
                            else
                            {
                                log4.Debug(" mail negative");
                                mailResult.BadMails.Add(obj);
                            }
                        }
                    }
                    // Moving the offset by the page size requests the next 50 items on the next
                    // pass.
                    iv.Offset += 50; //step over the current page
                } while (findResultsInbox.MoreAvailable && maxCount < 1000);
            }
            catch (ServiceResponseException ex5)
            {//exchange err
                MailRobotException mailEx = new MailRobotException();
                // A request error is handled by waiting 20 seconds and repeating the whole search
                // once with the same rules.
                if (ex5.Message.Contains("Microsoft.Exchange.WebServices.Data.ServiceResponseException")) //request error
                {
                    System.Threading.Thread.Sleep(20000);
                    PropertySet ps = new PropertySet(BasePropertySet.IdOnly);
                    SearchFilter sf = new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeReceived, compareDate);
                    ItemView iv = new ItemView(50);
                    iv.PropertySet = ps;

                    FindItemsResults<Item> findResultsInbox;

                    int maxCount = 0;
                    try
                    {
                        do
                        {
                            findResultsInbox = service.FindItems(WellKnownFolderName.Inbox, sf, iv);

                            foreach (EmailMessage emailItem in findResultsInbox.Items)
                            {
                                maxCount++;
                                emailItem.Load(new PropertySet(EmailMessageSchema.ToRecipients, EmailMessageSchema.From, ItemSchema.DateTimeReceived));
                                // The filter written the other way round: a mail is kept when
                                // there is no filter, when the sender contains an entry, or when a
                                // recipient equals one.
                                if (mailAddressesFilter.Count <= 0 || containsFilterContent(mailAddressesFilter, emailItem.From.Address) || containsFilterContent(mailAddressesFilter, emailItem.ToRecipients))
                                {
                                    DateTime dt = emailItem.DateTimeReceived;

                                    //CompareDateTime is always less(!more in the past)
                                    if (dt > compareDate)
                                    {
                                        string body = string.Empty;
                                        string subj = string.Empty;

                                        MailObject obj = new MailObject();
                                        obj.EmailFrom = emailItem.From.Address;
                                        try
                                        {
                                            obj.EmailTo = emailItem.ToRecipients[0].Address;
                                        }
                                        catch (Exception)
                                        {
                                        }

                                        emailItem.Load(new PropertySet(ItemSchema.Subject, ItemSchema.Body, ItemSchema.Attachments));
                                        subj = emailItem.Subject;

                                        try
                                        {
                                            body = emailItem.Body.Text;
                                        }
                                        catch
                                        {//no body => exception
                                        }
                                        obj.Subject = subj;
                                        obj.Date = dt;
                                        obj = checkForKeywords(badKeywords, posKeywords, subj, KeywordLocation.Subject, obj);
                                        obj = checkForKeywords(badKeywords, posKeywords, body, KeywordLocation.Body, obj);
                                        if (body.Length > 300)
                                        {
                                            body = body.Substring(0, 300);
                                        }
                                        obj.Body = body;
                                        foreach (Microsoft.Exchange.WebServices.Data.FileAttachment attachment in emailItem.Attachments)
                                        {
                                            if (attachment.ContentType.Contains("text/"))
                                            {
                                                Stream attCont = new MemoryStream();
                                                string interim = string.Empty;

                                                attachment.Load(attCont);
                                                attCont.Position = 0;
                                                try
                                                {
                                                    using (var readStream = new StreamReader(attCont))
                                                    {
                                                        interim = readStream.ReadToEnd();
                                                    }
                                                }
                                                catch (Exception) { }

                                                obj = checkForKeywords(badKeywords, posKeywords, interim, KeywordLocation.Attachment, obj);
                                            }
                                        }
                                        if (obj.PosKeywordsLocs.Count > 0 || (obj.PosKeywordsLocs.Count == 0 && obj.BadKeywordLocs.Count == 0 && posKeywords.Count == 0))
                                        {
                                            mailResult.PosMails.Add(obj);
                                        }
                                        else
                                        {
                                            mailResult.BadMails.Add(obj);
                                        }
                                    }
                                }
                            }
                            iv.Offset += 50; //step over the current page
                        } while (findResultsInbox.MoreAvailable && maxCount < 1000);
                    }
                    catch (ServiceResponseException ex7)
                    {
                        log4.Error("MailRobot receive check, exchange , service resp", ex7);
                        mailEx.OriginalEx = ex7;
                        // Retry failures are classified by message: "401" as credentials, the
                        // "cannot service this request" text as a request error, anything else as
                        // unknown.
                        if (ex7.Message.Contains("401"))
                        {
                            mailEx.ErrorCase = ErrorCase.CredentialErr;
                        }
                        else if (ex7.Message.Contains("The server cannot service this request right now. Try again later"))
                        {
                            mailEx.ErrorCase = ErrorCase.EWS_RequestError;
                        }
                        else
                        {
                            mailEx.ErrorCase = ErrorCase.UnknownError;
                        }
                    }
                }
            }
            catch (Exception ex3)
            {//exchange err
                log4.Error("MailRobot receive check, exchange , generic", ex3);
                MailRobotException mailEx = new MailRobotException();

                // Any other failure of the search is classified by message text: "(401)", the
                // Autodiscover text or the unsupported-version text, else unknown.
                if (ex3.Message.Contains("(401)")) //credentaiols
                {
                    mailEx.ErrorCase = ErrorCase.CredentialErr;
                }
                else if (ex3.Message.Contains("The Autodiscover service couldn't be located"))
                {
                    mailEx.ErrorCase = ErrorCase.EWS_AutodiscoverError;
                }
                else if (ex3.Message.Contains("doesn't support the requested version"))
                {
                    mailEx.ErrorCase = ErrorCase.EWS_UnsupportedVersion;
                }
                else
                {
                    mailEx.ErrorCase = ErrorCase.UnknownError;
                }
                mailEx.OriginalEx = ex3;
                throw mailEx;
            }


            // Deletion pass: finds inbox items received at or before deleteDate and deletes those
            // passing the address filter. With deleteDate DateTime.MinValue no item qualifies, so
            // nothing happens when deletion is off. Errors are ignored so the collected result is
            // still returned.
            try
            {
                PropertySet ps = new PropertySet(BasePropertySet.IdOnly);
                SearchFilter sf = new SearchFilter.IsLessThanOrEqualTo(ItemSchema.DateTimeReceived, deleteDate);
                ItemView iv = new ItemView(50);
                iv.PropertySet = ps;

                FindItemsResults<Item> findResultsInbox;

                int maxCount = 0;

                do
                {
                    findResultsInbox = service.FindItems(WellKnownFolderName.Inbox, sf, iv);
                    foreach (EmailMessage emailItem in findResultsInbox.Items)
                    {
                        maxCount++;

                        emailItem.Load(new PropertySet(EmailMessageSchema.ToRecipients, EmailMessageSchema.From, ItemSchema.DateTimeReceived));

                        if (mailAddressesFilter.Count > 0)
                        {
                            if (!containsFilterContent(mailAddressesFilter, emailItem.From.Address) && !containsFilterContent(mailAddressesFilter, emailItem.ToRecipients))
                            {
                                continue;
                            }
                        }
                        DateTime dt = emailItem.DateTimeReceived;

                        //delete old mails
                        if (dt < deleteDate)
                        {
                            // SoftDelete removes the item from the inbox while leaving it
                            // recoverable on the server.
                            emailItem.Delete(DeleteMode.SoftDelete);
                        }
                    }

                } while (findResultsInbox.MoreAvailable && maxCount < 1000);
            }
            catch (Exception)
            {
            }
            return mailResult;
        }


        /// <summary>
        /// Evaluate mails valuable for our monitoring and add the result to an internal object.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="mailAddressesFilter"></param>
        /// <param name="badKeywords"></param>
        /// <param name="posKeywords"></param>
        /// <param name="compareDate"></param>
        /// <param name="deleteDate"></param>
        /// <returns></returns>
        public MailRobotResult checkViaExchangeOnline(MailConfig config, List<string> mailAddressesFilter, List<string> badKeywords, List<string> posKeywords, DateTime compareDate, DateTime deleteDate)
        {
            // Requests up to 1000 inbox messages with only the fields needed;
            // CreateGraphMailObject drops those outside the address filter or received at or
            // before compareDate.
            MailRobotResult mailResult = new MailRobotResult();

            try
            {
                foreach (JToken message in exchangeOnlineGraphClient.GetFolderMessages(config, "inbox", "id,subject,body,bodyPreview,from,toRecipients,receivedDateTime", 1000))
                {
                    MailObject mailObj = CreateGraphMailObject(message, compareDate, mailAddressesFilter);
                    if (mailObj == null)
                    {
                        continue;
                    }

                    // Only subject and body are searched; attachments are not requested, so
                    // KeywordLocation.Attachment never occurs for this protocol, and the body was
                    // already cut to 300 characters.
                    mailObj = checkForKeywords(badKeywords, posKeywords, mailObj.Subject, KeywordLocation.Subject, mailObj);
                    mailObj = checkForKeywords(badKeywords, posKeywords, mailObj.Body, KeywordLocation.Body, mailObj);

                    // Same positive and bad classification as for the other protocols.
                    if (mailObj.PosKeywordsLocs.Count > 0 || (mailObj.PosKeywordsLocs.Count == 0 && mailObj.BadKeywordLocs.Count == 0 && posKeywords.Count == 0))
                    {
                        mailResult.PosMails.Add(mailObj);
                    }
                    else
                    {
                        mailResult.BadMails.Add(mailObj);
                    }
                }
                if (deleteDate != DateTime.MinValue)
                {
                    // A second query, sorted oldest first, lists candidates for deletion. Passing
                    // DateTime.MinValue as compareDate keeps CreateGraphMailObject from dropping
                    // any by date, so only the address filter applies before the deleteDate test.
                    foreach (JToken message in exchangeOnlineGraphClient.GetFolderMessages(config, "inbox", "id,from,toRecipients,receivedDateTime", 1000, "receivedDateTime asc"))
                    {
                        MailObject mailObj = CreateGraphMailObject(message, DateTime.MinValue, mailAddressesFilter);
                        // Only messages received before deleteDate are deleted; the rest are
                        // skipped.
                        if (mailObj == null || mailObj.Date >= deleteDate)
                        {
                            continue;
                        }

                        // A deletion failure that arrives as MailRobotException is logged and
                        // skipped, so the remaining messages are still processed.
                        TryDeleteGraphMessage(config, Convert.ToString(message["id"]));
                    }
                }
            }
            catch (MailRobotException)
            {
                // Already-classified failures pass through; any other error is logged and wrapped
                // as UnknownError.
                throw;
            }
            catch (Exception ex)
            {
                log4.Error("MailRobot receive check, exchange online, generic", ex);
                throw CreateMailRobotException(ErrorCase.UnknownError, ex);
            }

            return mailResult;
        }

        private QuaneVex.DataTypes.Agents.Result reportException(MailRobotException mailEx, QuaneVex.DataTypes.Agents.Result result)
        {
            // Builds one Error value, holding the original exception's message under "msg" when
            // present, stores it under a key chosen by ErrorCase, and appends the matching text to
            // the report buffer.
            ResultValue msgResultValue = new ResultValue(ResultState.Error);
            result.State = ResultState.Error;
            if (mailEx.OriginalEx != null)
            {
                msgResultValue.addValue("msg", mailEx.OriginalEx.Message);
            }
            switch (mailEx.ErrorCase)
            {
                case ErrorCase.CredentialErr:
                    oldMessage.AppendLine("--Error: Authentication failure!  Please check if your entered credentials are correct.");
                    result.addValue("credErr", msgResultValue);
                    break;
                case ErrorCase.ServerNotAvailable:
                    oldMessage.AppendLine("--Error: The server seems to be not available and did not respond to our requests!");
                    result.addValue("srvNotAvail", msgResultValue);
                    break;
                case ErrorCase.ServerNotFound:
                    oldMessage.AppendLine("--Error: The given server could not be found! An tcp connect attempt was unsuccessfull!");
                    result.addValue("srvNotFound", msgResultValue);
                    break;
                case ErrorCase.EWS_AutodiscoverError:
                    oldMessage.AppendLine("--Error: The autodiscover service could not be located! Please make sure that your service is correctly configured! You can validate this with the Remote Analyzer from Microsoft (https://testconnectivity.microsoft.com/). Just use the Service Account Access (Developers) test.");
                    result.addValue("autodiscoverErr", msgResultValue);
                    break;
                case ErrorCase.EWS_RequestError:
                    oldMessage.AppendLine("--Error: The Exchange api reported an request error! Please check your Exchange throttling setting, as too many items in your inbox can produce this issue!");
                    result.addValue("requestErr", msgResultValue);
                    break;
                case ErrorCase.EWS_UnsupportedVersion:
                    oldMessage.AppendLine("--Error: The Exchange api reported that the given server is not supported! Please contact our support if this information is not correct!");
                    result.addValue("versErr", msgResultValue);
                    break;
                // Any ErrorCase not listed, UnknownError included, is reported under
                // "prodUnknown".
                default:
                    oldMessage.AppendLine("--Error: An unknown error occured during this check! First please make sure all settings are correct! If you need any further assistance, just contact our support and provide us with the log files");
                    result.addValue("prodUnknown", msgResultValue);
                    break;
            }
            return result;
        }



        /// <summary>
        /// Deletes the stored result of the last check, if it is older than the given days
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="days"></param>
        /// <param name="compareDate"></param>
        public void resetCurrentResult(string guid, int days, DateTime compareDate)
        {
            // guid is used directly as the file name inside the save folder.
            string toDeleteFilePath = Path.Combine(MAIL_RESULT_SAVE_PATH, guid);

            try
            {
                if (File.Exists(toDeleteFilePath))
                {
                    FileInfo fileInfo = new FileInfo(toDeleteFilePath);
                    // Age is measured from the file's write date combined with compareDate's hour
                    // and minute. Example: written three days ago, compareDate at 00:00, now
                    // 10:00: diff is 3.4 after rounding to one decimal, so with days 3 the file is
                    // deleted and with days 4 it stays.
                    DateTime modLastTime = new DateTime(fileInfo.LastWriteTime.Year, fileInfo.LastWriteTime.Month, fileInfo.LastWriteTime.Day, compareDate.Hour, compareDate.Minute, 0);
                    double diff = Math.Round((DateTime.Now - modLastTime).TotalDays, 1);
                    if (diff > days)
                    {
                        log4.Debug("DaysOld: " + diff);
                        fileInfo.Delete();

                        // If the file still reports as existing, the delete is repeated once after
                        // 5 seconds. All errors are ignored, so a file that cannot be removed
                        // stays and keeps being reused.
                        if (fileInfo.Exists)
                        {
                            Thread.Sleep(5000);
                            fileInfo.Delete();
                        }
                    }
                }
            }
            catch (Exception)
            {
                //do not report
            }
        }

        /// <summary>
        /// Deletes own file path form mailrobot!
        /// </summary>
        /// <param name="guid"></param>
        public void deleteOwnFile(string guid)
        {
            // Removes the saved result for this Guid if present; unlike resetCurrentResult, errors
            // here propagate to the caller.
            if (File.Exists(Path.Combine(MAIL_RESULT_SAVE_PATH, guid)))
            {
                File.Delete(Path.Combine(MAIL_RESULT_SAVE_PATH, guid));
            }
        }

        public Boolean doesSaveGameExists(string guid)
        {
            // File existence alone marks a usable saved result; its content is not checked.
            return File.Exists(Path.Combine(MAIL_RESULT_SAVE_PATH, guid));
        }

        public void saveCurrentResult(MailRobotResult mailRes, String guid)
        {
            // The folder is created outside the try, so a failure to create it propagates, while a
            // write failure is only logged.
            if (!Directory.Exists(MAIL_RESULT_SAVE_PATH))
            {
                Directory.CreateDirectory(MAIL_RESULT_SAVE_PATH);
            }

            try
            {
                String serial = JsonConvert.SerializeObject(mailRes);
                // OpenOrCreate does not truncate; getMailRobotInfo calls this only after finding
                // no file, so the write starts from an empty file there. FileShare.ReadWrite lets
                // readers open the file meanwhile.
                using (StreamWriter sw = new StreamWriter((File.Open(Path.Combine(MAIL_RESULT_SAVE_PATH, guid), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))))
                {
                    sw.Write(serial);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("MailRobot, saving result failed", ex);
            }
        }

        /// <summary>
        /// Loads last check result form json (log) file
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public MailRobotResult loadCurrentResult(String guid)
        {
            // Returns null when the file is missing, cannot be read or does not parse as
            // MailRobotResult; failures are logged only at debug level.
            MailRobotResult mailRes = null;

            try
            {
                String path = Path.Combine(MAIL_RESULT_SAVE_PATH, guid);

                if (File.Exists(path))
                {
                    String savedGame = string.Empty;

                    using (StreamReader sr = new StreamReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        savedGame = sr.ReadToEnd();
                    }

                    mailRes = JsonConvert.DeserializeObject<MailRobotResult>(savedGame);
                }
            }
            catch (Exception ex)
            {
                log4.Debug("MailRobot, deserialize failed", ex);
                //serilization failure
            }
            return mailRes;
        }

        /// <summary>
        /// Trys to receive the version number of the usded exchange server
        /// </summary>
        /// <param name="usedExchange"></param>
        /// <returns></returns>
        public String getExchangeServerVersion(String usedExchange)
        {
            // Any failure, such as this machine not being in a domain, returns an empty string,
            // which both Exchange methods treat as an unknown version.
            string result = string.Empty;
            try
            {
                // Reads the configuration naming context from the domain's rootDSE and searches it
                // for Exchange server objects.
                string currentDomain = Domain.GetCurrentDomain().ToString();
                using (DirectoryEntry directoryEntry = new DirectoryEntry(String.Format("LDAP://{0}/rootDSE", currentDomain)))
                {
                    using (DirectoryEntry entry = new DirectoryEntry(String.Format("LDAP://{0}/{1}", currentDomain, directoryEntry.Properties["configurationNamingContext"].Value.ToString())))
                    {
                        using (DirectorySearcher exchangeSearcher = new DirectorySearcher(entry, "(&(objectClass=msExchExchangeServer))"))
                        {
                            foreach (SearchResult searchResult in exchangeSearcher.FindAll())
                            {
                                DirectoryEntry exchangeServer = searchResult.GetDirectoryEntry();
                                log4.Debug("Found name: " + exchangeServer.Properties["name"].Value.ToString().ToLower() + " ||Host: " + Dns.GetHostName().ToLower());
                                string host = Dns.GetHostName().ToLower();
                                // The name to match is usedExchange when it is not empty,
                                // otherwise this machine's host name; both sides are lower-cased
                                // and compared as whole names.
                                if (usedExchange != String.Empty)
                                {
                                    host = usedExchange.ToLower();
                                }
                                if (exchangeServer.Properties["name"].Value.ToString().ToLower().Equals(host))
                                {
                                    // The serialNumber attribute holds the version text that the
                                    // callers test with substring matches; the first matching
                                    // server wins.
                                    result = exchangeServer.Properties["serialNumber"].Value.ToString();
                                    log4.Debug("version of exchange: " + exchangeServer.Properties["serialNumber"].Value.ToString());
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //error 
            }
            return result;
        }

        /// <summary>
        /// Check if mail keyword is contained in the keywords
        /// </summary>
        /// <param name="badKeywords"></param>
        /// <param name="posKeywords"></param>
        /// <param name="text"></param>
        /// <param name="loc"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public MailObject checkForKeywords(List<String> badKeywords, List<String> posKeywords, String text, KeywordLocation loc, MailObject obj)
        {
            // Adds at most one location per call: bad wins for this text, else positive, else
            // nothing. The same MailObject is changed and returned, so callers reassigning obj
            // keep the same instance.
            EmailStatus status = isTextOK(badKeywords, posKeywords, text);

            switch (status)
            {
                case EmailStatus.NEGATIVE:
                    log4.Debug("found neg keyword for loc: " + loc.ToString());
                    obj.BadKeywordLocs.Add(loc);
                    break;

                case EmailStatus.POSITIVE:
                    log4.Debug("found pos keyword for loc: " + loc.ToString());
                    obj.PosKeywordsLocs.Add(loc);
                    break;

                case EmailStatus.NO_KEYWORD:
                    log4.Debug("found no keyword for loc: " + loc.ToString());
                    break;
            }
            return obj;
        }

        /// <summary>
        /// Check if the keyword is used in the text
        /// </summary>
        /// <param name="badKeywords"></param>
        /// <param name="posKeywords"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public EmailStatus isTextOK(List<String> badKeywords, List<String> posKeywords, String text)
        {
            //first we do bad keyword check ...
            if (badKeywords != null && containsKeyword(badKeywords, text))
            {
                return EmailStatus.NEGATIVE;
            }
            // A null list skips that check; a text containing both kinds of keyword yields
            // NEGATIVE because the bad check runs first.
            if (posKeywords != null && containsKeyword(posKeywords, text))
            {
                return EmailStatus.POSITIVE;
            }

            return EmailStatus.NO_KEYWORD;
        }


        public Boolean containsKeyword(List<String> keywords, String text)
        {
            // Case-insensitive substring match with each keyword trimmed: " Error " matches
            // "backup error detected". Null or empty text never matches, while an empty keyword
            // matches any non-empty text.
            foreach (String keyword in keywords)
            {
                if (!String.IsNullOrEmpty(text) && text.ToLower().Contains(keyword.Trim().ToLower()))
                {
                    log4.Debug("Text:(" + text + ") contains Keyword " + keyword);
                    return true;
                }
            }
            return false;
        }

        public Boolean containsFilterContent(List<String> mailAddressesFilter, String currentAddress)
        {
            // Case-sensitive substring test against each entry, so an entry holding only a domain
            // part matches every sender on that domain; a null or empty address gives false.
            if (String.IsNullOrEmpty(currentAddress))
            {
                return false;
            }
            foreach (String filter in mailAddressesFilter)
            {

                if (currentAddress.Contains(filter))
                {
                    return true;
                }
            }
            return false;
        }
        public Boolean containsFilterContent(List<String> mailAddressesFilter, List<MailboxAddress> currentAddressList)
        {
            // MailKit recipients need exact, case-sensitive equality with an entry, unlike the
            // substring test used for senders.
            foreach (MailboxAddress mailbox in currentAddressList)
            {

                foreach (String filter in mailAddressesFilter)
                {
                    if (filter == mailbox.Address)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public Boolean containsFilterContent(List<String> mailAddressesFilter, EmailAddressCollection currentAddressList)
        {
            // The same exact equality applies to Exchange Web Services recipient collections.
            foreach (EmailAddress adr in currentAddressList)
            {
                log4.Debug(" address to: " + adr.Address);
                foreach (String filter in mailAddressesFilter)
                {
                    log4.Debug("Filter: " + filter);
                    if (filter == adr.Address)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private MailObject CreateGraphMailObject(JToken message, DateTime compareDate, List<string> mailAddressesFilter)
        {
            // Returns null to drop a message, either because no address matches the filter or
            // because it was received at or before compareDate; DateTime.MinValue lets every later
            // date through.
            string addressFrom = exchangeOnlineGraphClient.GetParticipantAddress(message, "from");
            List<string> recipients = GetGraphRecipientAddresses(message["toRecipients"] as JArray);
            if (mailAddressesFilter.Count > 0 && !containsFilterContent(mailAddressesFilter, addressFrom) && !containsFilterContent(mailAddressesFilter, recipients))
            {
                return null;
            }

            DateTime receivedDateTime = exchangeOnlineGraphClient.ParseGraphDateTime(Convert.ToString(message["receivedDateTime"]));
            if (receivedDateTime <= compareDate)
            {
                return null;
            }

            MailObject obj = new MailObject()
            {
                EmailFrom = addressFrom,
                EmailTo = recipients.FirstOrDefault() ?? string.Empty,
                Date = receivedDateTime,
                Subject = Convert.ToString(message["subject"])
            };

            // Body content is preferred, with bodyPreview as fallback; the text is cut to 300
            // characters here, before the caller's keyword check, so keywords beyond that point
            // are not found for this protocol.
            string body = Convert.ToString(message["body"]?["content"]);
            if (string.IsNullOrEmpty(body))
            {
                body = Convert.ToString(message["bodyPreview"]);
            }
            if (!string.IsNullOrEmpty(body) && body.Length > 300)
            {
                body = body.Substring(0, 300);
            }
            obj.Body = body ?? string.Empty;
            return obj;
        }

        private List<string> GetGraphRecipientAddresses(JArray recipients)
        {
            // A missing toRecipients array yields an empty list, and entries without an address
            // are skipped.
            List<string> result = new List<string>();
            if (recipients == null)
            {
                return result;
            }

            foreach (JToken recipient in recipients)
            {
                string address = Convert.ToString(recipient["emailAddress"]?["address"]);
                if (!string.IsNullOrEmpty(address))
                {
                    result.Add(address);
                }
            }

            return result;
        }

        private bool containsFilterContent(List<string> mailAddressesFilter, List<string> currentAddressList)
        {
            // Recipients from ExchangeOnlineGraphClient go through the substring test, so here
            // they match like senders, unlike the exact test used for MailKit and EWS recipient
            // lists.
            foreach (string address in currentAddressList)
            {
                if (containsFilterContent(mailAddressesFilter, address))
                {
                    return true;
                }
            }

            return false;
        }

        private void TryDeleteGraphMessage(MailConfig config, string messageId)
        {
            try
            {
                // Only MailRobotException is caught; any other exception propagates to
                // checkViaExchangeOnline, which wraps it as UnknownError and stops the run.
                exchangeOnlineGraphClient.DeleteMessage(config, messageId);
            }
            catch (MailRobotException ex)
            {
                log4.Warn("MailRobot, failed to delete Exchange Online message", ex);
            }
        }

        private MailRobotException CreateMailRobotException(ErrorCase errorCase, Exception originalException)
        {
            // Pairs an ErrorCase with its cause so reportException can add the cause's message
            // under "msg".
            return new MailRobotException()
            {
                ErrorCase = errorCase,
                OriginalEx = originalException
            };
        }
    }
}
