/*
 * Checks the health of CrowdStrike Falcon agents and reports unhandled detections, filling a
 * shared Result with a text message and keyed values. getCrowdstrikeFalconAPIHealth logs in
 * through refreshToken. It then sorts the fetched devices into clients and servers, flags those
 * not seen within a day limit or without an applied update, and compares the share of out-of-date
 * clients against a percentage threshold. Any out-of-date server, a client share above the
 * threshold, or any returned detection sets the state to critical. The token field carries the
 * login from refreshToken to the fetch calls, so refreshToken must run first; the three-argument
 * getDevices keeps the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using QuaneVex.DataTypes.Agents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agents.Helpers.OCC;
using System.Security.Policy;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.CrowdStrikeFalconHealthAgent
{
    public partial class CrowdStrikeFalconAPIFuncs
    {
        /// <summary>
        /// Logger shared by all instances; exceptions caught in this class are logged here and not
        /// rethrown.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(CrowdStrikeFalconHealthAgent));
        /// <summary>
        /// Current login, read right after each refreshToken call; a null value at that point is
        /// treated as a failed login.
        /// </summary>
        private LoginToken token;

        /// <summary>
        /// Fills result in place and also returns it. The text is collected in sb and assigned to
        /// Message only at the end, so every path, caught failures included, leaves a message with
        /// whatever was gathered up to that point.
        /// </summary>
        public Result getCrowdstrikeFalconAPIHealth(string apiURL, string clientID, string clientSecret, int daysServer, int daysClient, double maxPercentageClients, string ignoredEndpointsRAW, string reportLevel, bool ignoreAutomatedLead, int delayedAlarm, Result result)
        {
            StringBuilder sb = new StringBuilder();
            List<string> ignoredEndpoints = new List<string>();

            // Parsing the ignore list shares this try with the login, so a parsing exception is
            // reported as the same login error.
            try
            {
                ignoredEndpoints = Agents.Helpers.OCC.OCCRemoteListParser.parseRemoteList(ignoredEndpointsRAW);
                refreshToken(apiURL, clientID, clientSecret);
                if (token == null)
                {
                    sb.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                    result.State = ResultState.critical;
                    // The login failure is reported three ways: as message text, as the overall
                    // state, and as a "credErr" value that consumers can filter on.
                    result.addValue("credErr", new ResultValue(ResultState.critical));
                }
            }
            catch (Exception ex)
            {
                log4.Debug("CrowdStrike init failed", ex);
                sb.AppendLine("--ERROR: Login was not possible! Please check your entered settings for correctness!");
                result.State = ResultState.critical;
                result.addValue("credErr", new ResultValue(ResultState.critical));
            }

            // The device and detection checks run only while the state is still ok, so a failed
            // login skips them; a result that arrives in any other state skips them as well.
            if(result.State == ResultState.ok)
            {
                try
                {
                    List<Device> eDevices = getDevices(apiURL);
                    List<Device> outOfDateServer = new List<Device>();
                    List<Device> outOfDateClients = new List<Device>();
                    int allDevices = 0;
                    int serverDevices = 0;
                    // An empty device list is reported as a data failure and the device sections
                    // are skipped, but detections are still queried below.
                    if (eDevices.Count == 0)
                    {
                        log4.Debug("no endpoint API url case!");
                        result.State = ResultState.critical;
                        result.addValue("noEPData", new ResultValue(ResultState.critical));
                        sb.AppendLine("--No data could be obtained from the API! Please make sure all entered data is correct!");
                    }
                    else
                    {
                        foreach (Device device in eDevices)
                        {
                            // Ignored endpoints are matched by exact, case-sensitive device name
                            // and are left out of every count, so they affect neither the server
                            // total nor the client percentage.
                            if (ignoredEndpoints.Count <= 0 || !ignoredEndpoints.Contains(device.Name))
                            {
                                allDevices += 1;
                                // Days since last contact, rounded to one decimal after LastSeen
                                // is converted to local time. Example: a device seen 2.04 days ago
                                // gives 2.0, and with daysServer 2 it already counts as out of
                                // date because the test is greater-or-equal.
                                double daysSeen = Math.Round((DateTime.Now - device.LastSeen.ToLocalTime()).TotalDays, 1);
                                // ProductType 0 and 1 count as clients; every other value,
                                // including the default -1, counts as a server.
                                if (device.ProductType == 0 || device.ProductType == 1)
                                {
                                    if(daysSeen >= daysClient || !device.AppliedUpdate)
                                    {
                                        outOfDateClients.Add(device);
                                    }

                                }
                                else
                                {
                                    serverDevices += 1;
                                    if (daysSeen >= daysServer || !device.AppliedUpdate)
                                    {
                                        outOfDateServer.Add(device);
                                    }
                                }
                            }
                        }

                        // Each out-of-date server adds its own "oodSrvs" value under the same key,
                        // followed by one "oodSrvHeadErr" summary holding the count and the server
                        // total.
                        if(outOfDateServer.Count > 0)
                        {
                            result.State = ResultState.critical;
                            sb.AppendLine("--ERROR: " + outOfDateServer.Count.ToString() + " servers are out of date (  of " + serverDevices.ToString() + " )");
                            foreach (Device device in outOfDateServer)
                            {
                                sb.AppendLine(" - " + device.Name + ", Last agent update:  " + device.LastSensorUpdate.ToString() + " (applied: " + device.AppliedUpdate.ToString() + ")");
                                sb.AppendLine(" ----Last seen: " + device.LastSeen.ToString());
                                // Recomputed with the same formula as in the sorting loop, so each
                                // entry can show which condition failed: lastSeenState and
                                // appliedState mark a failing check critical and a passing one ok.
                                double daysSeen = Math.Round((DateTime.Now - device.LastSeen.ToLocalTime()).TotalDays, 1);
                                ResultValue serverErrorRV = new ResultValue(ResultState.warning);
                                serverErrorRV.addValue("name", device.Name);
                                serverErrorRV.addValue("lastSeen", device.LastSeen);
                                if (daysSeen >= daysServer)
                                {
                                    serverErrorRV.addValue("lastSeenState", ResultState.critical);
                                }
                                else
                                {
                                    serverErrorRV.addValue("lastSeenState", ResultState.ok);
                                }
                                serverErrorRV.addValue("applied", device.AppliedUpdate.ToString());
                                if (!(device.AppliedUpdate))
                                {
                                    serverErrorRV.addValue("appliedState", ResultState.critical);
                                }
                                else
                                {
                                    serverErrorRV.addValue("appliedState", ResultState.ok);
                                }
                                serverErrorRV.addValue("lastUpdate", device.LastSensorUpdate.ToString());
                                result.addValue("oodSrvs", serverErrorRV);
                            }
                            ResultValue serverHeadErrorRV = new ResultValue(ResultState.critical);
                            serverHeadErrorRV.addValue("count", outOfDateServer.Count);
                            serverHeadErrorRV.addValue("total", serverDevices);
                            result.addValue("oodSrvHeadErr", serverHeadErrorRV);
                        }
                        else
                        {
                            // Also reached when there are no servers at all; the summary then
                            // reports a total of 0.
                            sb.AppendLine("OK: All servers are up to date ( " + serverDevices.ToString() + " servers )");
                            ResultValue serverHeadOK = new ResultValue(ResultState.ok);
                            serverHeadOK.addValue("total", serverDevices);
                            result.addValue("oodSrvHeadOK", serverHeadOK);
                        }

                        // Clients are all counted devices that are not servers. A count of zero is
                        // raised to 1 only so that the division below cannot divide by zero.
                        int clientDevices = allDevices - serverDevices;
                        if (clientDevices == 0)
                        {
                            clientDevices = 1;
                        }
                        sb.AppendLine();
                        // Share of out-of-date clients in percent, rounded to one decimal.
                        // Example: 3 of 40 clients gives 7.5, which is under a threshold of 20, so
                        // the branch below that leaves the state unchanged runs.
                        double clFailedPercentage = Math.Round(((double)(outOfDateClients.Count) / (double)(clientDevices) * 100), 1);

                        // The comparison is strictly greater, so a share exactly at the threshold,
                        // such as 20.0 against 20, does not make the result critical.
                        if (clFailedPercentage > maxPercentageClients)
                        {
                            result.State = ResultState.critical;
                            sb.AppendLine("Error: " + outOfDateClients.Count.ToString() + " clients are out of date ( " + clFailedPercentage.ToString() + "% , your tresshold was " + maxPercentageClients.ToString() + "% )");
                            foreach (Device device in outOfDateClients)
                            {
                                sb.AppendLine(" - " + device.Name + ", Last agent update:  " + device.LastSensorUpdate.ToString() + " (applied: " + device.AppliedUpdate.ToString() + ")");
                                sb.AppendLine(" ----Last seen: " + device.LastSeen.ToString());
                                double daysSeen = Math.Round((DateTime.Now - device.LastSeen.ToLocalTime()).TotalDays, 1);
                                ResultValue clientErrorRV = new ResultValue(ResultState.warning);
                                clientErrorRV.addValue("name", device.Name);
                                if (daysSeen >= daysClient)
                                {
                                    clientErrorRV.addValue("lastSeenState", ResultState.critical);
                                }
                                else
                                {
                                    clientErrorRV.addValue("lastSeenState", ResultState.ok);
                                }
                                clientErrorRV.addValue("lastSeen", device.LastSeen.ToString());
                                clientErrorRV.addValue("applied", device.AppliedUpdate.ToString());
                                if (!(device.AppliedUpdate))
                                {
                                    clientErrorRV.addValue("appliedState", ResultState.critical);
                                }
                                else
                                {
                                    clientErrorRV.addValue("appliedState", ResultState.ok);
                                }
                                clientErrorRV.addValue("lastUpdate", device.LastSensorUpdate.ToString());
                                result.addValue("oodClients", clientErrorRV);
                            }
                            ResultValue clientHeadErrorRV = new ResultValue(ResultState.critical);
                            clientHeadErrorRV.addValue("count", outOfDateClients.Count);
                            clientHeadErrorRV.addValue("perc", clFailedPercentage);
                            result.addValue("oodClHeadErr", clientHeadErrorRV);
                        }
                        else
                        {
                            // At or below the threshold the overall state is not changed.
                            // Out-of-date clients are still listed, but under a warning-level
                            // "oodClHeadInf" summary instead of "oodClHeadErr".
                            if(outOfDateClients.Count == 0)
                            {
                                sb.AppendLine("OK: All clients are up to date ( " + clientDevices.ToString() + " clients )");
                                ResultValue clientHeadOKRV = new ResultValue(ResultState.ok);
                                clientHeadOKRV.addValue("total", clientDevices);
                                result.addValue("oodCHeadOK", clientHeadOKRV);
                            }
                            else
                            {
                                sb.AppendLine("OK: " + outOfDateClients.Count.ToString() + " clients are out of date ( " + clFailedPercentage.ToString() + "% , thresshold: " + maxPercentageClients.ToString() + "% )");
                                ResultValue clientHeadOKRV = new ResultValue(ResultState.warning);
                                clientHeadOKRV.addValue("count", outOfDateClients.Count);
                                clientHeadOKRV.addValue("perc", clFailedPercentage);
                                result.addValue("oodClHeadInf", clientHeadOKRV);
                                foreach (Device device in outOfDateClients)
                                {
                                    sb.AppendLine(" - " + device.Name + ", Last agent update:  " + device.LastSensorUpdate.ToString() + " (applied: " + device.AppliedUpdate.ToString() + ")");
                                    sb.AppendLine(" ----Last seen: " + device.LastSeen.ToString());
                                    double daysSeen = Math.Round((DateTime.Now - device.LastSeen.ToLocalTime()).TotalDays, 1);
                                    ResultValue clientErrorRV = new ResultValue(ResultState.warning);
                                    clientErrorRV.addValue("name", device.Name);
                                    if (daysSeen >= daysClient)
                                    {
                                        clientErrorRV.addValue("lastSeenState", ResultState.critical);
                                    }
                                    else
                                    {
                                        clientErrorRV.addValue("lastSeenState", ResultState.ok);
                                    }
                                    clientErrorRV.addValue("lastSeen", device.LastSeen.ToString());
                                    clientErrorRV.addValue("applied", device.AppliedUpdate.ToString());
                                    if (!(device.AppliedUpdate))
                                    {
                                        clientErrorRV.addValue("appliedState", ResultState.critical);
                                    }
                                    else
                                    {
                                        clientErrorRV.addValue("appliedState", ResultState.ok);
                                    }
                                    clientErrorRV.addValue("lastUpdate", device.LastSensorUpdate.ToString());
                                    result.addValue("oodClients", clientErrorRV);
                                }

                            }
                        }


                    }

                    sb.AppendLine();
                    sb.AppendLine("Detection Overview");
                    sb.AppendLine("------------------------------------");

                    // Level filtering, the automated-lead option and the delayed alarm are all
                    // handed to getDetections; every detection it returns is reported here.
                    List<Detection> detections = getDetections(apiURL, reportLevel, ignoreAutomatedLead, delayedAlarm);
                    if (detections.Count == 0)
                    {
                        sb.AppendLine("No detections (unhandeled) found!");
                        result.addValue("noDetects", new ResultValue(ResultState.ok));
                    }
                    else
                    {
                        // Any detection makes the whole result critical, whatever the device
                        // checks found.
                        result.State = ResultState.critical;
                        foreach (Detection detection in detections)
                        {
                            sb.AppendLine("--Name: " + detection.Name);
                            sb.AppendLine("----File is " + detection.FileName);
                            sb.AppendLine("----Type is " + detection.Type);
                            sb.AppendLine("----Desc is " + detection.Description);
                            sb.AppendLine("----Occured at " + detection.UpdatedTimestamp.ToString());
                            sb.AppendLine("----Current severity is " + detection.MaxSeverityName);
                            sb.AppendLine();

                            ResultValue dataRV = new ResultValue(ResultState.critical);
                            dataRV.addValue("name", detection.Name);
                            dataRV.addValue("date", detection.UpdatedTimestamp.ToString());
                            dataRV.addValue("file", detection.FileName);
                            dataRV.addValue("type", detection.Type);
                            dataRV.addValue("desc", detection.Description);
                            dataRV.addValue("severity", detection.MaxSeverityName);
                            // Both the severity name and the numeric value are stored, so
                            // consumers can filter on either one.
                            dataRV.addValue("severityID", detection.Severity);
                            result.addValue("detections", dataRV);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the device or detection calls land here; values and text
                    // added before the failure stay in the result.
                    log4.Error("Crowdstrike falcon health unknown", ex);
                    result.addValue("unknownErr", new ResultValue(ResultState.critical));
                    sb.AppendLine("--An error has occured during the execution of our Crowdstrike falcon health check!");
                    result.State = ResultState.critical;
                }
            }
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Device list for remote data: logs in with the given credentials and then delegates to
        /// the single-argument getDevices. A login that yields no token, or any exception, returns
        /// an empty list, so a failed login and an account with no devices look the same to the
        /// caller.
        /// </summary>
        public List<Device> getDevices(string apiURL, string clientID, string clientSecret)
        {
            List<Device> devices = new List<Device>();
            try
            {
                refreshToken(apiURL, clientID, clientSecret);

                if (token != null)
                {
                    devices = getDevices(apiURL);
                }
            }
            catch(Exception ex)
            {
                log4.Debug("get devices RemoteData", ex);
            }

            return devices;
        }

        /// <summary>
        /// Maps a numeric severity to a level name by fixed bands: up to 39 is Low, 40 to 69
        /// Medium, 70 to 89 High, and 90 and above Critical. Negative values such as the default -1
        /// fall into Low; 65 gives Medium.
        /// </summary>
        private string convertSeverityToName(int severity)
        {
            string converted = "Unknown";
            if(severity <= 39)
            {
                converted = "Low";
            }
            else if(severity >= 40 && severity <= 69)
            {
                converted = "Medium";
            }
            else if (severity >= 70 && severity <= 89)
            {
                converted = "High";
            }
            else
            {
                converted = "Critical";
            }

            return converted;
        }



        /// <summary>
        /// Returns true when an alert should be dropped under the configured reportLevel, that is,
        /// when the alert ranks below it. Informational and Low both keep Low through Critical.
        /// Example: reportLevel "High" with alert "Medium" returns true. A reportLevel outside the
        /// five names, or an alert level outside Low to Critical such as "Unknown", is always
        /// ignored. Matching is case-sensitive.
        /// </summary>
        private bool ignoreDueToReportLevel(string reportLevel, string alertLevel)
        {
            bool ignore = true;
            switch(reportLevel)
            {
                case "Informational":
                    if(alertLevel == "Low" || alertLevel == "Medium" || alertLevel == "High" || alertLevel == "Critical")
                    {
                        ignore = false;
                    }
                    break;

                case "Low":
                    if (alertLevel == "Low" || alertLevel == "Medium" || alertLevel == "High" || alertLevel == "Critical")
                    {
                        ignore = false;
                    }
                    break;

                case "Medium":
                    if (alertLevel == "Medium" || alertLevel == "High" || alertLevel == "Critical")
                    {
                        ignore = false;
                    }
                    break;

                case "High":
                    if (alertLevel == "High" || alertLevel == "Critical")
                    {
                        ignore = false;
                    }
                    break;

                case "Critical":
                    if (alertLevel == "Critical")
                    {
                        ignore = false;
                    }
                    break;
            }

            return ignore;
        }

    }
}
