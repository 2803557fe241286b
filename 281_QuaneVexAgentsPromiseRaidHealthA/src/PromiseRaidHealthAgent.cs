/*
 * Checks the health of a RAID setup by running the external command-line tool named by the "path"
 * parameter six times, each with a different list subcommand, and judging the text tables it
 * prints. action calls the controller, array, battery, physical drive, logical drive and enclosure
 * checks in that order. Each check runs the tool through startProcess, finds the table header by a
 * key column name, collapses runs of spaces with stripSpaces and mostly judges rows by whether
 * their status text contains "OK". Each check returns an ElementResult with its own flag and
 * message lines; action ORs the flags and joins the messages into one failed or success event.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;


namespace QuaneVex.Agents.PromiseRaidHealthAgent
{
    [Agent("PromiseRaidHealthAgent", "1C3EB724-69FE-4cda-9F53-B3BC9888C204", true,
        Author = "Alex Example",
        Version = "1.0",
        CreateDate = "03.03.2012",
        Category = "Operating System")]
    public class PromiseRaidHealthAgent : GenericAgent
    {
        /// <summary>
        /// Static logger shared by all instances; it records the raw controller output and every
        /// exception caught at each stage.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(PromiseRaidHealthAgent));
        /// <summary>
        /// Outcome of one check. Because it is a struct, its default value has a null message, so
        /// every place that creates one assigns a new StringBuilder before appending to it.
        /// </summary>
        private struct ElementResult
        {
            /// <summary>
            /// Human-readable findings, one AppendLine per bad row, per read failure or for the
            /// closing "OK" line.
            /// </summary>
            public StringBuilder message;
            /// <summary>
            /// True when any row was judged bad or the tool's output could not be read or parsed.
            /// </summary>
            public bool error;
        }

        /// <summary>
        /// Runs the six checks in sequence, each inside its own try/catch, so an exception in one
        /// check becomes an error flag plus a "Could not read" line while the later checks still
        /// run. The combined flag picks which event fires, and the joined text goes with it either
        /// way.
        /// </summary>
        public override void action()
        {
            // Stays empty if the parameter lookup throws; the error is logged and the run
            // continues, so every check then fails when starting the process and reports that its
            // information could not be read.
            string path = string.Empty;
            try
            {
                path = base.Parameter["path"];
                log4.Debug("Path: " + path);
            }
            catch (Exception e)
            {
                log4.Error("PromiseRaid params", e);
            }

            // Aggregate over all checks; it starts clean and only ever moves from false to true.
            ElementResult result = new ElementResult();
            result.error = false;
            result.message = new StringBuilder();

            // Each block copies the check's flag only when it is true, so the flags combine as a
            // logical OR. The check's text already ends with a newline, and AppendLine adds
            // another, so sections are separated by a blank line.
            try
            {
                ElementResult res = checkControllerStatus(path);
                log4.Debug("Controller result: " + res.message.ToString());
                if (res.error)
                {
                    result.error = true;
                }
                result.message.AppendLine(res.message.ToString());
            }
            catch (Exception e)
            {
                log4.Error("PromiseRaid ctlr",e);
                result.error = true;
                result.message.AppendLine("Could not read controller information");
            }

            try
            {
                ElementResult res = checkArray(path);
                if (res.error)
                {
                    result.error = true;
                }
                result.message.AppendLine(res.message.ToString());
            }
            catch (Exception e)
            {
                log4.Error("PromiseRaid arr", e);
                result.error = true;
                result.message.AppendLine("Could not read array information");
            }

            try
            {
                ElementResult res = checkBattery(path);
                if (res.error)
                {
                    result.error = true;
                }
                result.message.AppendLine(res.message.ToString());
            }
            catch (Exception e)
            {
                log4.Error("PromiseRaid bat",e);
                result.error = true;
                result.message.AppendLine("Could not read battery information");
            }

            try
            {
                ElementResult res = checkPhysical(path);
                if (res.error)
                {
                    result.error = true;
                }
                result.message.AppendLine(res.message.ToString());
            }
            catch (Exception e)
            {
                log4.Error("PromiseRaid phy",e);
                result.error = true;
                result.message.AppendLine("Could not read physical drive information");
            }


            try
            {
                ElementResult res = checkLogical(path);
                if (res.error)
                {
                    result.error = true;
                }
                result.message.AppendLine(res.message.ToString());
            }
            catch (Exception e)
            {
                log4.Error("PromiseRaid log",e);
                result.error = true;
                result.message.AppendLine("Could not read logical drive information");
            }

            try
            {
                ElementResult res = checkEnc(path);
                if (res.error)
                {
                    result.error = true;
                }
                result.message.AppendLine(res.message.ToString());
            }
            catch (Exception e)
            {
                log4.Error("PromiseRaid enc",e);
                result.error = true;
                result.message.AppendLine("Could not read enclosure information");
            }

            // Only the combined flag decides which event fires. Both events carry the whole text,
            // so a success message lists each check's "OK" line.
            if (result.error)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, result.message.ToString()));
            }

            else
            {
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, result.message.ToString()));
            }
        }

        /// <summary>
        /// Runs the controller list command and finds the header line holding "CId". It maps each
        /// row's fields to columns by header name and flags a controller whose OpStatus lacks "OK"
        /// or whose ReadinessStatus lacks "Active".
        /// </summary>
        private ElementResult checkControllerStatus(string path)
        {
            ElementResult result = new ElementResult();
            result.error = false;
            result.message = new StringBuilder();
            string ctrStatus = string.Empty;

            try
            {
                // Empty output means either the tool printed nothing or startProcess caught an
                // error. Both count as a read failure and return before any parsing.
                ctrStatus = startProcess(path, " -C \"ctrl -a list\"");
                if (ctrStatus.Equals(string.Empty))
                {
                    result.error = true;
                    result.message.AppendLine("Could not read controller information");
                    return result;
                }
            }
            catch (Exception e)
            {
                log4.Error("PromiseRAID checkCtrl rec", e);
                result.error = true;
                result.message.AppendLine("Could not read controller information");
                return result;
            }

            try
            {
                log4.Debug("ctrInfo: " + ctrStatus);
                // Parsing runs in its own try so that any exception while reading rows is reported
                // as a read failure instead of escaping to action.
                StringReader reader = new StringReader(ctrStatus);
                string l = string.Empty;
                // Switches from header search to row mode once and never switches back, so every
                // later line without "===" is treated as a table row. Non-empty output that never
                // shows a "CId" header yields no rows and ends with the OK line.
                bool table = false;
                // Placeholder arrays; names is replaced by the header split before any row is
                // read, because row mode starts only after the header.
                string[] names = new String[3];
                string[] values = new String[3];
                while ((l = reader.ReadLine()) != null)
                {
                    if (!table)
                    {
                        // The header is the first non-separator line containing "CId". After
                        // collapsing spaces, a header such as "CId   Alias   OpStatus" splits into
                        // ["CId","Alias","OpStatus"].
                        if (!l.Contains("===") && l.Contains("CId"))
                        {
                            l = stripSpaces(l);
                            names = l.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            table = true;
                        }
                    }
                    else
                    {
                        // Separator lines of "=" signs are skipped wherever they appear after the
                        // header.
                        if (!l.Contains("==="))
                        {
                            l = stripSpaces(l);
                            values = l.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            // A row whose field count differs from the header cannot be mapped to
                            // columns, for example when a value contains spaces. Such a row is
                            // judged only by whether its raw text contains both "OK" and "Active".
                            // An empty line has no fields and is skipped.
                            if (values.Length == 0)
                            {
                                continue;
                            }
                            if (values.Length != names.Length)
                            {
                                if (!(l.Contains("OK") && l.Contains("Active")))
                                {
                                    string model = values[0];
                                    result.error = true;
                                    result.message.AppendLine("Controller with Id " + model + " has a bad state");
                                }
                                continue;
                            }
                            // Fields default to empty, so if the header lacks one of these columns
                            // the later Contains tests fail and the row is flagged.
                            string id = string.Empty;
                            string alias = string.Empty;
                            string op = string.Empty;
                            string ready = string.Empty;
                            int count = 0;
                            // count walks names and values in step; values[count] stays in range
                            // because the lengths were checked equal above. Example: header "CId
                            // Alias OpStatus ReadinessStatus" with row "1 c0 OK Active" gives id
                            // "1", alias "c0", op "OK", ready "Active", and the row passes.
                            foreach (string s in names)
                            {
                                if (s.Equals("CId"))
                                {
                                    id = values[count];
                                }
                                else if (s.Equals("Alias"))
                                {
                                    alias = values[count];
                                }
                                else if (s.Equals("OpStatus"))
                                {
                                    op = values[count];
                                }
                                else if (s.Equals("ReadinessStatus"))
                                {
                                    ready = values[count];
                                }
                                count++;
                            }
                            // Contains is ordinal and case-sensitive, so the readiness text must
                            // contain "Active" exactly as written here.
                            if (!(op.Contains("OK") && ready.Contains("Active")))
                            {
                                result.error = true;
                                result.message.AppendLine("Controller with Id " + id + "(" + alias + ") has a bad state: " + op + "Readyness:" + ready);

                            }
                        }
                    }
                }
                // The message ends up with either the bad-controller lines or the single OK line,
                // never both.
                if (!result.error)
                {
                    result.message.AppendLine("Controller Status are OK");
                }
                return result;
            }
            catch (Exception e)
            {
                log4.Error("PromiseRAID checkCtrl analyze", e);
                result.error = true;
                result.message.AppendLine("Could not read controller information");
                return result;
            }
        }

      
        /// <summary>
        /// Runs the battery list command and finds the header holding "BId". A "No battery
        /// detected" line ends the scan. Otherwise rows are judged by their Status column, or by
        /// their raw text when the field count differs from the header.
        /// </summary>
        private ElementResult checkBattery(string path)
        {
            ElementResult result = new ElementResult();
            result.error = false;
            result.message = new StringBuilder();
            bool noBat = false;
            string batStatus = string.Empty;

            try
            {
                // As with the controller check, empty output returns at once as a read failure.
                batStatus = startProcess(path, " -C \"battery -a list\"");
                if (batStatus.Equals(string.Empty))
                {
                    result.error = true;
                    result.message.AppendLine("Could not read battery information");
                    return result;
                }
            }
            catch (Exception e)
            {
                log4.Error("PromiseRAID checkBatt rec", e);
                result.error = true;
                result.message.AppendLine("Could not read battery information");
                return result;
            }
            try
            {
                StringReader reader = new StringReader(batStatus);
                string l = string.Empty;
                bool table = false;
                string[] names = new String[3];
                string[] values = new String[3];
                while ((l = reader.ReadLine()) != null)
                {
                    if (!table)
                    {
                        if (!l.Contains("===") && l.Contains("BId"))
                        {
                            l = stripSpaces(l);
                            names = l.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            table = true;
                        }
                    }
                    else
                    {
                        if (!l.Contains("==="))
                        {
                            // Tested before splitting. This line stops reading and sets noBat, so
                            // later lines are ignored and the OK summary is suppressed. A run with
                            // no battery still counts as success unless an earlier row was
                            // flagged.
                            if (l.Contains("No battery detected"))
                            {
                                noBat = true;
                                result.message.AppendLine("No battery detected");
                                break;
                            }
                            l = stripSpaces(l);
                            values = l.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            // When the field count differs from the header, the row is bad only if
                            // "OK" appears nowhere in its text. An empty line has zero fields and
                            // is skipped by the Length test.
                            if (values.Length != names.Length)
                            {
                                if (!l.Contains("OK") && values.Length > 0)
                                {
                                    string model = values[0];
                                    result.error = true;
                                    result.message.AppendLine("Battery with Id " + model + " has a bad state!");
                                }

                                continue;
                            }
                            string id = string.Empty;
                            string bat = string.Empty;
                            string hold = string.Empty;
                            int count = 0;
                            // Column names are matched with exact, case-sensitive Equals, so only
                            // a header field spelled exactly as one of these strings fills its
                            // variable; unmatched variables stay empty.
                            foreach (string s in names)
                            {
                                if (s.Equals("Bid"))
                                {
                                    id = values[count];
                                }
                                else if (s.Equals("Status"))
                                {
                                    bat = values[count];
                                }
                                else if (s.Equals("EstimatedHoldTime"))
                                {
                                    hold = values[count];
                                }
                                count++;
                            }
                            // Only the Status column decides; the hold time is reported in the
                            // message but not judged.
                            if (!bat.Contains("OK"))
                            {
                                result.error = true;
                                result.message.AppendLine("Battery with Id has a bad state: " + bat + "HoldTime:" + hold);

                            }
                        }
                    }
                }
                // The OK line appears only when nothing was flagged and a battery table was
                // actually read.
                if (!result.error && !noBat)
                {
                    result.message.AppendLine("Battery Status is OK");
                }
                return result;
            }
            catch (Exception e)
            {
                log4.Error("PromiseRAID checkBat analyze", e);
                result.error = true;
                result.message.AppendLine("Could not read battery information");
                return result;
            }
        }

        /// <summary>
        /// Runs the physical drive list command and finds the header holding "PdId". It does not
        /// map columns: every non-empty row whose text lacks "OK" anywhere is flagged, and the row
        /// itself is added to the message after its spaces are collapsed.
        /// </summary>
        private ElementResult checkPhysical(string path)
        {
            ElementResult result = new ElementResult();
            result.error = false;
            result.message = new StringBuilder();
            string phyStatus = string.Empty;

            try
            {
                // Empty output returns immediately as a read failure, with no parsing.
                phyStatus = startProcess(path, " -C \"phydrv -a list\"");
                if (phyStatus.Equals(string.Empty))
                {
                    result.error = true;
                    result.message.AppendLine("Could not read physical device information");
                    return result;
                }
            }
            catch (Exception e)
            {
                log4.Error("PromiseRAID phyDev rec", e);
                result.error = true;
                result.message.AppendLine("Could not read physical device information");
                return result;
            }
            try
            {
                StringReader reader = new StringReader(phyStatus);
                string l = string.Empty;
                bool table = false;
                string[] names = new String[3];
                string[] values = new String[3];
                while ((l = reader.ReadLine()) != null)
                {
                    if (!table)
                    {
                        if (!l.Contains("===") && l.Contains("PdId"))
                        {
                            l = stripSpaces(l);
                            names = l.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            table = true;
                        }
                    }
                    else
                    {
                        if (!l.Contains("==="))
                        {
                            l = stripSpaces(l);
                            values = l.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            // "OK" in any column is enough for a row to pass. A row without it
                            // adds two lines, a fixed notice and the space-collapsed row text.
                            // Empty lines give zero fields and are ignored.
                            if (!l.Contains("OK") && values.Length > 0)
                            {
                                string id = values[0];
                                result.error = true;
                                result.message.AppendLine("Physical device is bad");
                                result.message.AppendLine(l);
                            }

                        }
                    }
                }
                // Summary line only when no drive row was flagged.
                if (!result.error)
                {
                    result.message.AppendLine("Physical devices are OK");
                }
                return result;
            }
            catch (Exception e)
            {
                log4.Error("PromiseRAID phyDev analyze", e);
                result.error = true;
                result.message.AppendLine("Could not read physical device information");
                return result;
            }

        }
        /// <summary>
        /// Runs the logical drive list command and finds the header holding "LdId". A row whose
        /// field count matches the header is judged by its OpStatus column; any other non-empty row
        /// is judged only by whether its raw text contains "OK".
        /// </summary>
        private ElementResult checkLogical(string path)
        {
            ElementResult result = new ElementResult();
            result.error = false;
            result.message = new StringBuilder();
            string logStatus = string.Empty;

            try
            {
                // Empty output returns immediately as a read failure.
                logStatus = startProcess(path, " -C \"logdrv -a list\"");
                if (logStatus.Equals(string.Empty))
                {
                    result.error = true;
                    result.message.AppendLine("Could not read logical device information");
                    return result;
                }
            }
            catch (Exception e)
            {
                log4.Error("PromiseRAID logDev rec", e);
                result.error = true;
                result.message.AppendLine("Could not read logical device information");
                return result;
            }

            try
            {
                StringReader reader = new StringReader(logStatus);
                string l = string.Empty;
                bool table = false;
                string[] names = new String[3];
                string[] values = new String[3];
                while ((l = reader.ReadLine()) != null)
                {
                    if (!table)
                    {
                        // The header is the first non-separator line containing "LdId"; its split
                        // fields become the column names.
                        if (!l.Contains("===") && l.Contains("LdId"))
                        {
                            l = stripSpaces(l);
                            names = l.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            table = true;
                        }
                    }
                    else
                    {
                        if (!l.Contains("==="))
                        {
                            l = stripSpaces(l);
                            values = l.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            // Rows that cannot be mapped to columns, for example when a value
                            // contains spaces, fall back to the raw-text test. Matched rows go to
                            // the else branch.
                            if (values.Length != names.Length)
                            {
                                if (!l.Contains("OK") && values.Length > 0)
                                {
                                    string model = values[0];
                                    result.error = true;
                                    result.message.AppendLine("Logical drive with Id " + model + " has a bad state!");
                                }

                            }
                            else
                            {
                                string id = string.Empty;
                                string alias = string.Empty;
                                string op = string.Empty;
                                int count = 0;
                                // Exact, case-sensitive name matching fills id, alias and op from
                                // the same position in values; lengths are already known to be
                                // equal.
                                foreach (string s in names)
                                {
                                    if (s.Equals("LdId"))
                                    {
                                        id = values[count];
                                    }
                                    else if (s.Equals("Alias"))
                                    {
                                        alias = values[count];
                                    }
                                    else if (s.Equals("OpStatus"))
                                    {
                                        op = values[count];
                                    }

                                    count++;
                                }
                                // Only OpStatus decides. The message identifies the drive by its
                                // alias.
                                if (!op.Contains("OK"))
                                {
                                    result.error = true;
                                    result.message.AppendLine("Logical drive with Id(" + alias + ") has a bad state: " + op);

                                }
                            }
                        }
                    }
                }
                // Summary line only when no logical drive was flagged.
                if (!result.error)
                {
                    result.message.AppendLine("Logical devices are OK");
                }
                return result;
            }
            catch (Exception e)
            {
                log4.Error("PromiseRAID logDev analyze", e);
                result.error = true;
                result.message.AppendLine("Could not read logical device information");
                return result;
            }
        }

        /// <summary>
        /// Runs the array list command and finds the header holding "DaId". It parses the same way
        /// as the logical drive check: rows that fit the header are judged by OpStatus, and other
        /// non-empty rows are judged by whether "OK" appears in their text.
        /// </summary>
        private ElementResult checkArray(string path)
        {
            ElementResult result = new ElementResult();
            result.error = false;
            result.message = new StringBuilder();
            string arrStatus = string.Empty;

            try
            {
                // Empty output returns immediately as a read failure.
                arrStatus = startProcess(path, " -C \"array -a list\"");
                if (arrStatus.Equals(string.Empty))
                {
                    result.error = true;
                    result.message.AppendLine("Could not read array information");
                    return result;
                }

            }
            catch (Exception e)
            {
                log4.Error("PromiseRAID arrDev rec", e);
                result.error = true;
                result.message.AppendLine("Could not read array information");
                return result;
            }

            try
            {
                StringReader reader = new StringReader(arrStatus);
                string l = string.Empty;
                bool table = false;
                string[] names = new String[3];
                string[] values = new String[3];
                while ((l = reader.ReadLine()) != null)
                {
                    if (!table)
                    {
                        // The header is the first non-separator line containing "DaId".
                        if (!l.Contains("===") && l.Contains("DaId"))
                        {
                            l = stripSpaces(l);
                            names = l.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            table = true;
                        }
                    }
                    else
                    {
                        if (!l.Contains("==="))
                        {
                            l = stripSpaces(l);
                            values = l.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            // A mismatched field count uses the raw-text test and keeps the first
                            // field as the identifier in the message.
                            if (values.Length != names.Length)
                            {
                                if (!l.Contains("OK") && values.Length > 0)
                                {
                                    string model = values[0];
                                    result.error = true;
                                    result.message.AppendLine("Array with Id " + model + " has a bad state!");
                                }

                            }
                            else
                            {
                                string id = string.Empty;
                                string alias = string.Empty;
                                string op = string.Empty;
                                int count = 0;
                                foreach (string s in names)
                                {
                                    if (s.Equals("DaId"))
                                    {
                                        id = values[count];
                                    }
                                    else if (s.Equals("Alias"))
                                    {
                                        alias = values[count];
                                    }
                                    else if (s.Equals("OpStatus"))
                                    {
                                        op = values[count];
                                    }

                                    count++;
                                }
                                // Only OpStatus decides. The message names the array by its alias.
                                if (!op.Contains("OK"))
                                {
                                    result.error = true;
                                    result.message.AppendLine("Array with Id(" + alias + ") has a bad state: " + op);

                                }
                            }
                        }
                    }
                }
                // Summary line only when no array row was flagged.
                if (!result.error)
                {
                    result.message.AppendLine("Array are OK");
                }
                return result;
            }
            catch (Exception e)
            {
                log4.Error("PromiseRAID arrDev analyze", e);
                result.error = true;
                result.message.AppendLine("Could not read array information");
                return result;
            }
        }

        /// <summary>
        /// Runs the enclosure list command. The header is the first non-separator line containing
        /// "Id" anywhere, and every later non-empty row is judged by its raw text. The row text
        /// goes into the message when the row is flagged.
        /// </summary>
        private ElementResult checkEnc(string path)
        {
            ElementResult result = new ElementResult();
            result.error = false;
            result.message = new StringBuilder();
            string encStatus = string.Empty;

            try
            {
                // Empty output returns immediately as a read failure.
                encStatus = startProcess(path, " -C \"enclosure -a list\"");
                if (encStatus.Equals(string.Empty))
                {
                    result.error = true;
                    result.message.AppendLine("Could not read enclosure information");
                    return result;
                }
            }
            catch (Exception e)
            {
                log4.Error("PromiseRAID encDev rec", e);
                result.error = true;
                result.message.AppendLine("Could not read enclosure information");
                return result;
            }
            try
            {
                StringReader reader = new StringReader(encStatus);
                string l = string.Empty;
                bool table = false;
                string[] names = new String[3];
                string[] values = new String[3];
                while ((l = reader.ReadLine()) != null)
                {
                    if (!table)
                    {
                        // The match is a plain substring test on "Id", so the first non-separator
                        // line that contains those two letters anywhere starts row mode.
                        if (!l.Contains("===") && l.Contains("Id") )
                        {
                            l = stripSpaces(l);
                            names = l.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            table = true;
                        }
                    }
                    else
                    {
                        if (!l.Contains("==="))
                        {
                            l = stripSpaces(l);
                            values = l.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            // A row passes when it contains either "N/A" or "OK" anywhere. A row
                            // with "N/A" in any column therefore passes whatever its other fields
                            // say.
                            if (!l.Contains("N/A") && !l.Contains("OK") && values.Length > 0)
                            {
                                string id = values[0];
                                result.error = true;
                                result.message.AppendLine("Enclosure state is bad");
                                result.message.AppendLine(l);
                            }
                        }
                    }
                }
                // Summary line only when no enclosure row was flagged.
                if (!result.error)
                {
                    result.message.AppendLine("Enclosures are OK");
                }
                return result;
            }
            catch (Exception e)
            {
                log4.Error("PromiseRAID enc analyze", e);
                result.error = true;
                result.message.AppendLine("Could not read enclosure information");
                return result;
            }
        }

        /// <summary>
        /// Starts the tool at path with the given argument string and returns everything it writes
        /// to standard output. Any exception is logged and turned into an empty string, which every
        /// caller treats as a read failure.
        /// </summary>
        private string startProcess(String path, string args)
        {
            Process p = null;
            try
            {
                p = new Process();
                ProcessStartInfo info = new ProcessStartInfo(path, args);
                // Redirecting standard output requires UseShellExecute to be false; CreateNoWindow
                // keeps a console window from appearing.
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                p.StartInfo = info;
                p.Start();
                // ReadToEnd blocks until the tool closes its output stream. Standard error is not
                // redirected, so it is not part of the returned text.
                return p.StandardOutput.ReadToEnd();
            }
            catch (Exception e)
            {
                log4.Error("PromiseRAID startProcess", e);
                // An empty path, a missing executable or a failed start all end here with an empty
                // string.
                return string.Empty;
            }
            finally
            {
                // Runs after the return value is computed. If the tool has already exited, Kill
                // throws and the exception is discarded; p is null only when the Process
                // constructor itself threw.
                try
                {
                    if (p != null)
                    {
                        p.Kill();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Collapses every run of spaces to one space. Splitting with RemoveEmptyEntries already
        /// drops empty fields, so the collapse mainly shortens the row text added to messages. Tabs
        /// are left as they are.
        /// </summary>
        private string stripSpaces(string text)
        {
            // One Replace pass acts on non-overlapping pairs, so the loop repeats until no double
            // space is left. Example: "a    b" becomes "a  b" and then "a b".
            while (text.Contains("  "))
            {
                text = text.Replace("  ", " ");
            }
            return text;
        }
    }
}
