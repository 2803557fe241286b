/*
 * Runs the smartctl command-line tool and parses its text report into a SmartMonInfo. The result
 * holds the drive model, serial number, overall health result, attribute table keyed by ID, and
 * self-test log. findIntelDevices probes controller and slot pairs through runSmartCtlIntel, whose
 * captured output is the text parseOutput reads. isSmartMonInstalled checks that smartctl can be
 * launched at all. Parsing relies on section headers and fixed column positions, and any failure
 * makes parseOutput return null rather than a partial result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace QuaneVex.Agents.Helpers.SmartmonTools
{
    public class SmartMonInfo
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SmartMonInfo));
        
        private string devModel = string.Empty;
        private string serial = string.Empty;
        private string overallStatus = string.Empty;
        /// <summary>
        /// Keyed by attribute ID, so a report listing the same ID twice makes Dictionary.Add throw,
        /// and the whole parse returns null.
        /// </summary>
        private Dictionary<int, SmartAttribute> attributes = new Dictionary<int, SmartAttribute>();
        private List<SmartSelfTest> tests = new List<SmartSelfTest>();

        public string DevModel
        {
            get { return devModel; }
            set { devModel = value; }
        }

        public string Serial
        {
            get { return serial; }
            set { serial = value; }
        }

        public string OverallStatus
        {
            get { return overallStatus; }
            set { overallStatus = value; }
        }

        public Dictionary<int, SmartAttribute> Attributes
        {
            get { return attributes; }
            set { attributes = value; }
        }

        public List<SmartSelfTest> Tests
        {
            get { return tests; }
            set { tests = value; }
        }
        
        /// <summary>
        /// Returns null when the health line is absent or when any step throws. Otherwise every
        /// field found is filled and the rest keep their defaults.
        /// </summary>
        public static SmartMonInfo parseOutput(string output)
        {
            SmartMonInfo smi = new SmartMonInfo();
            try
            {
                if (!output.Contains("SMART overall-health self-assessment test result:"))
                {
                    smi = null;
                }
                else
                {
                    // partOne runs from the information-section header up to the "=== START OF
                    // READ" marker. If that marker is missing, IndexOf gives -1, the length turns
                    // negative, Substring throws, and the result is null.
                    string partOne = output.Substring(
                        output.IndexOf("=== START OF INFORMATION SECTION ==="),
                        output.IndexOf("=== START OF READ") - output.IndexOf("=== START OF INFORMATION SECTION ==="))
                        .Trim();

                    // partTwo keeps everything from the health line to the end, which is where the
                    // attribute table and self-test log are searched for.
                    string partTwo = output.Remove(0,
                        output.IndexOf("SMART overall-health self-assessment test result:"));

                    string line = string.Empty;

                    //get DevModel + Serial
                    using (StringReader reader = new StringReader(partOne))
                    {
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line.Contains("Device Model:"))
                                smi.DevModel = line.Split(new string[] {":"}, StringSplitOptions.None)[1].Trim();
                            if (line.Contains("Serial Number:"))
                                smi.Serial = line.Split(new string[] {":"}, StringSplitOptions.None)[1].Trim();
                        }
                    }

                    using (StringReader reader = new StringReader(partTwo))
                    {
                        bool readAttribute = false;
                        bool readSelfTest = false;
                        log4.Debug("before reading output");
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Blank lines are skipped before any marker check, so they neither end
                            // a table nor reach the column parsing.
                            if (!string.IsNullOrEmpty(line.Trim()))
                            {
                                if (line.Contains("SMART overall-health self-assessment test result:"))
                                {
                                    smi.OverallStatus =
                                        line.Split(new string[] {":"}, StringSplitOptions.None)[1].Trim();
                                }

                                // The header line switches attribute parsing on and is itself
                                // skipped. The next line containing "||||||_" switches it off.
                                if (line.Contains("ID# ATTRIBUTE_NAME"))
                                {
                                    readAttribute = true;
                                    continue;
                                }
                                else if (line.Contains("||||||_"))
                                {
                                    readAttribute = false;
                                    continue;
                                }
                                // Self-test rows are read from their column header until the
                                // selective self-test line. If that line never appears, every
                                // later non-blank line is parsed as a self-test row.
                                if (line.Contains("Num  Test_Description    Status"))
                                {
                                    readSelfTest = true;
                                    continue;
                                }
                                else if (line.Contains("SMART Selective self-test"))
                                {
                                    readSelfTest = false;
                                    continue;
                                }

                                if (readAttribute)
                                {
                                    SmartAttribute attr = new SmartAttribute();
                                    // Fields are cut at fixed character positions: ID at 0-2, name
                                    // at 4-26, flags at 28-35, value at 37-41, worst at 42-46,
                                    // threshold at 48-53, fail at 55-59, and raw value from 60 on.
                                    // A shorter line or a non-number in a numeric column throws,
                                    // and the whole result becomes null.
                                    attr.Id = int.Parse(line.Substring(0, 3).Trim());
                                    attr.AttributeName = line.Substring(4, 23).Trim();

                                    attr.Flags = line.Substring(28, 8).Trim();
                                    attr.Value = int.Parse(line.Substring(37, 5).Trim());
                                    attr.Worst = int.Parse(line.Substring(42, 5).Trim());
                                    string threshValue = line.Substring(48, 6).Trim();
                                    // A threshold shown as "---" is left at -1.
                                    if (threshValue != "---")
                                        attr.Thresh = int.Parse(threshValue);
                                    attr.Fail = line.Substring(55, 5).Trim();
                                    
                                    // The raw value is kept untrimmed.
                                    attr.RawValue = line.Substring(60, line.Length - 60);
                                    
                                    smi.Attributes.Add(attr.Id, attr);
                                }

                                //# Num  Test_Description    Status                  Remaining  LifeTime(hours)  LBA_of_first_error
                                if (readSelfTest)
                                {
                                    SmartSelfTest selfTest = new SmartSelfTest();
                                    
                                    // Num comes from the first four characters with "#" removed,
                                    // so "# 1 " gives 1. Lifetime hours come from columns 61-76,
                                    // and the first-error LBA is everything after them.
                                    selfTest.Num = int.Parse(line.Substring(0, 4).Trim().Replace("#",""));
                                    selfTest.Desc = line.Substring(5, 19).Trim();
                                    selfTest.Status = line.Substring(25, 23).Trim();
                                    selfTest.Remaining = line.Substring(49, 11).Trim();
                                    selfTest.Lifetime = int.Parse(line.Substring(61, 16).Trim());
                                    selfTest.LbaOfFirstError = line.Substring(77, line.Length - 77).Trim();

                                    smi.Tests.Add(selfTest);
                                }
                            }
                        }
                        log4.Debug("finished reading output");
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("SmartMonTools Helpers, parse", ex);
                log4.Debug("RAW Output: " + output);
                smi = null;
            }
            return smi;
        }

        /// <summary>
        /// Returns true only when "smartctl -V" starts and exits with code 0. If the executable
        /// can't be started, or it is still running after 2 seconds so ExitCode throws, the
        /// exception is caught and the answer is false.
        /// </summary>
        public static bool isSmartMonInstalled()
        {
            bool installResult = false;
            
            try
            {
                Process process = new Process();
                process.StartInfo = new ProcessStartInfo("smartctl", "-V");
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;

                process.Start();
                process.WaitForExit(2000);
                
                if (process.ExitCode != 0)
                    installResult = false;
                else
                    installResult = true;
            }
            catch (Exception ex)
            {
            }

            return installResult;
        }

        public static List<string> findIntelDevices()
        {
            List<string> supportedNames = new List<string>();
            // Probes controllers 0-3 and slots 0-3, at most 16 smartctl runs. Within a controller,
            // the first failing slot ends that controller's scan. For example, if slots 0 and 1
            // answer and slot 2 fails, "0,0" and "0,1" are added, slot 3 is never tried, and
            // probing moves to controller 1.
            for (int j = 0; j < 4; j++)
            {
                for (int i = 0; i < 4; i++)
                {
                    string smOut = runSmartCtlIntel((j), (i), false);
                    
                    // A slot fails when the output names its "j,i" pair followed by "failed:", or
                    // reports a failed mandatory SMART command. An empty result from a failed
                    // launch matches neither condition and is added.
                    if (smOut.Contains((j)+ "," + (i) + " failed:") || smOut.Contains("A mandatory SMART command failed"))
                    {
                        break;
                    }
                    supportedNames.Add((j) + "," + (i) );
                }
            }
            return supportedNames;
        }

        /// <summary>
        /// Runs smartctl in brief format against the csmi device for the given controller and slot.
        /// It returns the standard output, or an empty string if the process can't be started.
        /// </summary>
        public static string runSmartCtlIntel(int ctlrNr, int slot, bool startTest)
        {
            string res = string.Empty;

            try
            {
                Process process = new Process();
                process.StartInfo = new ProcessStartInfo("smartctl", " -a -f brief /dev/csmi" + ctlrNr + "," + slot);
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                
                process.Start();
                // Waits up to 6.5 seconds, then ReadToEnd blocks until the output stream closes.
                process.WaitForExit(6500);
                res = process.StandardOutput.ReadToEnd();
            }
            catch (Exception ex)
            {
            }
            
            // When startTest is set, a short self-test is started afterwards and waited on for up
            // to 10 seconds. Its output isn't captured, so the returned text comes from before the
            // test.
            if (startTest)
                //short test
                try
                {
                    try
                    {
                        Process process = new Process();
                        process.StartInfo = new ProcessStartInfo("smartctl", " -t short /dev/csmi" + ctlrNr + "," + slot);
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.UseShellExecute = false;
                    
                        process.Start();
                        process.WaitForExit(10000);
                    }
                    catch (Exception ex)
                    {
                    }
                }
                catch (Exception ex)
                {
                }
            
            return res;
        }
    }

    public class SmartAttribute
    {
        /// <summary>
        /// A -1 or an empty string means the field was never parsed.
        /// </summary>
        private int id = -1;
        private string attributeName = string.Empty;
        private string flags = string.Empty;
        private int value = -1;
        private int worst = -1;
        private int thresh = -1;
        private string fail = string.Empty;
        private string rawValue = string.Empty;
        
        public int Id
        {
            set { id = value; }
            get { return id; }
        }

        public string AttributeName
        {
            set { attributeName = value; }
            get { return attributeName; }
        }

        public string Flags
        {
            set { flags = value; }
            get { return flags; }
        }

        public int Value
        {
            set { this.value = value; }
            get { return value; }
        }

        public int Worst
        {
            set { worst = value; }
            get { return worst; }
        }

        public int Thresh
        {
            set { thresh = value; }
            get { return thresh; }
        }

        public string Fail
        {
            set { fail = value; }
            get { return fail; }
        }

        public string RawValue
        {
            set { rawValue = value; }
            get { return rawValue; }
        }
    }

    public class SmartSelfTest
    {
        private int num = -1;
        private string desc = string.Empty;
        private string status = string.Empty;
        private string remaining = string.Empty;
        private long lifetime = -1;
        private string lbaOfFirstError = string.Empty;

        public int Num
        {
            get { return num; }
            set { num = value; }
        }

        public string Desc
        {
            get { return desc; }
            set { desc = value; }
        }

        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        public string Remaining
        {
            get { return remaining; }
            set { remaining = value; }
        }

        public long Lifetime
        {
            get { return lifetime; }
            set { lifetime = value; }
        }

        public string LbaOfFirstError
        {
            get { return lbaOfFirstError; }
            set { lbaOfFirstError = value; }
        }
    }
}
