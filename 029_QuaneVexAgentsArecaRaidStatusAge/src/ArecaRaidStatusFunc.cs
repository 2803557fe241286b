/*
 * Runs the Areca command-line utility with "rsf info" for RAID sets and with "hw info" for
 * hardware sensors, and turns the text output into result values, measurement values and a
 * readable message. RAID rows are read as fixed columns: getSplitPositions finds the column starts
 * in a header line, getSplitArray cuts each following data row at those positions, and each row
 * becomes a RaidSet. The hardware query and all result building run only while the result state is
 * still OK after the RAID stage. Any RAID set whose status is not Normal makes the whole result
 * Critical.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.ArecaRaidStatusAgent
{
    internal class ArecaRaidStatusFunc
    {
        /// <summary>
        /// Template for one report line per RAID set, filled with number, name, disks, total
        /// capacity, free capacity and status in that order.
        /// </summary>
        private const string RAID_MSG = "Set-Nr: {0} Name: {1} Disks: {2} TotalCapacity: {3} FreeCapacity: {4} State: {5}";

        /// <summary>
        /// Report text built up by checkArecaHealth and copied into result.Message when it
        /// finishes.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ArecaRaidStatusFunc));

        /// <summary>
        /// Utility starter with Out
        /// </summary>
        /// <param name="path">Path of the Utility</param>
        /// <param name="param">Parameter of the utility call</param>
        /// <returns>ResultOut</returns>
        private string startUtility(string path, string param)
        {
            string resultOut = string.Empty;
            try
            {
                // Only standard output is redirected, and ReadToEnd returns once the process
                // closes it. The exit code is not read, so the caller judges the run from the text
                // alone.
                Process p = new Process();
                ProcessStartInfo processInfo = new ProcessStartInfo(path, param);

                processInfo.UseShellExecute = false;
                processInfo.CreateNoWindow = true;
                processInfo.RedirectStandardOutput = true;
                p.StartInfo = processInfo;
                p.Start();
                resultOut = p.StandardOutput.ReadToEnd();
            }
            catch (Exception ex)
            {
                log4.Error("Areca start Utility", ex);
                // Any failure to start the process or read its output is logged and rethrown
                // wrapped, with the cause kept as the inner exception.
                throw new Exception("Failure while executing utility", ex);
            }
            return resultOut;
        }

        /// <summary>
        /// check Areca Health
        /// </summary>
        /// <param name="path">Utility Path</param>
        /// <param name="result">Result Object</param>
        /// <returns>Result Object</returns>
        public QuaneVex.DataTypes.Agents.Result checkArecaHealth(string path, QuaneVex.DataTypes.Agents.Result result)
        {
            string resultStr = string.Empty;
            string stringBufferReader = string.Empty;
            // Measurements are replaced with a new CustomDigits set before parsing, and free
            // capacities are added to it later.
            result.MeasurementValues = new DataTypes.Agents.MeasurementValues(DataTypes.Enums.MeasurementUnit.CustomDigits);

            try
            {
                log4.Debug("CLI Path: " + path);
                // When the utility is missing, resultStr stays empty, so the parsing loop below
                // reads no lines and adds no RAID sets.
                if (File.Exists(path))
                {
                    resultStr = startUtility(path, "rsf info");
                }
                else
                {
                    result.addValue("pathNotFound", new QuaneVex.DataTypes.Agents.ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
            }
            catch (Exception ex)
            {
                // A failure to start the utility is reported under the same pathNotFound key as a
                // missing file.
                result.addValue("pathNotFound", new QuaneVex.DataTypes.Agents.ResultValue(ResultState.Critical));
                log4.Error("Areca checkHealth 1.Block", ex);
                result.State = ResultState.Critical;
            }

            StringReader sr = new StringReader(resultStr);
            List<RaidSet> raidSets = new List<RaidSet>();

            try
            {
                // splits stays null until a header line is seen. A data row that comes before any
                // header makes getSplitArray throw, and the catch below records that as
                // unknownErr.
                int[] splits = null;
                int lineLengthFirst = 0;

                while ((stringBufferReader = sr.ReadLine()) != null)
                {
                    // A line containing Disks, TotalCap and FreeCap, or one containing Disks and
                    // Total, is a header that sets the column starts for the rows after it. A
                    // later header replaces those starts.
                    if (stringBufferReader.Contains("Disks") && stringBufferReader.Contains("TotalCap") && stringBufferReader.Contains("FreeCap"))
                    {
                        splits = getSplitPositions(stringBufferReader);
                        lineLengthFirst = stringBufferReader.TrimStart().Length;
                    }
                    else if (stringBufferReader.Contains("Disks") && stringBufferReader.Contains("Total"))
                    {
                        splits = getSplitPositions(stringBufferReader);
                        lineLengthFirst = stringBufferReader.TrimStart().Length;
                    }
                    else
                    {
                        // Separator lines and lines mentioning GuiErrMsg are skipped, and every
                        // other line is treated as a data row.
                        if (!(stringBufferReader.Contains("--") || stringBufferReader.Contains("=====") || stringBufferReader.Contains("GuiErrMsg")))
                        {
                            string[] strList = getSplitArray(stringBufferReader, splits, lineLengthFirst);

                            // Index 0 holds whatever comes before the first recorded column start,
                            // so fields are read from index 1. With eight or more pieces, the
                            // status comes from index 7 and index 6 is not read. With fewer
                            // pieces, the free capacity is set to "0" and the status comes from
                            // index 6.
                            if (strList.Length >= 8)
                            {
                                RaidSet rInfo = new RaidSet();
                                rInfo.Number = strList[1];
                                rInfo.Name = strList[2];
                                rInfo.Disks = strList[3];
                                rInfo.TotalCap = strList[4];
                                rInfo.FreeCap = strList[5];
                                rInfo.Status = strList[7];
                                raidSets.Add(rInfo);
                            }
                            else if (strList.Length < 8)
                            {
                                RaidSet rInfo = new RaidSet();
                                rInfo.Number = strList[1];
                                rInfo.Name = strList[2];
                                rInfo.Disks = strList[3];
                                rInfo.TotalCap = strList[4];
                                rInfo.FreeCap = "0";
                                rInfo.Status = strList[6];
                                raidSets.Add(rInfo);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Sets already parsed stay in raidSets, but the Critical state set here keeps them
                // from being reported, because the block below needs an OK state.
                result.addValue("unknownErr", new QuaneVex.DataTypes.Agents.ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                log4.Error("Areca checkHealth 2.Block", ex);
            }


            // -----------  hw info -----------
            List<SensorInfo> lSensInfo = new List<SensorInfo>();

            // Only an OK state lets the hardware query and result building run. After any failure
            // above, no raidInfo or sensInfo value is added.
            if (result.State == QuaneVex.DataTypes.Agents.ResultState.OK)
            {
                try
                {
                    // The hardware query uses the same utility path as the RAID query.
                    resultStr = startUtility(path, "hw info");
                    sr = new StringReader(resultStr);

                    while ((stringBufferReader = sr.ReadLine()) != null)
                    {
                        if (!(stringBufferReader.Contains("The Hardware Monitor Information") || stringBufferReader.Contains("--") || stringBufferReader.Contains("===")))
                        {
                            // Each line is split on colons with empty pieces dropped; the first
                            // piece is the name and the second is the value. For example, "A : B :
                            // C" gives name "A" and value "B", and a line with no colon is
                            // ignored.
                            string[] tInfo = stringBufferReader.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                            if (tInfo.Length >= 2)
                            {
                                SensorInfo sensInfo = new SensorInfo();
                                sensInfo.Name = tInfo[0].Trim();
                                string val = tInfo[1].Trim();
                                sensInfo.Value = val;

                                lSensInfo.Add(sensInfo);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A hardware failure is only logged: the state does not change, and any
                    // sensors read before the failure are still reported.
                    log4.Error("Areca checkHealth Hardware Info", ex);
                }

                try
                {
                    oldMessage.AppendLine("Raid Info");
                    oldMessage.AppendLine("====================================");

                    List<QuaneVex.DataTypes.Agents.ResultValue> lResultValue2 = new List<QuaneVex.DataTypes.Agents.ResultValue>();
                    int success = 0;
                    foreach (RaidSet rInfo in raidSets)
                    {
                        QuaneVex.DataTypes.Agents.ResultValue rv2 = null;
                        // The status is trimmed and must equal "Normal" exactly, including case.
                        // Any other text, even an empty one, makes the whole result Critical.
                        if (rInfo.Status.Trim() != "Normal")
                        {
                            result.State = ResultState.Critical;
                            rv2 = new QuaneVex.DataTypes.Agents.ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            rv2 = new QuaneVex.DataTypes.Agents.ResultValue(ResultState.OK);
                            success++;
                        }

                        oldMessage.AppendLine(string.Format(RAID_MSG, rInfo.Number, rInfo.Name, rInfo.Disks, rInfo.TotalCap, rInfo.FreeCap, rInfo.Status));
                        rv2.addValue("number", rInfo.Number);
                        rv2.addValue("name", rInfo.Name);
                        rv2.addValue("disks", rInfo.Disks);
                        rv2.addValue("total", rInfo.TotalCap);
                        rv2.addValue("freecap", rInfo.FreeCap);
                        rv2.addValue("stateStr", rInfo.Status);
                        lResultValue2.Add(rv2);

                        double val = 0;
                        // TryParse accepts only a plain number in the current culture, so a free
                        // capacity with a unit suffix adds no measurement, while rows given "0"
                        // above record 0.
                        if (double.TryParse(rInfo.FreeCap, out val))
                        {
                            // The set number is part of the measurement name, so each set gets its
                            // own entry.
                            result.MeasurementValues.setValue("Free Cap(Set-Nr: " + rInfo.Number + ")", val);
                        }
                    }

                    // When no RAID sets were parsed, no raidInfo value is added and the state is
                    // left as it is.
                    if (lResultValue2.Count > 0)
                    {
                        DataTypes.Agents.ResultValue raidOOVal = null;
                        // The aggregate is OK only when every set was Normal. For example, 3 sets
                        // with 2 Normal give succCnt 2 and a Critical aggregate.
                        if (success == lResultValue2.Count)
                        {
                            raidOOVal = new QuaneVex.DataTypes.Agents.ResultValue(ResultState.OK);
                        }
                        else
                        {
                            raidOOVal = new QuaneVex.DataTypes.Agents.ResultValue(ResultState.Critical);
                        }
                        raidOOVal.addValue("succCnt", success);
                        lResultValue2.ForEach(delegate(QuaneVex.DataTypes.Agents.ResultValue items)
                        {
                            // Every per-set value is added under the one key "items".
                            raidOOVal.addValue("items", items);
                        });
                        result.addValue("raidInfo", raidOOVal);
                    }

                    // The hardware heading is written only when at least one sensor was read.
                    if (lSensInfo.Count >= 1)
                    {
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("Hardware Information");
                        oldMessage.AppendLine("====================================");
                    }

                    List<QuaneVex.DataTypes.Agents.ResultValue> lResultValue = new List<QuaneVex.DataTypes.Agents.ResultValue>();
                    foreach (SensorInfo sInfo in lSensInfo)
                    {
                        oldMessage.AppendLine("Sensor: " + sInfo.Name + " Value: " + sInfo.Value);
                        // Sensor readings are not judged, so each value gets
                        // ResultState.UnkownExecpetion whatever its reading.
                        QuaneVex.DataTypes.Agents.ResultValue rv = new QuaneVex.DataTypes.Agents.ResultValue(ResultState.UnkownExecpetion);
                        rv.addValue("name", sInfo.Name);
                        rv.addValue("value", sInfo.Value);
                        lResultValue.Add(rv);
                    }
                    if (lResultValue.Count > 0)
                    {
                        QuaneVex.DataTypes.Agents.ResultValue sensOOVal = new QuaneVex.DataTypes.Agents.ResultValue(ResultState.UnkownExecpetion);
                        lResultValue.ForEach(delegate(QuaneVex.DataTypes.Agents.ResultValue items)
                        {
                            sensOOVal.addValue("items", items);
                        });
                        result.addValue("sensInfo", sensOOVal);
                    }
                    else
                    {
                        // With no sensors, a noSensInfo marker is added in place of sensInfo.
                        result.addValue("noSensInfo", new QuaneVex.DataTypes.Agents.ResultValue(ResultState.UnkownExecpetion));
                    }
                }
                catch (Exception ex)
                {
                    // A failure while building values adds unknownErr and rethrows. Message is
                    // then not set here, and execute's catch supplies the message and state.
                    result.addValue("unknownErr", new QuaneVex.DataTypes.Agents.ResultValue(ResultState.Critical));
                    log4.Error("Areca checkHealth 3.Block", ex);
                    throw new Exception("Failure while analyzing utility information", ex);
                }
            }

            // The message is the whole report text collected in oldMessage.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Split Array on Position
        /// </summary>
        /// <param name="line">String which splitout</param>
        /// <param name="splits">Position for splitting</param>
        /// <param name="lineLengthFirst">Lenght of the String</param>
        /// <returns>String[]</returns>
        private string[] getSplitArray(string line, int[] splits, int lineLengthFirst)
        {
            // Cuts a data row at the column starts from getSplitPositions, skipping zero entries.
            // Each piece runs from the previous start toward the current one, and the row's
            // remainder becomes the last piece. For example, "ab  cd e" with splits [4,7,0,...]
            // gives "ab", then "cd" (start 4 backs up to the space at 3, giving " cd" before
            // trimming), then "e".
            int currPos = 0;

            List<string> result = new List<string>();
            char[] charArr = line.ToCharArray();

            foreach (int split in splits)
            {
                if (split <= 0)
                {
                    continue;
                }
                else
                {
                    if (split <= line.Length)
                    {
                        // c keeps the start from before the back-up, so the piece length is split
                        // minus c. When the start moves back, the piece ends that many characters
                        // before split.
                        int c = currPos;
                        // The start moves back to the nearest space, so a value that begins left
                        // of its header column is kept whole.
                        while ((currPos > 0))
                        {
                            if (charArr[currPos] == ' ')
                            {
                                break;
                            }
                            else
                            {
                                currPos--;
                                continue;
                            }
                        }

                        result.Add(line.Substring(currPos, split - c).Trim());
                    }
                    else
                    {
                        // When a start lies past the end of the row, the rest of the row from the
                        // previous start is added without trimming.
                        while (currPos > 0)
                        {
                            if (charArr[currPos] == ' ')
                            {
                                break;
                            }
                            else
                            {
                                currPos--;
                                continue;
                            }
                        }

                        result.Add(line.Substring(currPos));
                    }
                }
                currPos = split;
            }
            // The last column runs from its start to the end of the line.
            if (currPos <= line.Length)
            {
                result.Add(line.Substring(currPos).Trim());
            }
            return result.ToArray();
        }

        /// <summary>
        /// Calculate Split positions
        /// </summary>
        /// <param name="line">String which split positions calulate</param>
        /// <returns>array with split positions</returns>
        private int[] getSplitPositions(string line)
        {
            // Records the index of each character that follows a run of spaces, which is each word
            // start except a word at index 0. hasSpace is set only at the last space of a run, and
            // the next non-space character records its position. There are eight slots, and unused
            // ones stay 0, which getSplitArray skips. For example, "ab  cd e" gives
            // [4,7,0,0,0,0,0,0].
            int[] positions = new int[8];

            int pos = 0;
            int arrayPos = 0;
            bool hasSpace = false;
            foreach (char c in line)
            {
                if (c.Equals(' ') && pos != line.Length - 1)
                {
                    // Inside a run of spaces nothing happens until its last space, and a space
                    // just before the final character also sets hasSpace.
                    if (line[pos + 1] == ' ' && pos + 1 != line.Length - 1)
                    {
                    }
                    else
                    {
                        hasSpace = true;
                    }
                }
                else
                {
                    if (hasSpace)
                    {
                        hasSpace = false;
                        positions[arrayPos] = pos;
                        arrayPos++;
                    }
                }
                pos++;
            }
            return positions;
        }
    }

    /// <summary>
    /// One parsed RAID row. Every field is text cut from the utility output, except that FreeCap
    /// may be the literal "0" set by the parser.
    /// </summary>
    public class RaidSet
    {
        private string number;
        private string name;
        private string totalCap;
        private string freeCap;
        private string disks;
        private string status;

        public string Number
        {
            get { return number; }
            set { number = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string TotalCap
        {
            get { return totalCap; }
            set { totalCap = value; }
        }

        public string FreeCap
        {
            get { return freeCap; }
            set { freeCap = value; }
        }

        public string Disks
        {
            get { return disks; }
            set { disks = value; }
        }

        public string Status
        {
            get { return status; }
            set { status = value; }
        }
    }

    /// <summary>
    /// Name and value from one colon-separated hardware line, each trimmed.
    /// </summary>
    public class SensorInfo
    {
        private string name;
        private string value;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }
    }
}
