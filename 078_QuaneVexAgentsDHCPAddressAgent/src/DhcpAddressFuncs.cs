/*
 * Runs netsh against a DHCP server to read its statistics, parses each subnet's used and free
 * address counts, and turns them into a percentage usage report. getDhcpAddressUsage drives the
 * flow: it substitutes the local host name when no server is given, calls getDHCPInformation, then
 * writes one result table per subnet plus a combined table into the caller's Result. A subnet
 * above maxUsage sets the whole result to Error. Exceptions are logged and reported as an Error
 * state rather than rethrown, and the message text builds up in a StringBuilder that is written
 * once at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.DHCPAddressAgent {
    /// <summary>
    /// Object to implement the calculation functions 
    /// for the dhcp address usage
    /// </summary>
    class DhcpAddressFuncs {

        /// <summary>
        /// Function to calculate the dhcp usage
        /// </summary>
        /// <param name="server">The target dhcp server</param>
        /// <param name="maxUsage">The maximum a dhcp assignment is allowed to have without an error</param>
        /// <param name="result">The result to store the calculation results</param>
        /// <returns>The final result object with all the results</returns>
        public Result getDhcpAddressUsage(string server, int maxUsage, Result result) {

            var resultMessage = new StringBuilder();

            try {

                // The limit is stored as the percent measurement threshold before anything can
                // fail, so it is present even in error results.
                result.MeasurementValues = new MeasurementValues(maxUsage, QuaneVex.DataTypes.Enums.MeasurementUnit.Percent);
                // An empty server name means the local machine, whose host name is then passed to
                // netsh.
                if (server == string.Empty)
                    server = Dns.GetHostName();

                var dhcpInfo = getDHCPInformation(server, maxUsage);
                // A null result means netsh did not recognise the dhcp command. This is reported
                // separately from a server that answers but lists no subnets.
                if (dhcpInfo == null) {
                    resultMessage.AppendLine("DHCP command option could not be found. Are you sure you are executing this sensor on an domain controller?");
                    result.State = ResultState.Error;
                    result.addValue("dhcpCmdErr", new ResultValue(ResultState.Error));
                }
                else if (dhcpInfo.Subnets.Count == 0) {

                    resultMessage.AppendLine("No subnets found that are configured for dhcp");
                    result.addValue("noSubnet", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }
                else {

                    var dhcpTables = new List<ResultValue>();
                    var successCnt = 0;

                    foreach (var subnetEntrie in dhcpInfo.Subnets) {

                        resultMessage.AppendLine("Check on Subnet " + subnetEntrie.Key);
                        
                        // Despite its name, usage holds the total address count of the subnet,
                        // free plus used.
                        double usage = subnetEntrie.Value.FreeAddresses + subnetEntrie.Value.UsedAddresses;
                        // Usage is 100 minus the free share, rounded to one decimal. For example,
                        // 30 free and 70 used give 100 - (30 / 100 * 100) = 70.0.
                        var percentUsage = Math.Round(100.0 - (((double)subnetEntrie.Value.FreeAddresses / usage) * 100.0), 1);

                        ResultValue dhcpTable = null;
                        // The comparison is strict, so a usage exactly equal to maxUsage counts as
                        // OK. Once any subnet fails, the overall state stays Error because nothing
                        // in this loop sets it back.
                        if (percentUsage > maxUsage) {
                            dhcpTable = new ResultValue(ResultState.Error);
                            resultMessage.AppendLine("--ERROR: Usage too high, " + percentUsage.ToString() + " %");
                            result.State = ResultState.Error;
                        }
                        else {
                            dhcpTable = new ResultValue(ResultState.Normal);

                            resultMessage.AppendLine("--OK: Usage is " + percentUsage.ToString() + " %");
                            successCnt++;
                        }

                        result.MeasurementValues.setValue(subnetEntrie.Key + ", usage (%)", percentUsage);

                        dhcpTable.addValue("subnet", subnetEntrie.Key);
                        dhcpTable.addValue("total", usage.ToString());
                        dhcpTable.addValue("free", subnetEntrie.Value.FreeAddresses.ToString());
                        dhcpTable.addValue("used", subnetEntrie.Value.UsedAddresses.ToString());
                        dhcpTable.addValue("percent", percentUsage.ToString());

                        dhcpTables.Add(dhcpTable);

                        resultMessage.AppendLine("--Total addresses: " + usage.ToString());
                        resultMessage.AppendLine("--Used addresses: " + subnetEntrie.Value.UsedAddresses.ToString());
                        resultMessage.AppendLine("--Free addresses: " + subnetEntrie.Value.FreeAddresses.ToString());
                    }

                    // The combined table is Normal only when every subnet passed. succCnt records
                    // how many did.
                    if(dhcpTables.Count > 0) {
                        ResultValue dhcpTablesValue = null;
                        if(successCnt == dhcpTables.Count) {
                            dhcpTablesValue = new ResultValue(ResultState.Normal);
                        }
                        else {
                            dhcpTablesValue = new ResultValue(ResultState.Error);
                        }
                        dhcpTablesValue.addValue("succCnt", successCnt);
                        // Every subnet table is added under the same "items" key, so they form the
                        // rows of the combined table.
                        dhcpTables.ForEach(items => {
                            dhcpTablesValue.addValue("items", items);
                        });
                        result.addValue("dhcpTable", dhcpTablesValue);
                    }

                }

            }
            catch (Exception e) {
                // Failures land here, such as a process that cannot start, a rejected server name,
                // or a count that does not parse. Any messages appended before the failure are
                // kept.
                log4.Error("DhcpAddress, funcs, main", e);
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                resultMessage.AppendLine("An error has occured during the calculation of the dhcp address usage!");
            }

            // The message is assigned on both the success and the failure path, after all lines
            // have been appended.
            result.Message = resultMessage.ToString();

            return result;
        }

        /// <summary>
        /// Function to get the subnet information
        /// </summary>
        /// <param name="server">The dhcp server</param>
        /// <param name="usage">The maximum allowed usage address in percent</param>
        /// <returns>The DHCPInfo object with all the subnet informations</returns>
        private DHCPInfo getDHCPInformation(string server, int usage) {

            var dhcpInfo = new DHCPInfo();

            // The name may contain only letters, digits, dot, underscore, colon and hyphen before
            // it is spliced into the netsh argument string. Any other name throws, and the caller
            // turns that into an Error result.
            if (!Regex.IsMatch(server, "^[A-Za-z0-9._:-]+$")) {
                throw new ArgumentException("Invalid dhcp server name", "server");
            }

            Process p = new Process();
            // The escaped literal puts two backslashes in front of the server name in the
            // argument.
            p.StartInfo = new ProcessStartInfo("netsh", ("dhcp server \\\\" + server + " show mibinfo"));
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;

            p.Start();
            // Standard output is read to the end before WaitForExit, so the child cannot stall on
            // a full output pipe.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            // Both German and English output are recognised. Only the English check ignores case.
            if (output.Contains("Der folgende Befehl wurde nicht gefunden") || output.ToLower().Contains("the following command was not found")) {
                return null;
            }

            using (StringReader reader = new StringReader(output)) {

                string line = string.Empty;
                string context = string.Empty;
                // Lines are scanned in order. context holds the most recent subnet line, so each
                // count line is credited to the subnet listed above it.
                while ((line = reader.ReadLine()) != null) {
                    if (line.Contains("Subnetz =") || line.Contains("Subnet =")) {
                        var subnetIp = line.Remove(0, line.IndexOf("=") + 1).Trim();
                        context = subnetIp;
                        // Dictionary.Add throws if the same subnet address appears twice.
                        dhcpInfo.Subnets.Add(subnetIp, new SubnetInfo());
                    }

                    if (line.Contains("verwendeten Adressen =") || line.Contains("in use =")) {
                        // Count lines that appear before any subnet line are skipped.
                        if (dhcpInfo.Subnets.Count > 0) {
                            // Dots are removed before parsing, so a German thousands separator
                            // such as 1.024 parses as 1024. Int32.Parse throws on any other
                            // non-numeric text.
                            var linie_raw = line.Remove(0, line.IndexOf("=") + 1).Trim().Replace(".", "");
                            log4.Debug("line raw: " + linie_raw);
                            var usedAddresses = Int32.Parse(linie_raw);

                            dhcpInfo.Subnets[context].UsedAddresses = usedAddresses;
                        }
                    }

                    if (line.Contains("freien Adressen =") || line.Contains("free Addresses =")) {

                        if (dhcpInfo.Subnets.Count > 0) {

                            var linie_raw = line.Remove(0, line.IndexOf("=") + 1).Trim().Replace(".", "");
                            log4.Debug("line raw: " + linie_raw);
                            var freeAddresses = Int32.Parse(linie_raw);
                            dhcpInfo.Subnets[context].FreeAddresses = freeAddresses;
                        }
                    }
                }
            }

            return dhcpInfo;
        }

        /// <summary>
        /// The logger is registered under the agent's type, so these entries share the agent's log
        /// category.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DHCPAddressAgent));

    }


}
