/*
 * Queries a remote ticket API for one or two accounts, keeps open alert tickets, and turns them
 * into a check Result with a text report, per-alert values and an "active alerts" count.
 * getBoxAlerts does the HTTP request and JSON filtering, and it signals a refused login through
 * the shared loginError field. getNetworkBoxCloudReputationInfo clears that flag, gathers alerts
 * from both accounts, sets aside those on the ignore list and writes the report. The flag must be
 * cleared before the fetches, because getBoxAlerts only ever sets it to true.
 */
namespace QuaneVex.Agents.NetworkBoxCloudReputationAgent {
    using QuaneVex.DataTypes.Agents;
    using QuaneVex.DataTypes.Enums;
    using QuaneVex.Agents.Helpers.OCC;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using log4net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Web;

    public class NetworkBoxCloudRepFuncs {

        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetworkBoxCloudReputationAgent));
        /// <summary>
        /// Set to true by getBoxAlerts when a response reports access denied, and never cleared
        /// there; a denial on either account makes the whole check report a login error.
        /// </summary>
        private bool loginError;

        /// <summary>
        /// Format template: {0} and {1} receive the URL-encoded username and password, and the
        /// request asks for the ticket list in JSON.
        /// </summary>
        private string API_BASE_URL = "https://eu.boxoffice.network-box.com/api/tickets.cgi?api_username={0}&api_password={1}&api_format=json&keywords=ticketlist";
        /// <summary>
        /// Fills the passed-in result and returns that same instance; Message is assigned after the
        /// try/catch, so lines written before an exception stay ahead of the error line.
        /// </summary>
        public Result getNetworkBoxCloudReputationInfo(string username, string password, string userDarkWeb, string passDarkWeb, string ignoredIDsRaw ,Result result) {
            StringBuilder message = new StringBuilder();
            message.AppendLine("Network Box Cloud Reputation Overview");
            message.AppendLine("--------------------------------------------------------------");
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.COUNT);

             try {
                this.loginError = false;
                List<BoxAlert> alerts = this.getBoxAlerts(username, password);

                // The second account is queried only when both its username and password are
                // non-empty, and its alerts are appended to the first account's list.
                if (!String.IsNullOrEmpty(userDarkWeb) && !String.IsNullOrEmpty(passDarkWeb)) {
                    List<BoxAlert> alerts2 = this.getBoxAlerts(userDarkWeb, passDarkWeb);
                    alerts.AddRange(alerts2);
                }
                // ignored alerts list
                var ignoredAlert = OCCRemoteListParser.parseRemoteList(ignoredIDsRaw);


                // On a login error no alerts are listed, even if the other account returned some,
                // and the active-alerts measurement is not set.
                if (this.loginError) {
                    result.State = ResultState.CRITICAL;
                    message.AppendLine("---ERROR: Login failed! Please make sure that the given data is correct!");
                    result.addValue("credErr", new ResultValue(ResultState.CRITICAL));
                } else {
                    int alertsCount = 0;
                    List<BoxAlert> ignoredAlerts = new List<BoxAlert>();
                    foreach (BoxAlert alert in alerts) {
                        // The ignore key is Id, then "|-|", then Updated.ToString() in the current
                        // culture; for ticket 123, an entry must be "123|-|" followed by that
                        // exact date text.
                        if (!ignoredAlert.Contains(alert.Id + "|-|"+ alert.Updated.ToString())) {
                            alertsCount++;
                            // A single alert that is not ignored makes the whole result CRITICAL;
                            // this method never sets State on the OK path, so State keeps the
                            // caller's value there.
                            result.State = ResultState.CRITICAL;
                            message.AppendLine("---ERROR: Alert " + alert.Subject);
                            message.AppendLine("--------ID: " + alert.Id);
                            message.AppendLine("--------Box-ID: " + alert.BoxId);
                            message.AppendLine("--------Date: " + alert.Updated.ToString());
                            message.AppendLine("--------Status: " + alert.Status);
                            message.AppendLine("--------User: " + alert.User);
                            message.AppendLine();

                            var alertValue = new ResultValue(ResultState.CRITICAL);
                            alertValue.addValue("id", alert.Id);
                            alertValue.addValue("boxId", alert.BoxId);
                            alertValue.addValue("date", alert.Updated.ToString());
                            alertValue.addValue("subject", alert.Subject);
                            alertValue.addValue("status", alert.Status);
                            alertValue.addValue("user", alert.User);

                            result.addValue("alerts", alertValue);
                        } else {
                            ignoredAlerts.Add(alert);
                        }
                    }

                    if (alertsCount == 0) {
                        result.addValue("noAlerts", new ResultValue(ResultState.OK));
                        message.AppendLine("---OK: No alerts found ( regarding your criteria )");
                    }

                    result.MeasurementValues.setValue("active alerts", alertsCount);


                    if (ignoredAlerts.Count > 0) {
                        message.AppendLine();
                        message.AppendLine("Ignored alerts");
                        message.AppendLine("------------------------------------");
                        int showed = 0;
                        foreach (var ignored in ignoredAlerts) {
                            // Only the first five ignored alerts go into the report and result
                            // values; showed keeps counting past five, but those later alerts are
                            // skipped.
                            if (showed < 5) {
                                message.AppendLine("---INFO: Alert " + ignored.Subject);
                                message.AppendLine("--------ID: " + ignored.Id);
                                message.AppendLine("--------Date: " + ignored.Updated.ToString());
                                message.AppendLine();
                                var valueIgnored = new ResultValue(ResultState.UNKNOWN);
                                valueIgnored.addValue("id", ignored.Id);
                                valueIgnored.addValue("date", ignored.Updated.ToString());
                                valueIgnored.addValue("subject", ignored.Subject);
                                result.addValue("ignoredAlerts", valueIgnored);
                                
                            }
                            showed++;
                        }
                    }
                }
            } catch (Exception e) {
                log4.Error("NB cloud reputation execution logic", e);
                result.State = ResultState.CRITICAL;
                message.AppendLine("--ERROR: An unknown error occured during the execution of our Network Box Cloud Reputation check");
                result.addValue("unknownErr", new ResultValue(ResultState.CRITICAL));
            }
            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// Returns only type 4 tickets that are not CLOSED and whose subject lacks "[Recovered]".
        /// Any request or parse error is logged at debug level and rethrown to the caller.
        /// </summary>
        public List<BoxAlert> getBoxAlerts(string username, string password) {
            List<BoxAlert> result = new List<BoxAlert>();
            try {
                // Credentials are URL-encoded so that characters such as & or = cannot break the
                // query string.
                HttpWebRequest request = (HttpWebRequest)WebRequest.CreateHttp(String.Format(API_BASE_URL, HttpUtility.UrlEncode(username), HttpUtility.UrlEncode(password)));

                using (WebResponse response = request.GetResponse()) {

                    using (StreamReader stream = new StreamReader(response.GetResponseStream())) {
                        string resp = stream.ReadToEnd();
                        // Denial is recognised only by this exact substring, spacing included; on
                        // a match the flag is set and an empty list is returned.
                        if (resp.Contains("\"error\" : \"Access Denied\",")) {
                            this.loginError = true;
                        } else {
                            JObject o = JObject.Parse(resp);
                            var tickets = (JArray)o["data"]["ticketlist"];
                            
                            
                            foreach (JToken token in tickets) {
                                // Each ticketlist element is an object whose first property's
                                // value holds the tickets; token.First is that property, .First is
                                // its value, and each child of that value is cast to JObject.
                                foreach (JObject ticket in token.First.First) {
                                    string id = ((JValue)ticket["id"]).Value.ToString(); ;
                                    int type = int.Parse(((JValue)ticket["tickettype"]).Value.ToString());
                                    string status = ((JValue)ticket["status"]).Value.ToString();
                                    string subject = ((JValue)ticket["subject"]).Value.ToString();
                                    // A ticket is kept only if tickettype is 4, status is not
                                    // exactly "CLOSED" and the subject lacks "[Recovered]"; for
                                    // example, a type 4 "OPEN" ticket titled "Disk [Recovered]" is
                                    // dropped.
                                    if (type == 4 && !status.Equals("CLOSED") && !subject.Contains("[Recovered]")) {
                                        var alert = new BoxAlert();
                                        
                                        string boxid = ((JValue)ticket["boxid"]).Value.ToString();
                                        // DateTime.Parse uses the current culture, so the same API
                                        // text can give a different date, or throw, on machines
                                        // with other regional settings.
                                        DateTime updated = DateTime.Parse(((JValue)ticket["updated"]).Value.ToString());
                                        string userid = ((JValue)ticket["userid"]).Value.ToString();
                                        

                                        alert.Id = id;
                                        alert.Updated = updated;
                                        alert.Subject = subject;
                                        alert.BoxId = boxid;
                                        alert.Status = status;
                                        alert.User = userid;
                                        result.Add(alert);
                                    }
                                }
                            }
                        }
                    }
                }

            } catch (Exception e) {
                log4.Debug("NB cloud reputation, error parsing/ getting alerts", e);
                throw;
            }
            return result;
        }
    }
}
