/*
 * Produces a warranty verdict for the local machine. It picks Fujitsu or Lenovo, either from the
 * caller or by querying WMI, settles on a serial number, and asks the matching vendor lookup for
 * warranty end dates. One Result is passed in and shared throughout: each failing step adds a
 * named value and sets State to Failure, and that State decides whether the vendor lookup runs.
 * Every step also appends a line to a text report, which becomes the Result's Message at the end.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agents.Helpers.Lenovo;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using static System.Math;

namespace QuaneVex.Agents.FendeTec {
    public class ZaldabexWarrantyFuncs {
        /// <summary>
        /// The logger is keyed to the agent class, so these messages appear under the agent's
        /// logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FendeTec));
        
        /// <summary>
        /// Changes and returns the same Result it receives. chosenManu is expected to be "auto",
        /// "lenovo" or "fujitsu". minDaysTillExpiration is the threshold in days below which the
        /// checked warranty fails. serial may be empty, in which case the BIOS serial is used.
        /// </summary>
        public Result getZaldabexWarrantyInfo(string chosenManu, string serial, double minDaysTillExpiration, string fujitsiAPIPW, Result result) {
            StringBuilder textBox = new StringBuilder();
            textBox.AppendLine("Zaldabex Warranty Overview ( for Fujitsu/Lenovo )");
            textBox.AppendLine("---------------------------------------------------------------");

            //autodetection
            try {
                                
                // Only "auto" triggers detection, and the match is a case-insensitive substring
                // test, so a value like "LENOVO" maps to "lenovo". Any other manufacturer marks
                // the result failed, which later skips the lookup. That includes the empty string
                // returned when WMI yields nothing.
                if (chosenManu == "auto") {
                    string manufact = detectManufacturer();
                    if (manufact.ToLower().Contains("fujitsu"))
                        chosenManu = "fujitsu";
                    else if (manufact.ToLower().Contains("lenovo"))
                        chosenManu = "lenovo";
                    else {
                        log4.Debug($"Found Manufacturer: {manufact}");
                        result.addValue("noSuppManu", new ResultValue(ResultState.Failure));
                        result.State = ResultState.Failure;
                        textBox.AppendLine("---ERROR: No supported manufacturer found!!");
                    }
                }

                // The BIOS serial is read even when a serial was supplied. A supplied serial takes
                // precedence, and the BIOS value only fills in an empty one. Failure is raised
                // only when both are empty.
                string serialNr = getComputerSerial();

                if (string.IsNullOrEmpty(serialNr) && string.IsNullOrEmpty(serial)) {
                    result.addValue("serialReq", new ResultValue(ResultState.Failure));
                    result.State = ResultState.Failure;
                    textBox.AppendLine("---ERROR: The serial of the system could not be found, please enter the serial manually!");
                } else if (string.IsNullOrEmpty(serial)) {
                    serial = serialNr;
                }
                
            } catch (Exception ex) {
                // Exceptions during detection are reported as an initialisation error instead of
                // being rethrown, and the Failure state then skips the lookup below.
                log4.Debug("ZaldabexWarranty - detection stuff",ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failure));
                result.State = ResultState.Failure;
                textBox.AppendLine("--Error: An unknown error has occured during the initialisation of our Zaldabex warranty check!");
            }
            // The vendor lookup runs only while State is still Ok, so any failure from detection
            // or serial resolution leaves the report with only its error lines. A chosenManu that
            // matches neither case adds nothing and leaves State unchanged.
            if (result.State == ResultState.Ok) {
                try {
                    log4.Debug($"Mode selected: {chosenManu}");
                    switch (chosenManu) {
                        case "lenovo":
                            LenovoProductDetails prod = new LenovoProductDetails();
                            prod.getProductInformation(serial);
                        
                            // An unknown serial ends the Lenovo branch with a failure entry that
                            // records the serial that was used.
                            if (!prod.DataFound) {
                                var resultInvSerialVal = new ResultValue(ResultState.Failure);
                                result.State = ResultState.Failure;
                                resultInvSerialVal.addValue("serial", serial);
                                result.addValue("serialNotFnd", resultInvSerialVal);
                                textBox.AppendLine("--ERROR: The given serial " + serial + " was not found!!");
                                break;
                            }

                            ResultValue prodVal = new ResultValue(ResultState.Info);
                            prodVal.addValue("prod", prod.Product);
                            prodVal.addValue("model", prod.Model);
                            result.addValue("prodInfo", prodVal);
                        
                            List<ResultValue> warrList = new List<ResultValue>();
                            int successCnt = 0;
                            // After sorting, only the first warranty is measured against the
                            // threshold. All others are reported as Info and counted as successes
                            // whatever their dates. Which warranty comes first depends on how
                            // LenovoWarrantyDetails sorts.
                            prod.Warranties.Sort();
                            foreach (LenovoWarrantyDetails warranty in prod.Warranties) {
                                // Both dates are truncated to midnight, so the difference is a
                                // whole number of days. For example, a warranty ending 12 days
                                // from today gives 12.0.
                                double daysTillExpiration = Math.Round(( warranty.ExpiresAt.Date - DateTime.Now.Date ).TotalDays,1);
                                log4.Debug($"Warranty ID: {warranty.Id}, daysTillExpiration {daysTillExpiration.ToString()} (compared to {minDaysTillExpiration.ToString()})");
                                ResultValue newWarranty = new ResultValue();
                            
                                if (prod.Warranties.First() == warranty) {
                                    // Example: with the default threshold of 30 and 12 days left,
                                    // 12 < 30, so the first warranty fails, State becomes Failure
                                    // and successCnt is not incremented.
                                    if (daysTillExpiration < minDaysTillExpiration) {
                                        result.State = ResultState.Failure;
                                        newWarranty.addValue("warrState", ResultState.Failure);
                                        textBox.AppendLine($"--ERROR: Warranty {warranty.Desc} expires on {warranty.ExpiresAt.ToString()} ( {daysTillExpiration.ToString()} days left )");
                                    } else {
                                        successCnt++;
                                        newWarranty.addValue("warrState", ResultState.Ok);
                                        textBox.AppendLine($"--OK: Warranty {warranty.Desc} expires on {warranty.ExpiresAt.ToString()} ( {daysTillExpiration.ToString()} days left )");
                                    }
                                } else {
                                    successCnt++;
                                    newWarranty.addValue("warrState", ResultState.Info);
                                    textBox.AppendLine($"--INFO: Warranty {warranty.Desc} expires on {warranty.ExpiresAt.ToString()} ( {daysTillExpiration.ToString()} days left )");
                                }
                                newWarranty.addValue("id", warranty.Id);
                                newWarranty.addValue("type", warranty.Type);
                                newWarranty.addValue("desc", warranty.Desc);
                                 newWarranty.addValue("warDate", warranty.ExpiresAt.ToShortDateString());
                                // Clamping happens after the report line, so an expired warranty
                                // shows negative days in the message but 0 in warExpInDays.
                                if (daysTillExpiration < 0) daysTillExpiration = 0;
                                newWarranty.addValue("warExpInDays", daysTillExpiration);                            
                                warrList.Add(newWarranty);
                            }
                            // lenWarr is added only when at least one warranty exists. With no
                            // warranties, the result keeps only its prodInfo entry and State stays
                            // as it was.
                            if (warrList.Count > 0) {
                                var lenSumVal = new ResultValue(ResultState.Info);
                                // successCnt falls short of the count only when the first warranty
                                // failed the threshold, since every other entry increments it. For
                                // example, three warranties with a failing first give total 3,
                                // succCnt 2 and summaryState Failure.
                                if (warrList.Count != successCnt) {
                                    result.State = ResultState.Failure;
                                    lenSumVal.addValue("summaryState", ResultState.Failure);
                                } else {
                                    lenSumVal.addValue("summaryState", ResultState.Ok);
                                }
                            
                                warrList.ForEach(item => lenSumVal.addValue("items", item));
                                lenSumVal.addValue("total", warrList.Count);
                                lenSumVal.addValue("succCnt", successCnt);
                                lenSumVal.addValue("product", prod.Product);
                                result.addValue("lenWarr", lenSumVal);
                            }
                            break;
                    
                        case "fujitsu":

                            // The returned status code decides the outcome. Any nonzero value,
                            // including the -1 that FujitsuStatusCodeV2 starts with, counts as no
                            // data found, and the service's message is copied into the result.
                            var data = FujitsuAPIV2.GetWarrantyInformation(serial, "QuaneVex", fujitsiAPIPW);

                            if (data.Status.Code != 0) {
                                var resultFujitsuErrVal = new ResultValue(ResultState.Failure);
                                result.State = ResultState.Failure;
                                resultFujitsuErrVal.addValue("serial", serial);
                                resultFujitsuErrVal.addValue("msg", data.Status.StatusMessage);
                                result.addValue("fujiApiErr", resultFujitsuErrVal);
                                textBox.AppendLine($"--ERROR: No warranty data found for the given serial {serial}!!");
                                textBox.AppendLine($"------Msg: {data.Status.StatusMessage}");
                                break;
                            }
                        
                            // Unlike the Lenovo branch, WarrantyEnd is not truncated to its date,
                            // so a time component gives a fraction that is rounded to one decimal.
                            // For example, an end at noon tomorrow gives 1.5 days.
                            double fujiDaysTillExpiration = Math.Round((data.WarrantyEnd - DateTime.Now.Date).TotalDays, 1);
                            ResultValue warrVal = new ResultValue();
                            if (fujiDaysTillExpiration < minDaysTillExpiration) {
                                result.State = ResultState.Failure;
                                warrVal.addValue("warrState", ResultState.Failure);
                                textBox.AppendLine($"--ERROR: Warranty {data.ServiceLevelDesc} expires on {data.WarrantyEnd.ToString()} ( {fujiDaysTillExpiration.ToString()} days left )");
                            } else { 
                                warrVal.addValue("warrState", ResultState.Ok);
                                textBox.AppendLine($"--OK: Warranty {data.ServiceLevelDesc} expires on {data.WarrantyEnd.ToString()} ( {fujiDaysTillExpiration.ToString()} days left )");
                            }
                            warrVal.addValue("product", data.Product);
                            warrVal.addValue("code", data.ServiceLevelCode);
                            warrVal.addValue("desc", data.ServiceLevelDesc);
                            warrVal.addValue("warDate", data.WarrantyEnd.ToShortDateString());
                            // As in the Lenovo branch, clamping follows the report line, so the
                            // message can show negative days while warExpInDays is 0.
                            if (fujiDaysTillExpiration < 0) fujiDaysTillExpiration = 0;
                            warrVal.addValue("warExpInDays", fujiDaysTillExpiration);
                            result.addValue("fujiWarr", warrVal);
                            break;
                    }
                } catch (Exception ex) {
                    // Any exception in either branch becomes a generic failure. Values added
                    // before the exception stay in the result.
                    log4.Debug("ZaldabexWarranty - funcs",ex);
                    result.addValue("unknownErr", new ResultValue(ResultState.Failure));
                    result.State = ResultState.Failure;
                    textBox.AppendLine("--Error: An unknown error has occured during the execution of our Zaldabex warranty check!");
                }
            }
            
            // The report replaces whatever Message the result carried before, on success and on
            // every failure path alike.
            result.Message = textBox.ToString();
            return result;
        }
        
        /// <summary>
        /// Returns the Manufacturer of the last Win32_ComputerSystem row, or an empty string if the
        /// query throws before any row or yields none. A null property makes ToString throw; that
        /// exception is caught, and the last value assigned is kept.
        /// </summary>
        private string detectManufacturer() {
            string manu = string.Empty;
            try {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select Manufacturer from Win32_ComputerSystem")) {
                    foreach (ManagementObject Manufacturer in searcher.Get()) {
                        manu = Manufacturer["Manufacturer"].ToString();
                        log4.Debug($"manufacturer: {manu}");
                    }
                }
            } catch (Exception ex) {
                log4.Debug("WMI acces detect Manu",ex);
            }
            return manu;
        } 
        
        /// <summary>
        /// Follows the same pattern for the BIOS SerialNumber: the last row wins, and an error
        /// before any row is read leaves the value empty. The caller treats an empty value as no
        /// serial found.
        /// </summary>
        private string getComputerSerial() {
            string serialNr = string.Empty;
            try {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select SerialNumber from Win32_Bios")) {
                    foreach (ManagementObject Serial in searcher.Get()) {
                        serialNr = Serial["SerialNumber"].ToString();
                    }
                }
            } catch (Exception ex) {
                log4.Debug("WMI acces detect Serial",ex);
            }
            return serialNr;
        }
    }
}
