/*
 * Parses a mail collector's log into cycles, general errors and per-mailbox errors, and summarizes
 * the last N cycles either as text or as structured result values. PopConLog reads the file and
 * splits it at the cycle start and end markers. Each cycle's lines go to PopConRun, whose small
 * state machine sends each error line either to the cycle or to the mailbox being fetched at that
 * moment. The report methods merge mailboxes across cycles by server and mailbox name and prefix
 * each error with "[Zyklus:N] ". They later parse that number back out to filter by the requested
 * window, and they set the shared Error flag when they report a failure.
 */
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.PopConHealthAgent
{
    internal class PopConLog
    {
        /// <summary>
        /// The logger is named after the agent type, so this class's output appears under the
        /// agent's logger.
        /// </summary>
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(PopConHealthAgent));

        private readonly string Filename;
        private readonly bool ignore500MessageRejected;
        private readonly bool ignoreSendFilter;
        private readonly bool isV4;
        /// <summary>
        /// The initializer is always overwritten by the constructor.
        /// </summary>
        private readonly bool reportNoLocalReceivers = true;

        /// <summary>
        /// Filled in file order by ReadLog; the cycle numbers used in reports are the 1-based
        /// positions in this list.
        /// </summary>
        public List<PopConRun> Runs = new List<PopConRun>();
        /// <summary>
        /// Set to true by ToStringAdvanced and ToString(int) when they report a failure; nothing
        /// here resets it after construction, so it accumulates over every report made on this
        /// instance.
        /// </summary>
        public bool Error;

        public PopConLog(string filename, bool reportNoLocalReceivers, bool ignore500MessageRejected, bool ignoreSendFilter, bool isV4)
        {
            Error = false;
            Filename = filename;
            this.reportNoLocalReceivers = reportNoLocalReceivers;
            this.ignore500MessageRejected = ignore500MessageRejected;
            this.ignoreSendFilter = ignoreSendFilter;
            this.isV4 = isV4;
            // A failed read is retried once after 10 seconds; if the second read also throws, the
            // exception leaves the constructor.
            try
            {
                ReadLog();
            }
            catch (Exception e)
            {
                log4.Debug("Could not access log, try again in a few seconds... " + e.Message);
                Thread.Sleep(10000);
                ReadLog();
            }
        }

        private void ReadLog()
        {
            // The file is decoded as code page 1252, and later substring checks that contain
            // umlauts depend on that decoding.
            Encoding e = System.Text.Encoding.GetEncoding(1252);
            List<string> lines = new List<string>(FileTools.ReadAllLines(Filename, e));
            List<string> lines2 = new List<string>();
            PopConRun run;
            bool found = false;

            try
            {
                // A start marker begins a fresh buffer. An end marker builds a PopConRun from the
                // lines gathered since that start, without the end line itself. An end marker seen
                // before any start marker is treated as an ordinary line, because found is still
                // false.
                foreach (string line in lines)
                {
                    // Upper-casing each line makes the marker match regardless of case.
                    if (line.ToUpper().Contains("MAIL ZYKLUS STARTET ---"))
                    {
                        found = true;
                        lines2 = new List<string>();
                        lines2.Add(line);
                    }
                    else if (line.ToUpper().Contains("MAIL ZYKLUS BEENDET ---") & found)
                    {
                        run = new PopConRun(lines2, reportNoLocalReceivers, ignore500MessageRejected, ignoreSendFilter, isV4);
                        Runs.Add(run);
                    }
                    else if (lines2 != null)
                    {
                        lines2.Add(line);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Dumps every parsed cycle, not only a recent window.
        /// </summary>
        public override string ToString()
        {
            string log = "Logfile:" + Filename + "\r\n";

            foreach (PopConRun run in Runs)
            {
                log += run.ToString();
            }
            return log;
        }

        /// <summary>
        /// Fills the caller's Result and StringBuilder for the last runs cycles. It returns both,
        /// in that order, in a two-element array; they are the same objects that were passed in,
        /// changed in place.
        /// </summary>
        public object[] ToStringAdvanced(int runs, StringBuilder oldMessage, Result result)
        {
            object[] retout = new object[2];
            List<string> errors = new List<string>();
            List<PopConMailBox> boxes = new List<PopConMailBox>();
            PopConMailBox advBox;
            int runsCount = 0;
            ResultValue value_cycleInfo = new ResultValue(ResultState.SUCCESS);
            value_cycleInfo.addValue("runs", runs);
            // Both the window size and the total cycle count are recorded so the consumer can show
            // "last runs of total".
            value_cycleInfo.addValue("total", Runs.Count);
            oldMessage.AppendLine("Considered are the last " + runs + " of " + Runs.Count + " logged cycles");
            int i = 0;

            foreach (PopConRun run in Runs)
            {
                runsCount++;
                // The window holds the cycles numbered above Runs.Count - runs; with 10 cycles and
                // runs = 3 that is cycles 8, 9 and 10. If runs exceeds the count, every cycle
                // qualifies.
                if (runsCount > Runs.Count - runs)
                {
                    // Only the first and last cycle of the window get a header and a "cycles"
                    // entry. With runs = 3 that is i = 0 and i = 2. If fewer than runs cycles
                    // exist, i never reaches runs - 1, so only the first one is written.
                    if (i == 0 || i == runs - 1)
                    {
                        oldMessage.AppendLine("[Zyklus " + runsCount + "] " + run.StartAt.ToShortDateString() + " von " + run.StartAt.ToLongTimeString() + " bis " + run.EndAt.ToLongTimeString());

                        ResultValue value_cycle = new ResultValue(ResultState.SUCCESS);
                        value_cycle.addValue("name", runsCount);
                        value_cycle.addValue("date", run.StartAt.ToShortDateString());
                        value_cycle.addValue("timeFrom", run.StartAt.ToLongTimeString());
                        value_cycle.addValue("timeTill", run.EndAt.ToLongTimeString());
                        value_cycleInfo.addValue("cycles", value_cycle);
                    }
                    i++;
                }
                // General errors are kept only from cycles inside the window.
                foreach (string error in run.Errors)
                    if (runsCount > Runs.Count - runs)
                        errors.Add("[Zyklus:" + runsCount + "] " + error);
                // Mailboxes are merged across all cycles, not just the window; the window is
                // applied later by reading the cycle number back out of each prefixed error.
                foreach (PopConMailBox mailBox in run.MailBoxes)
                {
                    if (boxes.Exists(mailBox.Equals))
                    {
                        advBox = boxes.Find(mailBox.Equals);
                    }
                    else
                    {
                        // The merged copy carries only the identity fields and is always marked
                        // POP3; its errors are re-added with the cycle prefix.
                        advBox = new PopConMailBox(mailBox.Server, mailBox.Mailbox, PopConMailBoxType.POP3, mailBox.ServerIP);
                        boxes.Add(advBox);
                    }
                    foreach (string error in mailBox.Errors)
                        advBox.AddError("[Zyklus:" + runsCount + "] " + error);
                }
            }

            result.addValue("cycleInfo", value_cycleInfo);

            // Every general error in the window counts toward the failure, but at most two are
            // written to "commErr" and the text.
            if (errors.Count != 0)
            {
                int c = 0;
                Error = true;
                oldMessage.AppendLine("[ERROR]" + "Allgemein");
                foreach (string error in errors)
                {
                    if (c < 2)
                    {
                        ResultValue value_error = new ResultValue(ResultState.ERROR);
                        value_error.addValue("msg", error);
                        result.addValue("commErr", value_error);
                        oldMessage.AppendLine("--------" + error);
                        c++;
                    }
                }
            }

            oldMessage.AppendLine();
            oldMessage.AppendLine("[MAILBOXEN]");
            oldMessage.AppendLine("---------------------------");

            int failedCnt = 0;

            List<ResultValue> value_error_boxes = new List<ResultValue>();
            List<ResultValue> value_succ_boxes = new List<ResultValue>();

            int succCnt = 0;

            foreach (PopConMailBox mailBox in boxes)
            {
                ResultValue mailBoxStatus = null;

                bool boxFailed = false;

                // Only errors whose prefixed cycle number lies inside the window count, and only
                // the first two of those are reported for a box.
                if (mailBox.Errors.Count > 0)
                {
                    int c = 0;
                    foreach (string error in mailBox.Errors)
                    {
                        //decides whether the error belongs to the last x runs
                        if (getRunFromError(error) > Runs.Count - runs)
                        {
                            if (c < 2)
                            {
                                Error = true;
                                boxFailed = true;
                                failedCnt++;

                                mailBoxStatus = new ResultValue(ResultState.ERROR);

                                if (mailBox.Mailbox == string.Empty)
                                {
                                    oldMessage.AppendLine("[ERROR]" + mailBox.Server + " ( " + mailBox.ServerIP + " )");
                                }
                                else
                                {
                                    oldMessage.AppendLine("[ERROR]" + mailBox.Mailbox);
                                }

                                ResultValue error_value = new ResultValue(ResultState.ERROR);
                                error_value.addValue("msg", error);
                                mailBoxStatus.addValue("errors", error_value);

                                oldMessage.AppendLine("--------" + error);
                            }
                            c++;
                        }
                    }
                }
                // A box with no errors inside the window is reported OK, even if older cycles had
                // errors for it.
                if (!boxFailed)
                {
                    succCnt++;

                    mailBoxStatus = new ResultValue(ResultState.OKAY);

                    if (mailBox.Mailbox == string.Empty)
                    {
                        oldMessage.AppendLine("[OK]" + mailBox.Server + " ( " + mailBox.ServerIP + " )");
                    }
                    else
                    {
                        oldMessage.AppendLine("[OK]" + mailBox.Mailbox);
                    }
                }

                if (mailBoxStatus != null)
                {
                    // A box without a mailbox name is labelled by server and IP. In V4 parsing, no
                    // server is read, so "N/A" is used instead.
                    if (mailBox.Mailbox == string.Empty)
                    {
                        if (!isV4)
                        {
                            mailBoxStatus.addValue("name", mailBox.Server + " ( " + mailBox.ServerIP + " )");
                        }
                        else
                        {
                            mailBoxStatus.addValue("name", "N/A");
                        }
                    }
                    else
                    {
                        mailBoxStatus.addValue("name", mailBox.Mailbox);
                    }

                    if (mailBoxStatus.State == ResultState.ERROR)
                        value_error_boxes.Add(mailBoxStatus);
                    else
                        value_succ_boxes.Add(mailBoxStatus);
                }
            }

            // The mailbox summary is added only when at least one box was seen.
            if (value_succ_boxes.Count + value_error_boxes.Count > 0)
            {
                ResultValue value_mailBox = null;

                // Any failed box turns the whole result to ERROR; otherwise the result keeps the
                // state the caller gave it.
                if (value_error_boxes.Count > 0)
                {
                    result.State = ResultState.ERROR;
                    value_mailBox = new ResultValue(ResultState.ERROR);
                }
                else
                {
                    value_mailBox = new ResultValue(ResultState.OKAY);
                }
                value_mailBox.addValue("succCnt", succCnt);
                // Failed boxes are listed before OK boxes so they survive the cap of 15 items,
                // while c counts every box. For example, 4 failed and 14 OK boxes give the 4
                // failed plus 11 OK items, and "tooManyBoxes" gets amount 18.
                int c = 0;
                foreach (ResultValue value_error_box in value_error_boxes)
                {
                    //Max 15 Postfächer
                    if (c < 15)
                    {
                        value_mailBox.addValue("items", value_error_box);
                    }
                    c++;
                }
                foreach (ResultValue value_succ_box in value_succ_boxes)
                {
                    //Max 15 Postfächer
                    if (c < 15)
                    {
                        value_mailBox.addValue("items", value_succ_box);
                    }
                    c++;
                }
                if (c > 15)
                {
                    ResultValue value_mailBoxAmount = new ResultValue(ResultState.SUCCESS);
                    value_mailBoxAmount.addValue("amount", c);
                    result.addValue("tooManyBoxes", value_mailBoxAmount);
                }
                result.addValue("mailBoxInfo", value_mailBox);
            }

            retout[0] = result;
            retout[1] = oldMessage;

            return retout;
        }

        /// <summary>
        /// Text-only summary with a stricter rule than ToStringAdvanced: a status is ERROR only if
        /// every one of the last runs cycles had an error of that kind.
        /// </summary>
        public string ToString(int runs)
        {
            List<string> errors = new List<string>();
            List<PopConMailBox> boxes = new List<PopConMailBox>();
            PopConMailBox advBox;
            int runsCount = 0;
            string log = "Considered are the last " + runs + " of " + Runs.Count + " logged cycles" + Environment.NewLine;
            foreach (PopConRun run in Runs)
            {
                runsCount++;
                // Unlike ToStringAdvanced, every cycle in the window gets a header line.
                if (runsCount > Runs.Count - runs)
                {
                    log += "[Zyklus " + runsCount + "] " + run.StartAt.ToShortDateString() + " von " + run.StartAt.ToLongTimeString() + " bis " + run.EndAt.ToLongTimeString() + "\r\n";
                }

                foreach (string error in run.Errors)
                    if (runsCount > Runs.Count - runs)
                        errors.Add("[Zyklus:" + runsCount + "] " + error);
                foreach (PopConMailBox mailBox in run.MailBoxes)
                {
                    if (boxes.Exists(mailBox.Equals))
                    {
                        advBox = boxes.Find(mailBox.Equals);
                    }
                    else
                    {
                        advBox = new PopConMailBox(mailBox.Server, mailBox.Mailbox, PopConMailBoxType.POP3, mailBox.ServerIP);
                        boxes.Add(advBox);
                    }
                    foreach (string error in mailBox.Errors)
                        advBox.AddError("[Zyklus:" + runsCount + "] " + error);
                }
            }


            // With no general errors at all, no "Allgemein" line is written. When the ERROR rule
            // holds, every collected general error in the window is listed.
            if (errors.Count != 0)
            {
                int c = 0;
                if (c < 2)
                {
                    if (endsWithXErrors(runs, Runs.Count, errors))
                    {
                        Error = true;
                        log += "[ERROR]" + "Allgemein" + "\r\n";
                        foreach (string error in errors)
                        {
                            log += "\t\t" + error + "\r\n";
                        }
                    }
                    else
                    {
                        log += "[OK]" + "Allgemein" + "\r\n";
                    }
                    c++;
                }
            }

            log += "[MAILBOXEN]" + "------------------------" + "\r\n";

            // The decision uses the window, but the listed lines are the first two errors of the
            // box from any cycle, oldest first. Only the mailbox name is printed, without the
            // server.
            foreach (PopConMailBox mailBox in boxes)
            {
                // For example, with 10 cycles and runs = 2, a box is ERROR only if it has errors
                // tagged with cycle 10 and with cycle 9.
                if (endsWithXErrors(runs, Runs.Count, mailBox.Errors))
                {
                    Error = true;
                    log += "[ERROR]" + mailBox.Mailbox + "\r\n";
                    int c = 0;
                    foreach (string error in mailBox.Errors)
                    {
                        if (c < 2)
                        {
                            log += "\t\t" + error + "\r\n";
                        }
                        c++;
                    }
                }
                else
                {
                    log += "[OK]" + mailBox.Mailbox + "\r\n";
                }
            }
            return log;
        }

        /// <summary>
        /// Decides whether the last x where errors contained in list
        /// </summary>
        /// <param name="x"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        private bool endsWithXErrors(int x, int lastRun, List<string> errors)
        {
            bool retbool = true;
            bool detect4Run = false;
            // Walks the run numbers lastRun, lastRun - 1, … down to lastRun - x + 1 and ANDs
            // together "some error carries this number". With x = 3 and lastRun = 10, cycles 10, 9
            // and 8 must each have at least one error.
            for (int i = lastRun; i > lastRun - x; i--)
            {
                detect4Run = false;
                foreach (string error in errors)
                {
                    if (getRunFromError(error) == i)
                        detect4Run = true;
                }
                retbool &= detect4Run;
            }

            // This repeats the last iteration's value. When x is zero or negative the loop never
            // runs, and this line makes the result false.
            retbool &= detect4Run;
            return retbool;
        }

        /// <summary>
        /// Get the source cycle nr. from an error string
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        private int getRunFromError(string error)
        {
            // The prefix "[Zyklus:" is 8 characters long. For "[Zyklus:12] text", ']' is at index
            // 10, so Substring(8, 2) yields "12". A string without this prefix makes Substring or
            // int.Parse throw.
            return int.Parse(error.Substring(8, error.IndexOf("]") - 8));
        }
    }
    /// <summary>
    /// One log cycle, holding its start and end time, its general errors and the mailboxes fetched
    /// during it.
    /// </summary>
    internal class PopConRun
    {
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(PopConHealthAgent));

        public DateTime StartAt;
        public DateTime EndAt;
        /// <summary>
        /// Counts general errors and grows together with Errors.
        /// </summary>
        public int ErrorCount;
        public List<PopConMailBox> MailBoxes = new List<PopConMailBox>();
        public List<string> Errors = new List<string>();
        public bool ignore500MessageRejected;
        public bool ignoreSendFilter;
        public bool isV4;
        public bool reportNoLocalReceivers = true;

        public PopConRun(List<string> lines, bool reportNoLocalReceivers, bool ignore500MessageRejected, bool ignoreSendFilter, bool isV4)
        {
            this.reportNoLocalReceivers = reportNoLocalReceivers;
            this.ignore500MessageRejected = ignore500MessageRejected;
            this.ignoreSendFilter = ignoreSendFilter;
            this.isV4 = isV4;
            ReadRun(lines);
        }

        private void ReadRun(List<string> lines)
        {
            State state = State.INIT;
            // A placeholder that gives AddError a target; it is never added to MailBoxes.
            PopConMailBox actMailBox = new PopConMailBox();

            // The first 19 characters of the first line are read as the start time; if TryParse
            // fails, StartAt is DateTime.MinValue. A first line shorter than 19 characters throws,
            // and the exception is not caught here.
            DateTime.TryParse(lines[0].Substring(0, 19), out StartAt);

            // The end time comes from the last line before the end marker. The fallbacks to the
            // second and third last lines happen only when Substring or the index throws, not when
            // the text fails to parse; a parse failure leaves EndAt at MinValue through TryParse.
            try
            {
                DateTime.TryParse(lines[lines.Count - 1].Substring(0, 19), out EndAt);
            }
            catch (Exception)
            {
                try
                {
                    DateTime.TryParse(lines[lines.Count - 2].Substring(0, 19), out EndAt);
                }
                catch (Exception)
                {
                    try
                    {
                        DateTime.TryParse(lines[lines.Count - 3].Substring(0, 19), out EndAt);
                    }
                    catch (Exception)
                    {
                        EndAt = DateTime.MinValue;
                    }
                }
            }

            // Each line is checked in this order: mailbox line, transfer line, error. So a mailbox
            // line that is itself an error is charged to the box it just opened.
            foreach (string line in lines)
            {
                if (IsMailBoxLine(line))
                {
                    state = State.MAILBOX;
                    try
                    {
                        actMailBox = ReadMailBoxLine(line);
                    }
                    catch (Exception e)
                    {
                        log4.Debug("Could not read mailbox, step over: " + line);
                        log4.Debug("Stacktrace: " + e);
                        // The continue skips the transfer and error checks for this line. The
                        // state is already MAILBOX and actMailBox is still the previous box, so
                        // the errors that follow go to that earlier box.
                        continue;
                    }
                    MailBoxes.Add(actMailBox);
                }
                if (IsTransferLine(line))
                    state = State.TRANSFER;
                if (IsError(line))
                {
                    switch (state)
                    {
                        // Errors before the first mailbox line, or after a transfer line, count as
                        // general cycle errors.
                        case State.INIT:
                            Errors.Add(line);
                            ErrorCount++;
                            break;
                        case State.MAILBOX:
                            actMailBox.AddError(line);
                            break;
                        case State.TRANSFER:
                            Errors.Add(line);
                            ErrorCount++;
                            break;
                    }
                }
            }
        }

        public override string ToString()
        {
            string log = "Zyklus von " + this.StartAt.ToString() + "\r\n";

            if (ErrorCount == 0) log += "\tKeine Allgemeinen Fehler\r\n";
            else
            {
                log += "\t" + ErrorCount + " Fehler aufgetreten\r\n";
                foreach (string error in Errors)
                {
                    log += "\t\t" + error + "\r\n";
                }
            }

            foreach (PopConMailBox mailBox in MailBoxes)
            {
                log += mailBox.ToString();
            }
            return log;
        }

        private bool IsError(string line)
        {
            //Betreff von Postfächern wird hier still und heimlich ausgeblended
            if (line.ToLower().Contains("betreff \"") || line.ToLower().Contains("subject \""))
                try
                {
                    // If only "subject \"" occurs, IndexOf of "betreff \"" returns -1 and
                    // Substring throws, so the inner catch cuts at "subject \"" instead. Cutting
                    // the line there keeps words in a mail subject from matching the error
                    // keywords below.
                    try
                    {
                        line = line.Substring(0, line.ToLower().IndexOf("betreff \""));
                    }
                    catch
                    {
                        line = line.Substring(0, line.ToLower().IndexOf("subject \""));
                    }
                }
                catch (Exception)
                {
                }

            bool isError = false;

            // The two branches differ only in whether "hat keine lokalen empfänger" counts as an
            // error.
            if (reportNoLocalReceivers)
            {
                // Most checks ignore case by converting the line, but "Testzeit abgelaufen" must
                // match exactly.
                isError = line.ToUpper().Contains("FEHLER")
                     || line.ToUpper().Contains("GRUND:")
                     || line.ToLower().Contains("hat keine lokalen empfänger")
                     || line.ToLower().Contains("nicht erfolgreich")
                     || line.Contains("Testzeit abgelaufen")
                     || line.ToUpper().Contains("KEINE VERBINDUNG ZU");
            }
            else
            {
                isError = line.ToUpper().Contains("FEHLER")
                     || line.ToUpper().Contains("GRUND:")
                     || line.ToLower().Contains("nicht erfolgreich")
                     || line.Contains("Testzeit abgelaufen")
                     || line.ToUpper().Contains("KEINE VERBINDUNG ZU");
            }

            // Both ignore flags are applied last, so they clear a match made by any of the
            // keywords above.
            if (ignore500MessageRejected && line.ToUpper().Contains("500 MESSAGE REJECTED"))
            {
                isError = false;
            }
            if (ignoreSendFilter && line.ToUpper().Contains("EMAIL ADDRESS IS ON SENDERFILTERCONFIG LIST"))
            {
                isError = false;
            }

            return isError;
        }

        private bool IsMailBoxLine(string line)
        {
            // A mailbox fetch line must contain both a '/' and "HOLE MAIL", in any case.
            return line.Contains("/") && line.ToUpper().Contains("HOLE MAIL");
        }

        private bool IsTransferLine(string line)
        {
            // Both parts are case-sensitive.
            return line.Contains("Mail Übertragung") && line.Contains("startet");
        }

        private PopConMailBox ReadMailBoxLine(string mailBoxLine)
        {
            IPAddress address;

            PopConMailBox mailBox = new PopConMailBox();

            if (!isV4)
            {
                // Takes the text after '/' and stops one character before '['. With '/' at index
                // 10 and '[' at index 20, this is the 8 characters at indexes 11 to 18; index 19,
                // just before the bracket, is skipped.
                mailBox.Server = mailBoxLine.Substring(mailBoxLine.IndexOf('/') + 1, mailBoxLine.IndexOf('[') - mailBoxLine.IndexOf('/') - 2);
                // If the text between the brackets is not a valid address, TryParse sets address
                // to null.
                IPAddress.TryParse(mailBoxLine.Substring(mailBoxLine.IndexOf('[') + 1, mailBoxLine.IndexOf(']') - mailBoxLine.IndexOf('[') - 1), out address);
                mailBox.ServerIP = address;
            }
            // The mailbox is the word just before '/'. The code finds the last space before '/',
            // after trimming trailing spaces, and takes everything from there up to '/'. For "x
            // box1/", the space is at 1 and '/' is at 6, giving Substring(2, 4) = "box1".
            mailBox.Mailbox = mailBoxLine.Substring(mailBoxLine.Substring(0, mailBoxLine.IndexOf('/')).TrimEnd().LastIndexOf(' ') + 1, mailBoxLine.IndexOf('/') - mailBoxLine.Substring(0, mailBoxLine.IndexOf('/')).TrimEnd().LastIndexOf(' ') - 1);

            return mailBox;
        }

        /// <summary>
        /// Decides where an error line goes: the cycle's general errors in INIT and TRANSFER, the
        /// current mailbox in MAILBOX.
        /// </summary>
        private enum State
        {
            INIT,
            MAILBOX,
            TRANSFER
        }
    }
    internal class PopConMailBox
    {
        /// <summary>
        /// Stays empty for boxes parsed in V4 mode, since only the non-V4 branch reads a server.
        /// </summary>
        public string Server = string.Empty;
        public string Mailbox;
        private PopConMailBoxType MailBoxType;
        public int ErrorCount;
        public List<string> Errors = new List<string>();
        /// <summary>
        /// Null when no address was parsed, including in V4 mode.
        /// </summary>
        public IPAddress ServerIP;

        public PopConMailBox()
        {
            ErrorCount = 0;
        }

        public PopConMailBox(string server, string mailBox, PopConMailBoxType mailBoxType, IPAddress serverip)
        {
            ErrorCount = 0;

            Server = server;
            Mailbox = mailBox;
            MailBoxType = mailBoxType;
            ServerIP = serverip;
        }

        /// <summary>
        /// ErrorCount is kept equal to Errors.Count by adding to both here.
        /// </summary>
        public void AddError(string line)
        {
            Errors.Add(line);
            ErrorCount++;
        }

        public override string ToString()
        {
            string log = "\tMailbox:" + Mailbox + "/" + Server + "[" + ServerIP + "]\r\n";

            if (ErrorCount == 0) log += "\t\tKeine Fehler\r\n";
            else
            {
                log += "\t\t" + ErrorCount + " Fehler aufgetreten\r\n";
                foreach (string error in Errors)
                {
                    log += "\t\t" + error + "\r\n";
                }
            }
            return log;
        }

        /// <summary>
        /// Two boxes are equal when both Server and Mailbox match; List.Exists and List.Find use
        /// this through a method-group predicate. It overloads Equals for this type rather than
        /// overriding object.Equals, so hashing and object-typed comparisons still use reference
        /// identity.
        /// </summary>
        public bool Equals(PopConMailBox mailBox)
        {
            PopConMailBox other = (PopConMailBox)mailBox;
            if (mailBox == null)
                return false;
            else
                return (Server == other.Server && Mailbox == other.Mailbox);
        }
    }
    /// <summary>
    /// The merged mailboxes built in the reports are always given POP3.
    /// </summary>
    public enum PopConMailBoxType
    {
        POP3,
        IMAP
    }
    /// <summary>
    /// A plain holder for virus-scanner status; both dates stay DateTime.MinValue until they are
    /// assigned.
    /// </summary>
    internal class PopConVirus
    {
        private DateTime licenseValid = DateTime.MinValue;
        private DateTime lastUpdate = DateTime.MinValue;

        private bool enabledVirus;

        public bool EnabledVirus
        {
            get { return enabledVirus; }
            set { enabledVirus = value; }
        }

        public DateTime LicenseValid
        {
            get { return licenseValid; }
            set { licenseValid = value; }
        }

        public DateTime LastUpdate
        {
            get { return lastUpdate; }
            set { lastUpdate = value; }
        }
    }
}
