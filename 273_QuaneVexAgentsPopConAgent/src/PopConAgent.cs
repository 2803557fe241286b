/*
 * Parses a mail-collection log file into cycles and decides whether errors persisted through the
 * most recent cycles, reporting the result as an agent success or failure event. action validates
 * the parameters, then builds a PopConLog, which reads the file and hands each cycle's lines to a
 * PopConRun. Each run sorts error lines into general errors or errors of the PopConMailBox they
 * follow. PopConLog.ToString(cycles) merges the mailboxes across runs, formats the report and sets
 * Error, so it must run before Error is read. A stored LastState value limits failure events to
 * the change from OK to error.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.PopConAgent
{
    [QuaneVex.DataTypes.Agents.Agent("PopConAgent", "F6A78280-F160-48ae-B204-EB0450C83817", false, Author = "Jane Doe", Version = "1.0", CreateDate = "28.12.2011", Category = "todo")]
    public class PopConAgent : GenericAgent
    {
        // Create Logger
        private static readonly ILog  log4 = LogManager.GetLogger(typeof(PopConAgent));

        /// <summary>
        /// Requires both "cycles" and a numeric value for it. A missing or unreadable LastState
        /// counts as OK. A failure is fired only when the state changes from OK to error, so
        /// repeated error checks stay silent. A success is fired and OK is saved on every check
        /// without errors. Any exception while reading or parsing the log produces a failure event,
        /// and LastState is left unchanged.
        /// </summary>
        public override void action()
        {
            String message = "";
            Boolean lastStateError = false;
            String lastState;
            Int32 cycles = 0;


            if (noArgs())
            {
                this.FireExecuteFailedEvent(this, new ExecuteEventArgs(1, this.Guid, "Argument Error"));
                return;
            }

            if (!Int32.TryParse(this.Parameter["cycles"], out cycles))
            {
                this.FireExecuteFailedEvent(this, new ExecuteEventArgs(1, this.Guid, "Argument Error:Zyklen"));
                return;
            }

            lastState = this.readDbColumn("LastState");

            if (string.IsNullOrEmpty(lastState))
            {
                lastState = "OK";
            }

            // Any stored value other than exactly "OK", including "ERROR", counts as a previous
            // error.
            lastStateError = lastState != "OK";

            try
            {
                PopConLog log = new PopConLog(this.Parameter["logfile"]);
                // This call also sets log.Error, so it must come before the check below.
                message = log.ToString(cycles);

                if (log.Error)
                {
                    // When the previous state was already an error, no event is fired and the
                    // stored state stays "ERROR".
                    if (!lastStateError)
                    {
                        this.FireExecuteFailedEvent(this, new ExecuteEventArgs(1, this.Guid, message));
                        this.saveInDB("LastState", "ERROR");
                    }
                }
                else
                {
                     this.FireExecuteSuccessEvent(this, new ExecuteEventArgs(5, this.Guid, message));
                     this.saveInDB("LastState", "OK");
                }
            }
            catch (Exception e)
            {
                // The file-reading and parsing exceptions from PopConLog and PopConRun all end up
                // here.
                log4.Error("PopCon Log, readLog", e);
                this.FireExecuteFailedEvent(this, new ExecuteEventArgs(1, this.Guid, "Fehler beim Verarbeiten der PopCon-Logdatei. Bitte stellen Sie sicher, dass diese existiert."));
            }
        }


        public MeasurementValues measurment(Int32 value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }


        private Boolean noArgs()
        {
            return (isParameterEmpty("cycles") || isParameterEmpty("logfile"));
        }
    }

    /// <summary>
    /// Holds the runs found in one log file. Error is false after construction and becomes true
    /// only inside ToString(Int32), when a general or mailbox error shows up in every one of the
    /// last N runs.
    /// </summary>
    class PopConLog
    {
        private String Filename;
        public List<PopConRun> Runs = new List<PopConRun>();
        public Boolean Error;

        public PopConLog(String filename)
        {
            Error = false;
            Filename = filename;
            ReadLog();
        }

        /// <summary>
        /// Splits the file into cycles using marker lines, matched case-insensitively through
        /// ToUpper. A start marker begins a new line list, and an end marker turns the collected
        /// lines into a PopConRun. The end marker itself is not part of that list. Lines read
        /// before the first start marker go into the first list, which is dropped when a start
        /// marker arrives.
        /// </summary>
        private void ReadLog()
        {
            FileStream Stream = new FileStream(Filename, FileMode.Open, FileAccess.Read);
            // The file is decoded with Windows code page 1252, so umlauts in the markers and in
            // mailbox lines are read correctly.
            StreamReader reader = new StreamReader(Stream, Encoding.GetEncoding(1252));

            String newLine;
            List<String> run = new List<String>();

            PopConRun newRun;
            Boolean inRun = false;

            try
            {
                while (!reader.EndOfStream)
                {
                    newLine = reader.ReadLine();

                    if (newLine.ToUpper().Contains("MAIL ZYKLUS STARTET ---"))
                    {
                        inRun = true;
                        run = new List<String>();
                        run.Add(newLine);
                    }
                    else if (newLine.ToUpper().Contains("MAIL ZYKLUS BEENDET ---") && inRun)
                    {
                        newRun = new PopConRun(run);
                        Runs.Add(newRun);
                    }
                    else
                    {
                        if (run != null)
                            run.Add(newLine);
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Closing the reader here also closes the underlying FileStream, even when reading
                // throws.
                reader.Close();
            }
        }

        override public String ToString()
        {
            String einString = "Logfile:" + Filename + "\r\n";

            foreach (PopConRun x in Runs)
            {
                einString += x.ToString();
            }

            return einString;
        }

        /// <summary>
        /// Numbers the runs from 1 in file order. Only the last `runs` runs add a time line and
        /// tagged general errors. Mailbox errors from every run are merged per Server and Mailbox
        /// and tagged with their run number. Each group is then marked ERROR only if it has an
        /// error in each of the last `runs` runs. For example, with 10 runs and runs=3, errors
        /// tagged in runs 8, 9 and 10 are needed.
        /// </summary>
        public String ToString(Int32 runs)
        {
            List<String> lastErrors = new List<String>();
            List<PopConMailBox> MailBoxList = new List<PopConMailBox>();
            PopConMailBox mailBox;

            Int32 count = 0;

            String einString = "Berücksichtigt werden die letzten " + runs + " von " + Runs.Count + " gelogten Zyklen:\r\n";

            foreach (PopConRun x in Runs)
            {
                count++;

                // With 10 runs and runs=3, this holds for counts 8, 9 and 10.
                if (count > Runs.Count - runs)
                    einString += "[Zyklus " + count + "] " + x.StartAt.ToShortDateString() + " von " + x.StartAt.ToLongTimeString() + " bis " + x.EndAt.ToLongTimeString() + "\r\n";

                foreach (String y in x.Errors)
                {
                    if (count > Runs.Count - runs)
                        lastErrors.Add("[Zyklus:" + count + "] " + y);
                }

                foreach (PopConMailBox z in x.MailBoxes)
                {
                    // The method group binds to the Equals(PopConMailBox) overload, so a mailbox
                    // matches on Server and Mailbox only.
                    if (MailBoxList.Exists(z.Equals))
                    {
                        mailBox = MailBoxList.Find(z.Equals);
                    }
                    else
                    {
                        // Each merged entry starts with no errors and receives them only through
                        // the tagged AddError call below.
                        mailBox = new PopConMailBox(z.Server, z.Mailbox, PopConMailBoxType.POP3, z.ServerIP);
                        MailBoxList.Add(mailBox);
                    }

                    foreach (String str in z.Errors)
                    {
                        mailBox.AddError("[Zyklus:" + count + "] " + str);
                    }
                }
            }

            // The general section appears only when the window has at least one general error.
            if (lastErrors.Count != 0)
            {
                if (endsWithXErrors(runs, Runs.Count, lastErrors))
                {
                    Error = true;
                    einString += "[ERROR]Allgemein\r\n";
                    foreach (String str in lastErrors)
                    {
                        einString += "\t\t" + str + "\r\n";
                    }
                }
                else
                    einString += "[OK]Allgemein\r\n";
            }

            einString += "[MAILBOXEN]------------------------\r\n";

            foreach (PopConMailBox mbox in MailBoxList)
            {
                if (endsWithXErrors(runs, Runs.Count, mbox.Errors))
                {
                    Error = true;
                    einString += "[ERROR]" + mbox.Mailbox + "\r\n";
                    foreach (String str in mbox.Errors)
                    {
                        einString += "\t\t" + str + "\r\n";
                    }
                }
                else
                    einString += "[OK]" + mbox.Mailbox + "\r\n";

            }

            return einString;
        }

        /// <summary>
        /// Checks that each run number from lastRun down to lastRun - x + 1 appears in at least one
        /// tagged error. For example, x=3 and lastRun=10 check runs 10, 9 and 8. If x is zero or
        /// negative, the loop does not run, found stays false and the result is false. Numbers
        /// below 1 never match, so asking for more runs than were logged also gives false.
        /// </summary>
        private Boolean endsWithXErrors(Int32 x, Int32 lastRun, List<String> errors)
        {
            Boolean retVal = true;
            Boolean found = false;

            for (Int32 i = lastRun; i > (lastRun - x); i--)
            {
                found = false;
                foreach (String error in errors)
                {
                    if (this.getRunFromError(error) == i)
                        found = true;
                }

                retVal = retVal && found;
            }

            return retVal && found;
        }

        /// <summary>
        /// Relies on the "[Zyklus:" prefix being exactly 8 characters. For "[Zyklus:12] text", the
        /// first ']' is at index 10, so Substring(8, 2) yields 12.
        /// </summary>
        private Int32 getRunFromError(String error)
        {
            return Int32.Parse(error.Substring(8, error.IndexOf("]") - 8));
        }
    }

    /// <summary>
    /// One cycle of the log. Errors are assigned by a small state machine. Before any mailbox line,
    /// and after a transfer line, they count as general errors. After a mailbox line, they belong
    /// to that mailbox.
    /// </summary>
    class PopConRun
    {
        enum State
        {
            INIT, MAILBOX, TRANSFER
        };

        public DateTime StartAt;
        public DateTime EndAt;
        public Int32 ErrorCount;

        public List<PopConMailBox> MailBoxes = new List<PopConMailBox>();
        public List<String> Errors = new List<String>();

        public PopConRun(List<String> lines)
        {
            ReadRun(lines);
        }

        private void ReadRun(List<String> lines)
        {
            State checkState = State.INIT;
            PopConMailBox actualMailBox = new PopConMailBox();

            // Both times come from the first 19 characters of a line. The end time uses the last
            // collected line, not the end marker. If parsing fails, DateTime.MinValue is used. A
            // line shorter than 19 characters makes Substring throw.
            DateTime.TryParse(lines[0].Substring(0, 19), out StartAt);
            DateTime.TryParse(lines[lines.Count - 1].Substring(0, 19), out EndAt);

            foreach (String actualLine in lines)
            {
                // The checks run in this order. A line that is both a mailbox line and an error
                // line is therefore counted against the mailbox it introduces.
                if (IsMailBoxLine(actualLine))
                {
                    checkState = State.MAILBOX;
                    actualMailBox = ReadMailBoxLine(actualLine);
                    MailBoxes.Add(actualMailBox);
                }

                if (IsTransferLine(actualLine))
                {
                    checkState = State.TRANSFER;
                }

                if (IsError(actualLine))
                {
                    switch (checkState)
                    {
                        case State.INIT:
                            Errors.Add(actualLine);
                            ErrorCount++;
                            break;
                        case State.MAILBOX:
                            actualMailBox.AddError(actualLine);
                            break;
                        case State.TRANSFER:
                            Errors.Add(actualLine);
                            ErrorCount++;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        override public String ToString()
        {
            String erg = "Zyklus von " + StartAt.ToString() + "\r\n";

            if (ErrorCount == 0)
                erg += "\tKeine Allgemeinen Fehler\r\n";
            else
            {
                erg += "\t" + ErrorCount + " Fehler aufgetreten\r\n";
                foreach (String str in Errors)
                {
                    erg += "\t\t" + str + "\r\n";
                }
            }

            foreach (PopConMailBox b in MailBoxes)
            {
                erg += b.ToString();
            }
            return (erg);
        }

        private Boolean IsError(String line)
        {
            // Matching is case-insensitive because of ToUpper. Any one of the three markers makes
            // the line count as an error.
            return line.ToUpper().Contains("FEHLER") || line.ToUpper().Contains("GRUND:") || line.ToUpper().Contains("KEINE VERBINDUNG ZU") ? true : false;
        }

        private Boolean IsMailBoxLine(String line)
        {
            // A mailbox line must contain a '/' between the mailbox and the server, plus the fetch
            // marker in any case.
            return line.Contains("/") && line.ToUpper().Contains("HOLE MAIL") ? true : false;
        }

        private Boolean IsTransferLine(String line)
        {
            // Unlike the other checks, this one is case-sensitive.
            return line.Contains("Mail Übertragung") && line.Contains("startet");
        }

        private PopConMailBox ReadMailBoxLine(String mailBoxLine)
        {
            PopConMailBox erg = new PopConMailBox();

            erg.Server = mailBoxLine.Substring(mailBoxLine.IndexOf('/') + 1, mailBoxLine.IndexOf('[') - mailBoxLine.IndexOf('/') - 2);
            // If the text in the brackets is not a valid address, ServerIP is set to null.
            IPAddress.TryParse(mailBoxLine.Substring(mailBoxLine.IndexOf('[') + 1, mailBoxLine.IndexOf(']') - mailBoxLine.IndexOf('[') - 1), out erg.ServerIP);
            erg.Mailbox = mailBoxLine.Substring(mailBoxLine.Substring(0, mailBoxLine.IndexOf('/')).LastIndexOf(' ') + 1, mailBoxLine.IndexOf('/') - mailBoxLine.Substring(0, mailBoxLine.IndexOf('/')).LastIndexOf(' ') - 1);

            return erg;
        }
    }

    /// <summary>
    /// One mailbox on one server, with its error lines. ErrorCount is increased only through
    /// AddError, and it matches Errors.Count as long as Errors is not changed directly.
    /// </summary>
    class PopConMailBox
    {
        public String Server;
        public String Mailbox;
        public IPAddress ServerIP;
        PopConMailBoxType MailBoxType;
        public Int32 ErrorCount;

        public List<String> Errors = new List<String>();

        public PopConMailBox()
        {
            ErrorCount = 0;
        }

        public PopConMailBox(String server, String mailBox, PopConMailBoxType mailBoxType, IPAddress serverip)
        {
            ErrorCount = 0;
            Server = server;
            Mailbox = mailBox;
            MailBoxType = mailBoxType;
            ServerIP = serverip;
        }

        public void AddError(String line)
        {
            Errors.Add(line);
            ErrorCount++;
        }

        override public String ToString()
        {
            String erg = "\tMailbox:" + Mailbox + "/" + Server + "[" + this.ServerIP + "]\r\n";

            if (ErrorCount == 0)
                erg += "\t\tKeine Fehler\r\n";
            else
            {
                erg += "\t\t" + ErrorCount + " Fehler aufgetreten\r\n";
                foreach (String str in Errors)
                {
                    erg += "\t\t" + str + "\r\n";
                }
            }

            return (erg);
        }

        /// <summary>
        /// An overload, not an override of object.Equals, so list searches use it only when it is
        /// passed as a predicate. Server IP and mailbox type are ignored.
        /// </summary>
        public Boolean Equals(PopConMailBox mailBox)
        {
            PopConMailBox mb = mailBox;

            if (mailBox == null)
                return false;

            return Server == mb.Server && Mailbox == mb.Mailbox;

        }
    }

    public enum PopConMailBoxType
    {
        POP3, IMAP
    };
}
