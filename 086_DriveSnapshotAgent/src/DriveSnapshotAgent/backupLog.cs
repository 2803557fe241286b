/*
 * Reads a backup tool's text log and turns it into three lists: errors, warnings and messages. The
 * constructor does all the work. It parses the configured run days into a weekday table and loads
 * the log. It finds the first start line and the last end line, and derives the scheduled start
 * and end from the startAt and duration hour values. Helper scans then decide whether a verify
 * pass ran and whether backup and verify succeeded, failed or are still running, and the result is
 * compared with the schedule and the current clock. GenerateMessage then drains the lists into one
 * status text, headed by the first entry of the most severe non-empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace DriveSnapshotAgent
{
    class backupLog
    {
        /// <summary>
        /// Filled from the log's last command-line entry; when any error exists it is inserted as
        /// the second error, so it directly follows the headline error.
        /// </summary>
        private string _commandline;
        /// <summary>
        /// The three lists are the constructor's output and GenerateMessage's input; entries
        /// inserted at index 0 become the headline of the status text.
        /// </summary>
        private List<string> _errors = new List<string>();
        private List<string> _warnings = new List<string>();
        private List<string> _messages = new List<string>();
        private string _logFile;
        private string _hshFile;
        private List<string> _log = new List<string>();
        /// <summary>
        /// Derived states: running means no success, no error line and no end line; error means
        /// neither success nor running.
        /// </summary>
        private bool _success;
        private bool _differential;
        private bool _running;
        private bool _error;
        private bool _finished;
        private bool _verifing;
        private bool _verifySuccess;
        private bool _verifyRunning;
        private bool _verifyError;
        /// <summary>
        /// Set only when an end line was found; otherwise it stays zero.
        /// </summary>
        private TimeSpan _duration;

        // runAt
        private string runAtDays;
        /// <summary>
        /// Indexed by DayOfWeek (Sunday = 0), which matches the order of DAYS.
        /// </summary>
        private bool[] dayTable = new bool[7];
        /// <summary>
        /// Scheduled start nearest the read start; mustEndDate is that start plus the duration
        /// hours.
        /// </summary>
        private DateTime mustStartDate = DateTime.MinValue;
        private DateTime mustEndDate = DateTime.MinValue;
        private TimeSpan mustDuration ;

        // readed values
        private DateTime startDate = DateTime.MinValue;
        private DateTime endDate = DateTime.MinValue;

        // Indicators
        private const string START_INDICATOR = "start of snapshot";
        private const string END_INDICATOR = "end of snapshot";
        private const string ERROR_INDICATOR = "snapshot error";
        private const string VERIFY_INDICATOR = "verifying";
        private const string SUCCESS_INDICATOR = "success";
        private const string CMD_LINE_INDICATOR = "command line";
        /// <summary>
        /// Applied to the first and last space-separated tokens of a line; the dotted variant is
        /// chosen when the date token contains a dot.
        /// </summary>
        private const string DATE_FORMAT = "HH:mm:ss MM/dd/yyyy";
        private const string DATE_FORMAT_GER = "HH:mm:ss dd.MM.yyyy";
        /// <summary>
        /// Names are compared with uppercased day tokens, and their order must match DayOfWeek for
        /// dayTable indexing.
        /// </summary>
        public enum DAYS { SO, MO, DI, MI, DO, FR, SA }

        public backupLog(string logFilename, string days, bool differential,
            string hshFilename, string startAt, string duration)
        {
            _errors = new List<string>();
            runAtDays = days;
            // Day errors return before the log is read, so a bad day list never produces log-based
            // results.
            initDayTable();
            if (_errors.Count > 0)
            {
                return;
            }

            // fileExists adds its own error when the file is missing, so that case ends with two
            // errors.
            if (fileExists(logFilename))
            {
                _differential = differential;
                _logFile = logFilename;
                _hshFile = hshFilename;
                _log = readFile(logFilename);

                // read starttime
                startDate = findStartDate(_log);
                // MinValue means either no start line or a date that failed to parse;
                // parseDateFromLine adds its own error for the latter.
                if (startDate == DateTime.MinValue)
                {
                    _errors.Add("Es konnte kein Backup gelesen werden");
                    return;
                }

                // read finish time
                endDate = findEndDate(_log);
                if (endDate != DateTime.MinValue)
                {
                    _finished = true;
                    _duration = endDate - startDate;
                }

                // calculate the scheduled start nearest to the read start date
                try
                {
                    // Candidates are today and yesterday at the startAt hour, and the closer one
                    // wins. With startAt "22" and a read start of 00:30, today 22:00 is 21.5 h
                    // away and yesterday 22:00 is 2.5 h away, so yesterday is chosen.
                    mustStartDate = getNearestDate(startDate,
                        startDate.Date.AddHours(Int32.Parse(startAt)),
                        startDate.Date.AddDays(-1).AddHours(Int32.Parse(startAt)));
                    // Int32.Parse throws on non-integer input, and the catch below turns that into
                    // an error. With duration "4" and a 22:00 start, the end is 02:00 the next
                    // day.
                    mustEndDate = mustStartDate.AddHours(Int32.Parse(duration));
                    mustDuration = mustEndDate - mustStartDate;
                }
                catch (Exception)
                {
                    _errors.Add("Fehler beim Lesen der Startzeit oder Dauer");
                    return;
                }

                // verify?
                _verifing = findVerify(_log);

                // Verify flags are set only when some line mentions verifying; verify counts as
                // running when neither success nor an error follows that line.
                if (_verifing)
                {
                    _verifySuccess = findVerifySuccess(_log);
                    _verifyError = findVerifyErrors(_log);
                    _verifyRunning = !_verifySuccess && !_verifyError;
                }

                // success?
                _success = findSuccess(_log, _verifing);

                // still running?
                _running = !_success && !findErrors(_log) && !_finished;

                // or an error
                _error = !_success && !_running;

                // on error add
                if (_error)
                {
                    Errors.Add("Backup wurde unerwartet abgebrochen");
                }

                // read cmdLine
                _commandline = getCmdLine(_log);

                // off hour warning
                if (!isBackupDay(mustStartDate))
                {
                    _warnings.Add("Es handelt sich um ein ausserplanmässiges Backup");
                }

                // improvide exact timespane
                if (_running || _verifyRunning)
                {
                    // A negative diff means the scheduled window has not closed yet.
                    TimeSpan diff = DateTime.Now - mustEndDate;
                    if (diff.CompareTo(TimeSpan.Zero) < 0)
                    {
                        if (_verifyRunning)
                        {
                            _messages.Add("Verify läuft noch...");
                        }
                        else if (_running)
                        {
                            _messages.Add("Backup läuft noch...");
                        }
                        else
                        {
                            _errors.Add("Sensor befindet sich in einem nicht gewollten Zustand! Fehler 2");
                        }
                    }
                    else if (_verifyRunning)
                    {
                        // Hours are rounded up while minutes are the minute component: a diff of 1
                        // h 20 min reads as 2 hours and 20 minutes.
                        _warnings.Add("Verify läuft schon zu lange..." + ((int)Math.Ceiling(diff.TotalHours)).ToString() + " Std. und " + (diff.Minutes).ToString() + " Min.");
                    }
                    else if (_running)
                    {
                        _warnings.Add("Backup läuft schon zu lange..." + ((int)Math.Ceiling(diff.TotalHours)).ToString() + " Std. und " + (diff.Minutes).ToString() + " Min.");
                    }
                    else
                    {
                        _errors.Add("Sensor befindet sich in einem nicht gewollten Zustand! Fehler 3");
                    }
                }
                else
                {
                    // Not running: classify the finished state.
                    if (_verifySuccess)
                    {
                        _messages.Add("Backup mit Verify erfolgreich abgeschlossen");
                    }
                    else
                    {
                        if (_success)
                        {
                            _messages.Add("Backup erfolgreich abgeschlossen");
                        }
                        else
                        {
                            if (_finished)
                            {
                                if (_verifyError)
                                {
                                    _warnings.Add("Backup erfolgreich aber Verify fehlgeschlagen!");
                                }
                                else
                                {
                                    // Placed first so it heads the status text ahead of any copied
                                    // error lines.
                                    _errors.Insert(0, "Backup wurde mit Fehlern Beendet!");
                                }
                            }
                            else
                            {
                                _errors.Add("Sensor befindet sich in einem nicht gewollten Zustand! Fehler Zustand 1");
                            }
                        }
                    }
                }

                // One hour of tolerance on either side of the scheduled start.
                if (startDate < mustStartDate.AddHours(-1))
                {
                    _warnings.Add("Backup wurde früher gestartet:" + startDate.ToString());
                }
                if (startDate > mustStartDate.AddHours(1))
                {
                    _warnings.Add("Backup wurde später gestartet:" + startDate.ToString());
                }
                // endDate is MinValue when no end line exists, so this only fires for finished
                // runs. Here hours are floored: an overrun of 1 h 20 min reads as 1 hour and 20
                // minutes.
                if (endDate > mustEndDate)
                {
                    _warnings.Add("Backup lief zu lange:" + ((int)Math.Floor((_duration - mustDuration).TotalHours)).ToString() + " Std. und " + (_duration - mustDuration).Minutes.ToString() + " Min.");
                }

                // Reports a missed run when the log's start is more than an hour before the most
                // recent scheduled start that should already have finished.
                if (startDate < getPreviousBackupTime(DateTime.Now).AddHours(-1))
                {
                    _errors.Insert(0, "Backup wurde am " + getPreviousBackupTime(DateTime.Now).ToString() + 
                        " nicht ausgeführt. Letztes Backup von " + startDate.ToString());
                }
                // Today's window has opened, but the log's scheduled start is not today, so
                // today's run has not appeared yet.
                if (isBackupDay(DateTime.Now))
                {
                    if (DateTime.Now > DateTime.Today.AddHours(mustStartDate.Hour) &&
                        mustStartDate.Date != DateTime.Today)
                    {
                        // Only reported while now is still inside today's window (start hour plus
                        // scheduled duration).
                        if (DateTime.Now < DateTime.Today.AddHours(mustStartDate.Hour).
                            AddHours((mustEndDate - mustStartDate).TotalHours))
                        {
                            _errors.Insert(0, "Backup sollte bereits seid " + DateTime.Today.AddHours(mustStartDate.Hour).ToString()
                                + " laufen. Letztes " + (_success ? "" : " aber fehlerhaftes ") + "Backup ist von " + startDate.ToString());
                        }
                    }
                }

                if (_errors.Count > 0)
                {
                    // Inserted at index 1 so that it follows the headline; GenerateMessage removes
                    // index 0, which leaves the command line first in the remaining error list.
                    _errors.Insert(1, _commandline);
                }
            }
            else
            {
                _errors.Add("Log-File existiert nicht!");
            }
        } // constructor

        public List<string> Errors { get { return _errors; } }
        public List<string> Messages { get { return _messages; } }
        public List<string> Warnings { get { return _warnings; } }
        public List<string> Log { get { return _log; } set { _log = value; } }

        private bool fileExists(string filename)
        {
            if (!File.Exists(filename))
            {
                _errors.Add("Could not find File:" + filename + "\n Please correct entry.");
                return false;
            }
            return true;
        }


        /// <summary>
        /// Splits on ; , : and . and requires each token to match a DAYS name after uppercasing.
        /// For "Mo;Di;Mi", indices 1 to 3 are set and three matches equal three tokens. "Mo;"
        /// yields an empty second token, so one match differs from two tokens and an error is
        /// added. Duplicates such as "Mo;Mo" pass.
        /// </summary>
        private void initDayTable()
        {
            String[] t = runAtDays.Split(new char[] {';',',',':','.'});
            int ctr =0;
            if (t.Length == 0)
            {
                _errors.Add("Could not read any Day-Definitions (Example: Mo;Di;Mi)\n Please correct entry.");
            }
            for (int ii = 0; ii < 7; ii++)
            {
                dayTable[ii] = false;
            }
            foreach (String tt in t)
            {
                for (int i = 0; i < 7; i++)
                {
                    if (Enum.GetNames(typeof(DAYS))[i] == tt.ToUpper())
                    {
                        ctr++;
                        dayTable[i] = true;
                    }
                }
            }
            if (ctr != t.Length)
            {
                _errors.Add("Error in Day-Definitions (Example: Mo;Di;Mi)\n Please correct entry.");
            }
        }

        /// <summary>
        /// Opened with FileShare.ReadWrite so the log can be read while the backup tool still holds
        /// it open for writing. On failure it adds an error and returns null.
        /// </summary>
        private List<string> readFile(string file)
        {
            List<string> stringList = new List<string>();
            FileStream fs = null;
            try
            {
                fs = new FileStream(file, FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
                using (StreamReader sr = new StreamReader(fs))
                {
                    string currline;
                    while ((currline = sr.ReadLine()) != null)
                    {
                        stringList.Add(currline);
                    }
                }
            }
            catch (Exception e)
            {
                _errors.Add("Error while Reading LogFile" + e.Message);
                return null;
            }
            finally
            {
                // Closes the stream after the reader's disposal; any exception, including when the
                // stream was never opened, is swallowed.
                try
                {
                    fs.Close();
                }
                catch (Exception)
                {
                }
            }
            return stringList;
        }

        /// <summary>
        /// Scans top-down for the first start line, while findEndDate scans bottom-up for the last
        /// end line. With several runs in one log, the result spans from the first start to the
        /// last end.
        /// </summary>
        private DateTime findStartDate(List<string> lines)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                String line = lines[i];
                line = line.ToLower();
                if (line.Contains(START_INDICATOR))
                {
                    return parseDateFromLine(line);
                }
            }
            return DateTime.MinValue;
        }
        private DateTime findEndDate(List<string> lines)
        {
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                String line = lines[i];
                line = line.ToLower();
                if (line.Contains(END_INDICATOR))
                {
                    return parseDateFromLine(line);
                }
            }
            return DateTime.MinValue;
        }

        private string getCmdLine(List<string> lines)
        {
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                String line = lines[i];
                line = line.ToLower();
                if (line.Contains(CMD_LINE_INDICATOR))
                {
                    // The returned text is lowercased and drops its first 22 characters.
                    return "CMD:" + line.Remove(0, 22);
                }
            }
            return null;
        }

        private DateTime parseDateFromLine(string line)
        {
            string d, dates, dateFormat;
            // The last token keeps its leading space, so joining it to the first token gives the
            // time, a space and the date, as both formats expect.
            d = line.Substring(line.LastIndexOf(" "));
            dates = line.Substring(0, line.IndexOf(" ")) + d;
            dateFormat = DATE_FORMAT;
            if (d.Contains("."))
            {
                dateFormat = DATE_FORMAT_GER;
            }
            try
            {
                return DateTime.ParseExact(dates, dateFormat, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                _errors.Add("Error while Parsing Date" + e.Message);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Every line containing the error indicator is copied with its original case, together
        /// with the one line that follows it.
        /// </summary>
        private bool findErrors(List<string> lines)
        {
            bool readerror = false;
            bool returnvalue = false;

            foreach (string line in lines)
            {
                if (line.ToLower().Contains(ERROR_INDICATOR))
                {
                    readerror = true;
                    _errors.Add(line);
                    returnvalue = true;
                }
                else if (readerror)
                {
                    readerror = false;
                    _errors.Add(line);
                    returnvalue = true;
                }
            }
            return returnvalue;
        }

        /// <summary>
        /// Same copying as findErrors, but only for lines after the first line mentioning
        /// verifying; those lines are therefore also copied by findErrors.
        /// </summary>
        private bool findVerifyErrors(List<string> lines)
        {
            bool readerror = false;
            bool doverify = false;
            bool returnvalue = false;

            foreach (string origline in lines)
            {
                string line = origline.ToLower();
                if (doverify)
                {
                    if (line.Contains(ERROR_INDICATOR))
                    {
                        readerror = true;
                        _errors.Add(origline);
                        returnvalue = true;
                    }
                    else if (readerror)
                    {
                        readerror = false;
                        _errors.Add(origline);
                        returnvalue = true;
                    }
                }
                else if (line.Contains(VERIFY_INDICATOR))
                {
                    doverify = true;
                }
            }
            return returnvalue;
        }

        /// <summary>
        /// A line counts when it ends with "success" or "success!". Without verify, the first such
        /// line returns true; with verify, the second one does.
        /// </summary>
        private bool findSuccess(List<string> lines, bool verifing)
        {
            bool verified = false;
            foreach (string origline in lines)
            {
                string line = origline.ToLower();
                if (line.EndsWith(SUCCESS_INDICATOR) || line.EndsWith("success!"))
                {
                    if (verifing == false)
                    {
                        return true;
                    }
                    else if (verifing && verified)
                    {
                        return true;
                    }
                    else if (verifing)
                    {
                        verified = true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses Contains instead of EndsWith, and only for lines after the first verifying line.
        /// </summary>
        private bool findVerifySuccess(List<string> lines)
        {
            bool doVerify = false;
            foreach (string origline in lines)
            {
                string line = origline.ToLower();
                if (doVerify && line.Contains(SUCCESS_INDICATOR))
                {
                    return true;
                }
                else if (line.Contains(VERIFY_INDICATOR))
                {
                    doVerify = true;
                }
            }
            return false;
        }

        private bool findVerify(List<string> lines)
        {
            foreach (string line in lines)
            {
                if (line.ToLower().Contains(VERIFY_INDICATOR))
                {
                    return true;
                }
            }
            return false;
        }

        private bool isBackupDay(DateTime date)
        {
            return dayTable[(int)date.DayOfWeek];
        }

        /// <summary>
        /// A day's scheduled start is that day at the end hour minus the duration. It is returned
        /// when it falls on a backup day and the given time is past the end hour; otherwise the
        /// search recurses from the previous day at 23:59:59. With a 22:00 start and 4 h, Tuesday
        /// 10:00 yields Monday 22:00 if Monday is enabled. Day errors end the constructor earlier,
        /// so at least one day is set and the recursion stops within a week.
        /// </summary>
        private DateTime getPreviousBackupTime(DateTime time)
        {
            if (isBackupDay(time.Date.AddHours(mustEndDate.Hour) - mustDuration))
            {
                if (time > time.Date.AddHours(mustEndDate.Hour))
                {
                    return time.Date.AddHours(mustEndDate.Hour) - mustDuration;
                }
            }
            return getPreviousBackupTime(time.Date.AddSeconds(-1));
        }

        private DateTime getNearestDate(DateTime dot, DateTime date1, DateTime date2)
        {
            // A start at or after date1 makes date1 - dot negative, so date1 wins; ties also go to
            // date1.
            if (TimeSpan.Compare((date1 - dot), (dot - date2)) <= 0)
            {
                return date1;
            }
            return date2;
        }


        /// <summary>
        /// Consumes the lists: the headline entry is removed, so a second call returns different
        /// text. Example: with errors A and CMD and warning W, the text is
        /// ERROR|A|Fehler(1)Warnungen(1), followed by the headings and the remaining entries, each
        /// ending in CRLF.
        /// </summary>
        public string GenerateMessage()
        {
            string s;
            if (Errors.Count > 0)
            {
                s = "ERROR|" + Errors[0] + "|";
                Errors.RemoveAt(0);
            }
            else if (Warnings.Count > 0)
            {
                s = "WARNING|" + Warnings[0] + "|";
                Warnings.RemoveAt(0);
            }
            else
            {
                // Reached only when both errors and warnings are empty.
                s = "OK|" + Messages[0] + "|";
                Messages.RemoveAt(0);
            }
            // The counts exclude the headline entry, which was already removed.
            if (Errors.Count > 0)
            {
                s += "Fehler(" + Errors.Count + ")";
            }
            if (Warnings.Count > 0)
            {
                s += "Warnungen(" + Warnings.Count + ")";
            }
            s += "\r\n";
            if (Errors.Count > 0)
            {
                s += "Fehler:" + "\r\n";
            }
            foreach (string e in Errors)
            {
                s += e + "\r\n";
            }
            if (Warnings.Count > 0)
            {
                s += "Warnungen:" + "\r\n";
            }
            foreach (string e in Warnings)
            {
                s += e + "\r\n";
            }
            if (Messages.Count > 0)
            {
                s += "Nachrichten:" + "\r\n";
            }
            foreach (string e in Messages)
            {
                s += e + "\r\n";
            }
            return s;
        }
    }
}
