/*
 * Queries a RouterOS device over its API through tik4net and turns the replies into a health
 * report on firmware, CPU and RAM load, temperatures and certificate expiry. Both
 * getMikrotikHealth overloads take the same path. They open an Api_v2 connection, fall back to the
 * older Api protocol if that throws, then run each print command in its own try block so a failing
 * section does not stop the others. The Result overload fills structured ResultValue entries,
 * measurements and a text message, while the AgentResult overload only sets an error flag,
 * measurements and message lines. The routerboard section runs first because it fills the firmware
 * text that the resource section's fallback version check reads.
 */
using log4net;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using tik4net;
using System.Globalization;

namespace QuaneVex.Agents.MikrotikRouterOSAgent
{
    /// <summary>
    /// Keeps no per-call state apart from the static logger; every value lives in locals of each
    /// overload, so one instance can serve repeated calls.
    /// </summary>
    class MikrotikFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent type, so entries from these helpers appear under the
        /// agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MikrotikRouterOSAgent));

        /// <summary>
        /// Fills the passed-in result and returns that same object. Its state is only ever set to
        /// Error here, never back to Ok, so whatever state the caller set survives unless a check
        /// fails. Each check appends one line to message, and the text is copied to result.Message
        /// at the end even when an exception reached the outer catch.
        /// </summary>
        public Result getMikrotikHealth(string ip, string username,
            string pwd, int maxCPU, Result result) {

            StringBuilder message = new StringBuilder();
            message.AppendLine("Mikrotik Router OS Overview");
            message.AppendLine("------------------------------------------");
            // Set when a routerboard record's current firmware differs from its factory firmware;
            // while it stays false the resource section runs a second version check.
            bool mikrotikUpdateAvailable = false;

            // Stays empty unless a routerboard record's current and upgrade firmware both parsed,
            // which also gates the fallback check.
            string availUpgrade = string.Empty;

            try {
                result.MeasurementValues = new MeasurementValues(90, QuaneVex.DataTypes.Enums.MeasurementUnit.Percent);
                // Api_v2 is tried first. Because the routerboard print runs right after opening, a
                // failure of either the open or that first command triggers the retry with the
                // older Api protocol. The reply itself is discarded.
                ITikConnection conn = tik4net.ConnectionFactory.CreateConnection(TikConnectionType.Api_v2);
                try {
                    conn.Open(ip, username, pwd);
                    var test = conn.CreateCommand("/system/routerboard/print").ExecuteList();
                }
                catch (Exception ex) {
                    log4.Error("Mikrotik, connect funcs, retry old", ex);

                    // The retry uses a new connection object of the older Api type, and conn now
                    // refers to it.
                    conn = tik4net.ConnectionFactory.CreateConnection(TikConnectionType.Api);
                    try {
                        conn.Open(ip, username, pwd);
                    }
                    catch (Exception exx) {
                        log4.Debug("Mikrotik, retry old failed", exx);
                        // When both logins fail, conn stays unopened, so every section below is
                        // skipped and the login error is the only check line in the message.
                        result.State = ResultState.Error;
                        message.AppendLine("--ERROR: Login failed, please make sure that all entered data is correct!");
                        result.addValue("loginErr", new ResultValue(result.State));
                    }
                }

                if(conn.IsOpened) {
                    try {
                        foreach (var resource in conn.CreateCommand("/system/routerboard/print").ExecuteList()) {
                            // double.Parse uses the invariant culture, so a version such as
                            // "6.48" is read with a dot as decimal separator. A
                            // version with more than one dot, such as "6.48.1", throws and ends
                            // this block.
                            double current = double.Parse(resource.GetResponseField("current-firmware"), CultureInfo.InvariantCulture);
                            double upgrade = double.Parse(resource.GetResponseField("upgrade-firmware"), CultureInfo.InvariantCulture);
                            // The raw upgrade-firmware text is kept once both versions were read,
                            // because the version check on the resource record may need it later.
                            availUpgrade = resource.GetResponseField("upgrade-firmware");
                            // Defaults to 0 when the field is missing or unreadable, so the
                            // comparison below then holds for any nonzero current firmware.
                            double factory = 0;
                            try {
                                factory = double.Parse(resource.GetResponseField("factory-firmware"), CultureInfo.InvariantCulture);
                            }
                            catch { }

                            // Example: current 6.45, factory 6.40 and upgrade 6.48 set the flag,
                            // and since 6.48 > 6.45 the result becomes Error with curr 6.45 and
                            // avail 6.48. When current equals factory nothing is recorded here and
                            // the resource section's fallback check may run instead.
                            if (current != factory) {
                                mikrotikUpdateAvailable = true;
                                ResultValue firmResVal = null;
                                if (upgrade > current) {
                                    result.State = ResultState.Error;
                                    firmResVal = new ResultValue(ResultState.Error);
                                    message.AppendLine("--ERROR: Routerboard, New Firmware available, Current is " + current + " , available: " + upgrade);
                                }
                                else {
                                    firmResVal = new ResultValue(ResultState.Ok);
                                    message.AppendLine("--OK:Routerboard: firmware up to date");
                                }
                                firmResVal.addValue("curr", current);
                                firmResVal.addValue("avail", upgrade);

                                result.addValue("firmInfo", firmResVal);
                            }
                        }
                    }
                    catch (Exception ex) {
                        log4.Error("Mikrotik, routerboard information error", ex);
                    }

                    try {
                        foreach (var resource in conn.CreateCommand("/system/resource/print").ExecuteList()) {
                            // These memory and CPU fields are parsed with the current culture,
                            // unlike the firmware fields above; any parse failure jumps to this
                            // section's catch.
                            double freeRam = double.Parse(resource.GetResponseField("free-memory"));
                            double totalRam = double.Parse(resource.GetResponseField("total-memory"));
                            long cpuLoad = long.Parse(resource.GetResponseField("cpu-load"));

                            // Fallback version check. It compares the RouterOS version with the
                            // routerboard's upgrade-firmware. If the routerboard block failed or
                            // returned nothing, availUpgrade is still empty and this check is
                            // skipped.
                            if (!mikrotikUpdateAvailable && !string.IsNullOrEmpty(availUpgrade)) {
                                // A version such as "6.48 (stable)" is cut at the parenthesis and
                                // trimmed to "6.48" before parsing.
                                string currVersion = resource.GetResponseField("version");
                                if (currVersion.Contains("(")) {
                                    currVersion = currVersion.Substring(0, currVersion.IndexOf("(")).Trim();
                                }
                                double current;
                                double upgrade;
                                // A version that does not read as one number, such as "6.48.6", skips this check.
                                if (double.TryParse(currVersion, NumberStyles.Float, CultureInfo.InvariantCulture, out current)
                                    && double.TryParse(availUpgrade, NumberStyles.Float, CultureInfo.InvariantCulture, out upgrade)) {
                                    ResultValue firmResVal = null;

                                    // Example: RouterOS version 6.47 and routerboard upgrade
                                    // firmware 6.48 give an Error firmInfo and mark the whole
                                    // result Error.
                                    if (upgrade > current) {
                                        result.State = ResultState.Error;
                                        firmResVal = new ResultValue(ResultState.Error);
                                        message.AppendLine("--ERROR: Routerboard, New Firmware available, Current is " + current + " , available: " + upgrade);
                                    }
                                    else {
                                        firmResVal = new ResultValue(ResultState.Ok);
                                        message.AppendLine("--OK:Routerboard: firmware up to date");
                                    }

                                    firmResVal.addValue("curr", current);
                                    firmResVal.addValue("avail", upgrade);

                                    result.addValue("firmInfo", firmResVal);
                                }
                            }

                            // Starts as Unknown; the CPU, RAM and summary states are stored as
                            // values inside it rather than changing its own state.
                            ResultValue perfInfoResVal = new ResultValue(ResultState.Unknown);
                            bool hasError = false;

                            // The comparison is strict, so with maxCPU 90 a load of 90 counts as
                            // OK and 91 as an error.
                            if (cpuLoad > maxCPU) {
                                result.State = ResultState.Error;
                                hasError = true;
                                perfInfoResVal.addValue("cpuState", ResultState.Error);
                                message.AppendLine("--ERROR: CPU usage is too high, " + cpuLoad + " %");
                            }
                            else {
                                perfInfoResVal.addValue("cpuState", ResultState.Ok);
                                message.AppendLine("--OK: CPU usage is OK, " + cpuLoad + " %");
                            }
                            perfInfoResVal.addValue("cpuStateStr", cpuLoad);

                            result.MeasurementValues.setValue("CPU Usage", cpuLoad);

                            // freeP is the share of memory in use, rounded to one decimal.
                            // Example: 64 free of 256 total gives 100 - 25 = 75.0.
                            double freeP = Math.Round(100 - (freeRam / totalRam) * 100, 1);

                            // RAM uses a fixed limit of 90 percent, not maxCPU; exactly 90.0 still
                            // counts as OK.
                            if (freeP > 90) {
                                result.State = ResultState.Error;
                                hasError = true;
                                perfInfoResVal.addValue("ramState", ResultState.Error);
                                message.AppendLine("--ERROR: RAM usage is too high, " + freeP + " %");
                            }
                            else {
                                perfInfoResVal.addValue("ramState", ResultState.Ok);
                                message.AppendLine("--OK: RAM usage is OK, " + freeP + " %");
                            }
                            perfInfoResVal.addValue("ramStateStr", freeP);


                            result.MeasurementValues.setValue("Ram Usage", freeP);

                            // summaryState is Error if either the CPU or the RAM check failed in
                            // this record.
                            if (hasError) {
                                perfInfoResVal.addValue("summaryState", ResultState.Error);
                            }
                            else {
                                perfInfoResVal.addValue("summaryState", ResultState.Ok);
                            }

                            result.addValue("perfInfo", perfInfoResVal);
                        }
                    }
                    catch (Exception ex) {
                        // Unlike the routerboard, temperature and certificate sections, a failure
                        // here marks the whole result Error and puts the exception text in the
                        // message.
                        log4.Error("Mikrotik, cpi funcs", ex);
                        result.State = ResultState.Error;
                        message.AppendLine("--ERROR: Could not read CPU and RAM usage, Reason: " + ex.Message);
                    }
                    
                    try {
                        // If either temperature field cannot be read or parsed, this section only
                        // logs, and no temperature values or envInfo are added.
                        foreach (var resource in conn.CreateCommand("/system/health/print").ExecuteList()) {
                            double temp = double.Parse(resource.GetResponseField("temperature"));
                            double cpuTemp = double.Parse(resource.GetResponseField("cpu-temperature"));

                            // envInfo is informational only: its state stays Unknown and
                            // temperatures never change result.State.
                            ResultValue envInfoResVal = new ResultValue(ResultState.Unknown);

                            message.AppendLine("--INFO: Sys temperature is " + temp + "C");
                            message.AppendLine("--INFO: CPU temperature is " + cpuTemp + "C");

                            envInfoResVal.addValue("sysTemp", temp);
                            envInfoResVal.addValue("cpuTemp", cpuTemp);

                            result.addValue("envInfo", envInfoResVal);
                            result.MeasurementValues.setValue("Temperature", temp);
                            result.MeasurementValues.setValue("CPU Temperature", cpuTemp);
                        }
                    }
                    catch (Exception ex) {
                        log4.Error("Mikrotik, temp funcs", ex);
                    }

                    try {
                        var certs = conn.CreateCommand("/certificate/print").ExecuteList();

                        List<ResultValue> rvs = new List<ResultValue>();
                        int succCnt = 0;
                        foreach (var cert in certs) {
                            string certName = cert.GetResponseField("name");
                            string dateString = cert.GetResponseField("invalid-after");
                            // Month names are turned into digits so the text fits MM/dd/yyyy
                            // HH:mm:ss. Any value that still does not fit makes ParseExact throw,
                            // which ends the whole certificate section before the certs overview
                            // is added.
                            dateString = replaceMonthInDate(dateString);
                            
                            DateTime dt = DateTime.ParseExact(dateString, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                            ResultValue certResVal = null;

                            // The expiry is compared with local time from DateTime.Now. An expired
                            // certificate sets the result to Error right away, and the overview
                            // below repeats that.
                            if (dt < DateTime.Now) {
                                certResVal = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                                message.AppendLine("--ERROR: Name: " + certName + " is expired on " + dt.ToString());
                            }
                            else {
                                succCnt++;
                                certResVal = new ResultValue(ResultState.Ok);
                                message.AppendLine("--OK: Name: " + certName + " is expired on " + dt.ToString());
                            }

                            certResVal.addValue("name", certName);
                            certResVal.addValue("expDate", dt);

                            rvs.Add(certResVal);
                        }

                        // With no certificates, no certs value is added and the state is left as
                        // it was.
                        if (rvs.Count > 0) {
                            ResultValue certOVVal = null;
                            // Example: three certificates with two still valid give succCnt 2,
                            // which differs from the count of 3, so the overview is Error.
                            if (succCnt != rvs.Count) {
                                result.State = ResultState.Error;
                                certOVVal = new ResultValue(ResultState.Error);
                            }
                            else {
                                certOVVal = new ResultValue(ResultState.Ok);
                            }

                            certOVVal.addValue("succCnt", succCnt);
                            // Each per-certificate value is added under the same "items" key of
                            // the overview.
                            rvs.ForEach(item =>
                            {
                                certOVVal.addValue("items", item);
                            });

                            result.addValue("certs", certOVVal);
                        }
                    }
                    catch (Exception ex) {
                        log4.Error("Mikrotik, cpi funcs", ex);
                    }

                    try {
                        // Close errors are swallowed so a failed close cannot mark an otherwise
                        // finished check as failed.
                        conn.Close();
                        conn = null;
                    }catch(Exception) { }
                }
            }catch(Exception ex) {
                // Reached only by failures outside the per-section try blocks, such as creating a
                // connection or building the measurement values.
                log4.Error("Mikrotik OS error", ex);
                message.AppendLine("--ERROR: An unknown error occured during the execution of our Mikrotik health check!");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            // Message is always written, including after an outer failure, so the caller sees
            // every line gathered so far.
            result.Message = message.ToString();

            return result;
        }

        /// <summary>
        /// Builds a fresh AgentResult whose IsError goes true on any failed check and never back.
        /// Unlike the other overload, it runs no test command after the Api_v2 open and reads
        /// temperatures before resources. It also adds no structured values, only message lines and
        /// measurements.
        /// </summary>
        public AgentResult getMikrotikHealth(string ip, string username,
            string pwd, int maxCPU) {

            AgentResult aresult = new AgentResult();

            bool mikrotikUpdateAvailable = false;

            string availUpgrade = string.Empty;

            try {
                aresult.MValues = new MeasurementValues(90, QuaneVex.DataTypes.Enums.MeasurementUnit.Percent);

                ITikConnection conn = tik4net.ConnectionFactory.CreateConnection(TikConnectionType.Api_v2);
                try {
                    conn.Open(ip, username, pwd);
                }
                catch (Exception ex) {
                    log4.Error("Mikrotik, connect funcs, retry old", ex);

                    conn = tik4net.ConnectionFactory.CreateConnection(TikConnectionType.Api);
                    try {
                        conn.Open(ip, username, pwd);
                    }
                    catch (Exception exx) {
                        // Both logins failed; conn is unopened, so all sections are skipped and
                        // only this line explains the error.
                        aresult.IsError = true;
                        aresult.Message.AppendLine("Could not handle API information, Reason: " + exx.Message.ToString());
                    }
                }

                if (conn.IsOpened) {
                    try {
                        foreach (var resource in conn.CreateCommand("/system/routerboard/print").ExecuteList()) {
                            double current = double.Parse(resource.GetResponseField("current-firmware"), CultureInfo.InvariantCulture);
                            double upgrade = double.Parse(resource.GetResponseField("upgrade-firmware"), CultureInfo.InvariantCulture);
                            availUpgrade = resource.GetResponseField("upgrade-firmware");
                            double factory = 0;
                            try
                            {
                                factory = double.Parse(resource.GetResponseField("factory-firmware"), CultureInfo.InvariantCulture);
                            }
                            catch { }

                            // Same rule as the Result overload: a record is judged here only when
                            // its current firmware differs from the factory value, otherwise from
                            // 0.
                            if (current != factory) {
                                mikrotikUpdateAvailable = true;

                                if (upgrade > current) {
                                    aresult.IsError = true;
                                    aresult.Message.AppendLine("Routerboard: New Firmware available, Current is " + current + " , available: " + upgrade);
                                }
                                else {
                                    aresult.Message.AppendLine("Routerboard: firmware up to date");
                                }
                            }

                        }
                    }
                    catch (Exception ex) {
                        log4.Error("Mikrotik, routerboard funcs", ex);
                        aresult.IsError = true;
                        aresult.Message.AppendLine("Could not handle routerboard information, Reason: " + ex.Message.ToString());
                    }

                    try {
                        foreach (var resource in conn.CreateCommand("/system/health/print").ExecuteList()) {
                            // A temperature failure is only logged: no message line is added and
                            // IsError is not set.
                            double tempVal = double.Parse(resource.GetResponseField("temperature"));
                            double cpuTemp = double.Parse(resource.GetResponseField("cpu-temperature"));

                            aresult.Message.AppendLine("Health: Temperature is " + tempVal + "C");
                            aresult.Message.AppendLine("Health: Cpu Temperature is " + cpuTemp + "C");

                            aresult.MValues.setValue("Temperature", tempVal);
                            aresult.MValues.setValue("CPU Temperature", cpuTemp);
                        }
                    }
                    catch (Exception ex) {
                        log4.Error("Mikrotik, temp funcs", ex);
                    }


                    try {
                        foreach (var resource in conn.CreateCommand("/system/resource/print").ExecuteList()) {
                            double freeRam = double.Parse(resource.GetResponseField("free-memory"));
                            double totalRam = double.Parse(resource.GetResponseField("total-memory"));
                            long cpuLoad = long.Parse(resource.GetResponseField("cpu-load"));

                            // Depends on the routerboard section having run first, since that
                            // section fills availUpgrade and the flag.
                            if (!mikrotikUpdateAvailable && !string.IsNullOrEmpty(availUpgrade)) {
                                string currVersion = resource.GetResponseField("version");
                                if(currVersion.Contains("(")) {
                                    currVersion = currVersion.Substring(0, currVersion.IndexOf("(")).Trim();
                                }
                                double current;
                                double upgrade;
                                // A version that does not read as one number, such as "6.48.6", skips this check.
                                if (double.TryParse(currVersion, NumberStyles.Float, CultureInfo.InvariantCulture, out current)
                                    && double.TryParse(availUpgrade, NumberStyles.Float, CultureInfo.InvariantCulture, out upgrade)) {

                                    if (upgrade > current) {
                                        aresult.IsError = true;
                                        aresult.Message.AppendLine("Routerboard: New Firmware available, Current is " + current + " , available: " + upgrade);
                                    }
                                    else {
                                        aresult.Message.AppendLine("Routerboard: firmware up to date");
                                    }
                                }
                            }

                            // Same in-use percentage as the other overload; for example, 64 free
                            // of 256 total gives 75.0.
                            double freeP = Math.Round(100 - (freeRam / totalRam) * 100, 1);

                            if (freeP > 90) {
                                aresult.IsError = true;
                                aresult.Message.AppendLine("Resource: RAM usage is too high: " + freeP + " %");
                            }
                            else {
                                aresult.Message.AppendLine("Resource: RAM usage is OK: " + freeP + " %");
                            }

                            aresult.MValues.setValue("Ram Usage", freeP);

                            if (cpuLoad > maxCPU) {
                                aresult.IsError = true;
                                aresult.Message.AppendLine("Resource: CPU usage is too high: " + cpuLoad + " %");
                            }
                            else {
                                aresult.Message.AppendLine("Resource: CPU usage is OK: " + cpuLoad + " %");
                            }

                            aresult.MValues.setValue("CPU Usage", cpuLoad);

                        }
                    }
                    catch (Exception ex) {
                        log4.Error("Mikrotik, cpi funcs", ex);
                        aresult.IsError = true;
                        aresult.Message.AppendLine("Could not handle performance information, Reason: " + ex.Message.ToString());
                    }

                    try {
                        // Only expired certificates add a message line; valid ones leave no trace.
                        foreach (var resource in conn.CreateCommand("/certificate/print").ExecuteList()) {
                            string certName = resource.GetResponseField("name");
                            string dateString = resource.GetResponseField("invalid-after");
                            dateString = replaceMonthInDate(dateString);

                            DateTime dt = DateTime.ParseExact(dateString, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

                            if (dt < DateTime.Now) {
                                aresult.IsError = true;
                                aresult.Message.AppendLine("Name: " + certName + " is expired on " + dt.ToString());
                            }
                        }
                    }
                    catch (Exception ex) {
                        // A certificate read or parse failure adds a message line but leaves
                        // IsError unchanged.
                        log4.Error("Mikrotik, cpi funcs", ex);
                        aresult.Message.AppendLine("Could not handle certificate information, Reason: " + ex.Message.ToString());
                    }

                    try {
                        conn.Close();
                        conn = null;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex) {
                log4.Error("Mikrotik, main funcs", ex);
                aresult.IsError = true;
                aresult.Message.AppendLine("Could not handle API information, Reason: " + ex.Message.ToString());
            }

            return aresult;
        }

        /// <summary>
        /// Replaces each lowercase three-letter English month abbreviation with its two-digit
        /// number, so "mar" becomes "03". Matching is case-sensitive, so "Mar" is left as it is and
        /// the later ParseExact fails. The Contains checks only guard each Replace, and every month
        /// is tried in turn.
        /// </summary>
        private string replaceMonthInDate(string date) {
            if (date.Contains("jan")) { date = date.Replace("jan", "01"); }
            if (date.Contains("feb")) { date = date.Replace("feb", "02"); }
            if (date.Contains("mar")) { date = date.Replace("mar", "03"); }
            if (date.Contains("apr")) { date = date.Replace("apr", "04"); }
            if (date.Contains("may")) { date = date.Replace("may", "05"); }
            if (date.Contains("jun")) { date = date.Replace("jun", "06"); }
            if (date.Contains("jul")) { date = date.Replace("jul", "07"); }
            if (date.Contains("aug")) { date = date.Replace("aug", "08"); }
            if (date.Contains("sep")) { date = date.Replace("sep", "09"); }
            if (date.Contains("oct")) { date = date.Replace("oct", "10"); }
            if (date.Contains("nov")) { date = date.Replace("nov", "11"); }
            if (date.Contains("dec")) { date = date.Replace("dec", "12"); }

            return date;
        }
    }
}
