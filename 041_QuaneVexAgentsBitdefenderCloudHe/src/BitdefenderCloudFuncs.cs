/*
 * Logs in to the Bitdefender cloud console with form credentials, fetches several dashboard and
 * computer-list JSON documents over that session, and turns them into a text report plus named
 * measurement values in one AgentResult. getBitdefenderCloudHealth runs everything in a fixed
 * order. doLogin stores session cookies in loginCookie and a path segment in loginGUID, each later
 * getJson call reuses both, and doLogOff ends the session last. A failed login skips every other
 * step; after that, each section catches its own exceptions, so one bad response does not stop the
 * rest. The server-name section fills serverNames, which the detailed view then uses to separate
 * servers from other clients.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web;
using System.IO;

using log4net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.BitdefenderCloudHealthAgent
{
    class BitdefenderCloudFuncs
    {
        #region Logger

        private readonly static log4net.ILog log4
            = log4net.LogManager.GetLogger(typeof(BitdefenderCloudHealthAgent));

        #endregion

        /// <summary>
        /// Every later request URL is BASE_URI, then the session segment from loginGUID, a slash,
        /// and one of these paths; only the login request goes to BASE_URI plus LOGIN_URI directly.
        /// </summary>
        private const String BASE_URI = "https://cloud.bitdefender.net/";
        private const String LOGIN_URI = "users/login";
        private const String LOGOFF_URI = "/users/logout";
        /// <summary>
        /// Computer-list query filtered to servers, asking for up to 1000 rows sorted by host name;
        /// the filter JSON is URL-encoded once, when the instance is built. Its rows supply the
        /// names stored in serverNames.
        /// </summary>
        private String SERVER_CNT_URI = "/computers/index?group_id=5242eca7a67e2dcf33a5a5d3&show_all=false&_search=true&nd=1380183546790" +
                                        "&rows=1000&page=1&sidx=host_name&sord=asc&management=m&filters="
                                        + HttpUtility.UrlEncode("{\"groupOp\":\"AND\",\"rules\":[{\"field\":\"os\",\"op\":\"eq\",\"data\":\"servers\"}]}");

        /// <summary>
        /// The same list query with the os filter set to all; the detailed view reads name, IP,
        /// update status and last-seen text from fixed cell positions of each row.
        /// </summary>
        private String MACHINE_INFO = "/computers/index?group_id=5242eca7a67e2dcf33a5a5d3&show_all=false&_search=true&nd=1380183546790" +
                                        "&rows=1000&page=1&sidx=host_name&sord=asc&management=m&filters="
                                        + HttpUtility.UrlEncode("{\"groupOp\":\"AND\",\"rules\":[{\"field\":\"os\",\"op\":\"eq\",\"data\":\"all\"}]}");
        /// <summary>
        /// Dashboard portlets read by the overview, network and threat sections; each answers with
        /// a JSON object whose feedback, data and, for threats, settings properties are inspected.
        /// </summary>
        private const String OVERVIEW_URI = "/dashboard/get_portlet_data?pname=daily_shape_status";
        private const String NETWORK_URI = "/dashboard/get_portlet_data?pname=network_bad_shape";
        private const String THREAT_URI = "/dashboard/get_portlet_data?pname=computers_threats_distribution";

        /// <summary>
        /// Names of server machines, matched against detailed-list names to tell servers from other
        /// clients. It is an instance field, so names added in earlier runs stay unless a later
        /// server query returns an empty body or reports zero or missing records, which replaces it
        /// with a new empty list.
        /// </summary>
        private List<String> serverNames = new List<string>();

        /// <summary>
        /// Session cookies set during doLogin; the same container is handed to every getJson and
        /// doLogOff request, so those calls carry the session only after a login on this instance.
        /// </summary>
        private CookieContainer loginCookie;
        /// <summary>
        /// Path segment taken from the final URL of the login response and inserted between
        /// BASE_URI and each later path.
        /// </summary>
        private String loginGUID = String.Empty;

        /// <summary>
        /// Builds the whole report in one pass: login, overview, network, threats, server names,
        /// detailed view, logoff. IsError becomes true if the login fails, if an overview, network
        /// or threat call returns nothing, a non-OK feedback or throws, if threats are blocked, if
        /// any server is out of date, or if the share of out-of-date clients exceeds
        /// maxFailedClients percent. The server-name step, the detailed-view catch and logoff never
        /// set it.
        /// </summary>
        public AgentResult getBitdefenderCloudHealth(String username, String password, Int32 maxFailedClients)
        {
            AgentResult aResult = new AgentResult();
            // Custom-unit measurement container; sections add named counts with setValue, and the
            // caller sends these values with its event.
            aResult.MValues = new QuaneVex.DataTypes.Agents.MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Custom);

            #region LoginManagement

            try
            {
                aResult.Message.AppendLine("Bitdefender Cloud Security Overview");
                aResult.Message.AppendLine("--------------------------------------");

                // A failed login throws here (a network error or the invalid-credentials text).
                // That marks the result as an error and skips all later sections, logoff included.
                doLogin(username, password);
            }
            catch (Exception e)
            {
                log4.Error("Bitdefender main, startLogin");
                aResult.Message.AppendLine(e.Message.ToString());
                aResult.IsError = true;
            }

            #endregion

            // Each section below has its own try/catch, so a failure in one still lets the
            // following sections run.
            if (aResult.IsError == false)
            {

                #region Overview

                try
                {
                    aResult.Message.AppendLine();
                    aResult.Message.AppendLine("      -System Overview:");
                    // getJson returns String.Empty when the request fails, so a failed request is
                    // reported here as missing data instead of being thrown.
                    String jsonData = getJson(OVERVIEW_URI);

                    if (jsonData == String.Empty)
                    {
                        aResult.IsError = true;
                        aResult.Message.AppendLine("         -No system overview information available");
                    }
                    else
                    {
                        JObject o = JObject.Parse(jsonData);
                        // -1 marks a count the response did not contain; only counts that were
                        // found are reported and stored.
                        Int32 ok = -1, bad = -1, no_bd = -1, off = -1;
                        // Properties are handled in document order. A feedback other than OK marks
                        // an error and breaks out of the loop, so counts from a data property that
                        // came earlier are still reported below, while a data property that comes
                        // after it is never read.
                        foreach (JToken t in o.Children())
                        {
                            if (t.Type == JTokenType.Property)
                            {
                                JProperty p = (JProperty)t;

                                if (p.Name.Equals("feedback"))
                                {
                                    String feedback = ((JValue)p.Value).Value.ToString();

                                    if (feedback == "OK")
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        aResult.IsError = true;
                                        aResult.Message.AppendLine("         -No system overview information available");
                                        aResult.Message.AppendLine("             -Reason: " + feedback);
                                        break;
                                    }
                                }
                                else if (p.Name.Equals("data"))
                                {
                                    foreach (JProperty c in ((JObject)p.Value).Properties())
                                    {
                                        // Int32.Parse throws on a non-integer value, which lands
                                        // in the section catch and marks an error. Example: data
                                        // {"ok": 12, "bad": 0} sets ok to 12 and bad to 0, leaving
                                        // no_bd and off at -1, so only the OK line and the two
                                        // values for OK and vulnerable are written.
                                        if (c.Name == "ok") ok = Int32.Parse(((JValue)c.Value).Value.ToString());
                                        if (c.Name == "bad") bad = Int32.Parse(((JValue)c.Value).Value.ToString());
                                        if (c.Name == "no_bd") no_bd = Int32.Parse(((JValue)c.Value).Value.ToString());
                                        if (c.Name == "off") off = Int32.Parse(((JValue)c.Value).Value.ToString());
                                    }
                                }
                            }
                        }
                        if (ok != -1)
                        {
                            aResult.Message.AppendLine("         -INFO: " + ok.ToString() + " system(s) are OK");
                            aResult.MValues.setValue("Computers OK", ok);
                        }
                        // A vulnerable count of 0 is still stored as a measurement but produces no
                        // message line.
                        if (bad != -1)
                        {
                            if (bad > 0)
                                aResult.Message.AppendLine("         -INFO: " + bad.ToString() + " vulnerable system(s) found");

                            aResult.MValues.setValue("Computers Vulnerable", bad);
                        }

                        if (no_bd != -1)
                        {
                            aResult.Message.AppendLine("         -INFO: " + no_bd.ToString() + " system(s) are unmanaged");
                            aResult.MValues.setValue("Computers Unmanaged", no_bd);
                        }
                        if (off != -1)
                        {
                            aResult.Message.AppendLine("         -INFO: " + off.ToString() + " system(s) are offline");
                            aResult.MValues.setValue("Computers Offline", off);
                        }
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Bitdefender main, getOverview");
                    aResult.Message.AppendLine(e.Message.ToString());
                    aResult.IsError = true;
                }

                #endregion

                #region Network

                try
                {
                    aResult.Message.AppendLine();
                    aResult.Message.AppendLine("      -Network Overview:");
                    aResult.Message.AppendLine("         -Data: last 24 hours");
                    String jsonData = getJson(NETWORK_URI);

                    if (jsonData == String.Empty)
                    {
                        aResult.IsError = true;
                        aResult.Message.AppendLine("         -No network overview information available");
                    }
                    else
                    {
                        JObject o = JObject.Parse(jsonData);
                        // Each category (update, license, sync, av) is a nested object with its
                        // own ok and bad counts; -1 again means not found.
                        Int32 update_ok = -1, update_bad = -1, license_ok = -1, license_bad = -1, sync_ok = -1, sync_bad = -1, av_ok = -1, av_bad = -1;

                        foreach (JToken t in o.Children())
                        {
                            if (t.Type == JTokenType.Property)
                            {
                                JProperty p = (JProperty)t;

                                if (p.Name.Equals("feedback"))
                                {
                                    String feedback = ((JValue)p.Value).Value.ToString();

                                    if (feedback == "OK")
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        aResult.IsError = true;
                                        aResult.Message.AppendLine("         -No network overview information available");
                                        aResult.Message.AppendLine("             -Reason: " + feedback);
                                        break;
                                    }
                                }
                                else if (p.Name.Equals("data"))
                                {
                                    // Category names other than these four are ignored. A category
                                    // value that is not a JSON object makes the cast throw into
                                    // the section catch.
                                    foreach (JProperty c in ((JObject)p.Value).Properties())
                                    {
                                        if (c.Name == "update")
                                        {
                                            foreach (JProperty u in ((JObject)c.Value).Properties())
                                            {
                                                if (u.Name == "ok") update_ok = Int32.Parse(((JValue)u.Value).Value.ToString());
                                                if (u.Name == "bad") update_bad = Int32.Parse(((JValue)u.Value).Value.ToString());
                                            }
                                        }
                                        if (c.Name == "license")
                                        {
                                            foreach (JProperty l in ((JObject)c.Value).Properties())
                                            {
                                                if (l.Name == "ok") license_ok = Int32.Parse(((JValue)l.Value).Value.ToString());
                                                if (l.Name == "bad") license_bad = Int32.Parse(((JValue)l.Value).Value.ToString());
                                            }
                                        }
                                        if (c.Name == "sync")
                                        {
                                            foreach (JProperty s in ((JObject)c.Value).Properties())
                                            {
                                                if (s.Name == "ok") sync_ok = Int32.Parse(((JValue)s.Value).Value.ToString());
                                                if (s.Name == "bad") sync_bad = Int32.Parse(((JValue)s.Value).Value.ToString());
                                            }
                                        }
                                        if (c.Name == "av")
                                        {
                                            foreach (JProperty a in ((JObject)c.Value).Properties())
                                            {
                                                if (a.Name == "ok") av_ok = Int32.Parse(((JValue)a.Value).Value.ToString());
                                                if (a.Name == "bad") av_bad = Int32.Parse(((JValue)a.Value).Value.ToString());
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        #region Log

                        #region Update Info

                        // The four sub-headings are always written, even when none of their counts
                        // were present.
                        aResult.Message.AppendLine("         -Update Info:");

                        if (update_ok != -1)
                        {
                            aResult.Message.AppendLine("             -INFO: " + update_ok.ToString() + " system(s) are up to date");
                            aResult.MValues.setValue("Computers UpToDate", update_ok);
                        }
                        // Out-of-date systems are stored only when the count is above zero, so a
                        // run with no outdated machines has no Computers OutOfDate value at all.
                        if (update_bad != -1 && update_bad > 0)
                        {
                            aResult.Message.AppendLine("             -INFO: " + update_bad.ToString() + " system(s) are NOT up to date");
                            aResult.MValues.setValue("Computers OutOfDate", update_bad);
                        }

                        #endregion

                        #region Protection Info

                        aResult.Message.AppendLine("         -Protection Info:");

                        if (av_ok != -1)
                        {
                            aResult.Message.AppendLine("             -INFO: " + av_ok.ToString() + " system(s) have AV enabled");
                        }
                        // Unlike the update count, the disabled count is stored even when it is 0;
                        // only the message line depends on it being positive.
                        if (av_bad != -1)
                        {
                            if (av_bad > 0)
                                aResult.Message.AppendLine("             -INFO: " + av_bad.ToString() + " system(s) has AV disabled!!");
                            aResult.MValues.setValue("Computers disabled", av_bad);
                        }

                        #endregion

                        #region Online Info

                        aResult.Message.AppendLine("         -Online (Sync) Info:");

                        // sync_ok only produces a message, while sync_bad is stored whenever it
                        // was present.
                        if (sync_ok != -1)
                        {
                            aResult.Message.AppendLine("             -INFO: " + sync_ok.ToString() + " system(s) are online");
                        }
                        if (sync_bad != -1)
                        {
                            if (sync_bad > 0)
                                aResult.Message.AppendLine("             -INFO: " + sync_bad.ToString() + " system(s) are offline");

                            aResult.MValues.setValue("Computers offline", sync_bad);
                        }

                        #endregion

                        #region License Info

                        aResult.Message.AppendLine("         -License Info:");

                        // Only the bad license count is evaluated; a present value of 0 produces
                        // the all-licensed line.
                        if (license_bad != -1)
                        {
                            if (license_bad > 0)
                                aResult.Message.AppendLine("             -INFO: " + license_bad.ToString() + " system(s) has no license!!");
                            else
                                aResult.Message.AppendLine("             -OK: All systems has a valid license!!");

                            aResult.MValues.setValue("Computers Unlicensed", license_bad);
                        }

                        #endregion

                        #endregion
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Bitdefender main, network view");
                    aResult.Message.AppendLine(e.Message.ToString());
                    aResult.IsError = true;
                }

                #endregion

                #region Threats

                try
                {
                    aResult.Message.AppendLine();
                    aResult.Message.AppendLine("      -Threat Overview:");
                    String jsonData = getJson(THREAT_URI);

                    if (jsonData == String.Empty)
                    {
                        aResult.IsError = true;
                        aResult.Message.AppendLine("         -No threat information available");
                    }
                    else
                    {
                        JObject o = JObject.Parse(jsonData);
                        // interval comes from the settings property; when it is absent it stays
                        // empty and the Data line below shows nothing after the label.
                        String interval = String.Empty;
                        Int32 ok = -1, ok_nd = -1, bad = -1;
                        foreach (JToken t in o.Children())
                        {
                            if (t.Type == JTokenType.Property)
                            {
                                JProperty p = (JProperty)t;

                                if (p.Name.Equals("feedback"))
                                {
                                    String feedback = ((JValue)p.Value).Value.ToString();

                                    if (feedback == "OK")
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        aResult.IsError = true;
                                        aResult.Message.AppendLine("         -No network overview information available");
                                        aResult.Message.AppendLine("             -Reason: " + feedback);
                                        break;
                                    }
                                }
                                else if (p.Name.Equals("data"))
                                {
                                    foreach (JProperty d in ((JObject)p.Value).Properties())
                                    {
                                        if (d.Name == "ok") ok = Int32.Parse(((JValue)d.Value).Value.ToString());
                                        if (d.Name == "bad") bad = Int32.Parse(((JValue)d.Value).Value.ToString());
                                        if (d.Name == "no_detections") ok_nd = Int32.Parse(((JValue)d.Value).Value.ToString());
                                    }
                                }
                                else if (p.Name.Equals("settings"))
                                {
                                    foreach (JProperty s in ((JObject)p.Value).Properties())
                                    {
                                        if (s.Name == "interval") interval = ((JValue)s.Value).Value.ToString();
                                    }
                                }
                            }
                        }
                        // Underscores in the interval text become spaces, so an interval of x_y
                        // prints as x y.
                        aResult.Message.AppendLine("             -Data: " + interval.Replace("_", " "));

                        if (ok != -1)
                        {
                            aResult.Message.AppendLine("             -OK: " + ok.ToString() + " system(s) with threats successfully handled");
                        }
                        // Any positive blocked count marks the whole result as an error; this
                        // section stores no measurement values.
                        if (bad != -1 && bad > 0)
                        {
                            aResult.IsError = true;
                            aResult.Message.AppendLine("             -ERROR: " + bad.ToString() + " system(s) with threats blocked");
                        }
                        if (ok_nd != -1)
                        {
                            aResult.Message.AppendLine("             -Info: " + ok_nd.ToString() + " system(s) without threats");
                        }
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Bitdefender main, threat view");
                    aResult.Message.AppendLine(e.Message.ToString());
                    aResult.IsError = true;
                }


                #endregion

                #region ServerClients

                // Collects server host names without writing anything to the report. Exceptions
                // here are swallowed, so serverNames keeps whatever it held before, and the
                // detailed view then treats unmatched names as ordinary clients.
                try
                {
                    String jsonData = getJson(SERVER_CNT_URI);

                    if (jsonData == String.Empty)
                    {
                        serverNames = new List<string>();
                    }
                    else
                    {
                        JObject o = JObject.Parse(jsonData);
                        int records = -1;
                        JArray rows = null;
                        foreach (JToken t in o.Children())
                        {
                            if (t.Type == JTokenType.Property)
                            {
                                JProperty p = (JProperty)t;

                                if (p.Name.Equals("records"))
                                {
                                    records = Int32.Parse(((JValue)p.Value).Value.ToString());
                                }
                                if (p.Name.Equals("rows"))
                                {
                                    rows = (JArray)p.Value;
                                }
                            }
                        }
                        // A records value of 0, or no records property (-1), clears the list;
                        // otherwise each row's cell array supplies a name at index 0, added once
                        // even if it repeats.
                        if (records != 0 && records != -1)
                        {
                            foreach (JToken t in rows.Children())
                            {
                                foreach (JProperty child in ((JObject)t).Properties())
                                {
                                    if (child.Name == "cell")
                                    {
                                        // The first cell holds an HTML link, so the host name is
                                        // cut out of the anchor text before comparison.
                                        String name = ((JArray)child.Value)[0].ToString();
                                        name = getNameFromHTMLName(name);
                                        if (!serverNames.Contains(name))
                                        {
                                            serverNames.Add(name);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            serverNames = new List<string>();
                        }
                    }
                }
                catch (Exception e)
                {
                }

                #endregion

                #region ClientView

                try
                {
                    // Machines are keyed by name. A second row with the same name makes
                    // Dictionary.Add throw ArgumentException, which the catch below turns into the
                    // no-detailed-information line without marking an error.
                    Dictionary<String, BitdefenderClient> serverClients = new Dictionary<String, BitdefenderClient>();
                    Dictionary<String, BitdefenderClient> clients = new Dictionary<String, BitdefenderClient>();

                    aResult.Message.AppendLine("");
                    aResult.Message.AppendLine("      -Detailed View:");
                    String jsonData = getJson(MACHINE_INFO);

                    int records;
                    JArray rows;
                    if (jsonData == String.Empty)
                    {
                        aResult.Message.AppendLine("         -No detailed information available");
                    }
                    else
                    {
                        JObject o = JObject.Parse(jsonData);
                        records = -1;
                        rows = null;
                        foreach (JToken t in o.Children())
                        {
                            if (t.Type == JTokenType.Property)
                            {
                                JProperty p = (JProperty)t;

                                if (p.Name.Equals("records"))
                                {
                                    records = Int32.Parse(((JValue)p.Value).Value.ToString());
                                }
                                if (p.Name.Equals("rows"))
                                {
                                    rows = (JArray)p.Value;
                                }
                            }
                        }

                        // Same record check as in the server query; with no records, nothing is
                        // listed and no summary lines are written.
                        if (records != 0 && records != -1)
                        {
                            foreach (JToken t in rows.Children())
                            {
                                foreach (JProperty child in ((JObject)t).Properties())
                                {
                                    if (child.Name == "cell")
                                    {
                                        // Cells are read by position: 0 holds the name link, 1 the
                                        // IP, 3 the update status and 4 the last-seen text. Rows
                                        // whose cell at index 5 is exactly u are left out of both
                                        // groups. A row with fewer than six cells makes the index
                                        // throw into the catch below.
                                        JArray attribs = (JArray)child.Value;

                                        if (((JArray)child.Value)[5].ToString().Equals("u") == false)
                                        {
                                            String name = attribs[0].ToString();
                                            name = getNameFromHTMLName(name);
                                            if (serverNames.Contains(name))
                                            {
                                                serverNames.Add(name);
                                            }
                                            BitdefenderClient bc = new BitdefenderClient();
                                            bc.Name = name;
                                            bc.Ip = attribs[1].ToString();
                                            bc.UpdateStatus = attribs[3].ToString();
                                            bc.LastSeen = attribs[4].ToString();

                                            // Names found by the server query go to serverClients
                                            // and all others to clients; the two groups are judged
                                            // by different rules below.
                                            if (serverNames.Contains(bc.Name))
                                            {
                                                serverClients.Add(bc.Name, bc);
                                            }
                                            else
                                            {
                                                clients.Add(bc.Name, bc);
                                            }

                                        }
                                    }
                                }
                            }
                        }
                        if (serverClients.Count != 0)
                        {
                            List<BitdefenderClient> notOkServerClients = new List<BitdefenderClient>();
                            foreach (KeyValuePair<String, BitdefenderClient> pair in serverClients)
                            {
                                // Only the two exact update-status strings count as up to date;
                                // any other text, including an empty cell, counts as failed.
                                if (pair.Value.UpdateStatus != "Ja" && pair.Value.UpdateStatus != "Yes")
                                {
                                    notOkServerClients.Add(pair.Value);
                                }
                            }
                            double percent = 0;
                            // Failed share as a percentage rounded to one decimal, e.g. 1 failed
                            // of 3 servers gives 33.3. Servers have no threshold: any failed
                            // server marks the result as an error and lists each one with its
                            // last-seen text.
                            percent = Math.Round(((double)notOkServerClients.Count / (double)serverClients.Count) * 100, 1);
                            if (notOkServerClients.Count == 0)
                            {
                                aResult.Message.AppendLine("             -OK: All " + serverClients.Count.ToString() + " servers are up to date( " + notOkServerClients.Count.ToString() + " failed servers of " + serverClients.Count.ToString() + " )");
                            }
                            else
                            {
                                aResult.IsError = true;
                                aResult.Message.AppendLine("             -ERROR: " + percent.ToString() +
                                                        " % servers are not up to date ( " + notOkServerClients.Count.ToString() +
                                                        " failed clients of " + serverClients.Count.ToString() + " )");

                                foreach (BitdefenderClient bc in notOkServerClients)
                                {
                                    aResult.Message.AppendLine("                 -" + bc.Name);
                                    aResult.Message.AppendLine("                         -Last seen: " + bc.LastSeen);
                                }
                            }
                        }

                        if (clients.Count != 0)
                        {
                            List<BitdefenderClient> notOkClients = new List<BitdefenderClient>();
                            foreach (KeyValuePair<String, BitdefenderClient> pair in clients)
                            {
                                if (pair.Value.UpdateStatus != "Ja" && pair.Value.UpdateStatus != "Yes")
                                {
                                    notOkClients.Add(pair.Value);
                                }
                            }
                            double percent = 0;
                            // Example: 3 failed of 40 clients gives 7.5, which with
                            // maxFailedClients at 20 is only INFO, while 9 of 40 gives 22.5 and
                            // becomes an ERROR. A share exactly equal to the limit stays INFO
                            // because the test is strictly greater.
                            percent = Math.Round(((double)notOkClients.Count / (double)clients.Count) * 100, 1);
                            if (notOkClients.Count == 0)
                            {
                                aResult.Message.AppendLine("             -OK: All clients are up to date ( " + notOkClients.Count.ToString() + " failed clients of " + clients.Count.ToString() + " )");
                            }
                            else
                            {
                                // maxFailedClients is compared as a percentage, not as a count of
                                // machines.
                                if (percent > maxFailedClients)
                                {
                                    aResult.IsError = true;
                                    aResult.Message.AppendLine("             -ERROR: " + percent.ToString() +
                                                            " % clients are not up to date ( " + notOkClients.Count.ToString() +
                                                            " failed clients of " + clients.Count.ToString() + " )");
                                }
                                else
                                {
                                    aResult.Message.AppendLine("             -INFO: " + percent.ToString() +
                                                            " % clients are not up to date ( " + notOkClients.Count.ToString() +
                                                            " failed clients of " + clients.Count.ToString() + " )");
                                }

                                // Failed clients are listed by name and last-seen text whether the
                                // share was within the limit or not.
                                foreach (BitdefenderClient bc in notOkClients)
                                {
                                    aResult.Message.AppendLine("                 -" + bc.Name);
                                    aResult.Message.AppendLine("                         -Last seen: " + bc.LastSeen);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // This catch never sets IsError; it only logs and writes the unavailable line.
                    log4.Error("Bitdefender Detailed Overview", e);
                    aResult.Message.AppendLine("         -No detailed information available");
                }

                #endregion

                #region Logoff

                try
                {
                    // Ends the session with the same cookies and path segment; any failure,
                    // including one inside doLogOff, is ignored, so it cannot change the result.
                    doLogOff();
                }
                catch (Exception e)
                {
                }


                #endregion
            }

            return aResult;
        }

        /// <summary>
        /// Posts the credentials as a form to the login path, keeping any session cookies in
        /// loginCookie. Success is judged only by the response body: a page containing the
        /// invalid-credentials text throws, and any other response that arrives without an
        /// exception counts as logged in.
        /// </summary>
        private void doLogin(String username, String password)
        {
            HttpWebResponse httpResponse = null;
            try
            {
                // Kreiert einen Cookie, damit der Login-Vorgang auch authentifiziert wird
                HttpWebRequest httpRequest = null;
                // The container is created once and reused, so cookies from an earlier login on
                // this instance are sent again.
                if (loginCookie == null)
                {
                    loginCookie = new CookieContainer();
                }

                httpRequest = (HttpWebRequest)HttpWebRequest.Create(BASE_URI + LOGIN_URI);

                // Field names and values are URL-encoded separately, and each value is followed by
                // a literal + before the next separator or the end.
                String postString = "_method=POST&"
                        + HttpUtility.UrlEncode("data[User][mail]") + "="
                        + HttpUtility.UrlEncode(username)
                        + "+&" + HttpUtility.UrlEncode("data[User][password]") + "="
                        + HttpUtility.UrlEncode(password)
                        + "+";

                byte[] postParams = Encoding.UTF8.GetBytes(postString);

                httpRequest.ContentType = "application/x-www-form-urlencoded";
                httpRequest.Method = "POST";

                httpRequest.CookieContainer = loginCookie;
                // ContentLength must match the encoded byte count before the body is written to
                // the request stream.
                httpRequest.ContentLength = postParams.Length;

                using (Stream writeStream = httpRequest.GetRequestStream())
                {
                    writeStream.Write(postParams, 0, postParams.Length);
                }

                // GetResponse throws WebException for HTTP error statuses; that goes to the catch,
                // is logged and rethrown to the caller.
                httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                if (httpResponse != null)
                {
                    // ResponseUri is the address after any redirects; its path with every slash
                    // removed becomes loginGUID, e.g. a final path /abc/ gives abc.
                    loginGUID = httpResponse.ResponseUri.LocalPath.Replace("/", "");
                    using (StreamReader responseReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        String response = responseReader.ReadToEnd();;
                        if (response.Contains("Invalid User Name/Password"))
                        {
                            throw new Exception("Login was incorrect (invalid username or password)");
                        }
                    }
                }
            }
            catch (Exception x)
            {
                log4.Error("Bitdefender loginFuncs", x);
                // Rethrown so getBitdefenderCloudHealth marks the login as failed and skips the
                // other sections.
                throw x;
            }
            finally
            {
                // The response is closed in every case; errors from closing are ignored so they
                // cannot replace the exception already being thrown.
                try
                {
                    if (httpResponse != null)
                    {
                        httpResponse.Close();
                        httpResponse = null;
                    }
                }
                catch (Exception x)
                {
                }

            }
        }

        /// <summary>
        /// Requests the logout path under the session segment with the shared cookies. The response
        /// is only closed, never read, and any exception makes the method return quietly.
        /// </summary>
        private void doLogOff()
        {
            HttpWebResponse httpResponse = null;
            try
            {
                // Kreiert einen Cookie, damit der Login-Vorgang auch authentifiziert wird
                if (loginCookie == null)
                {
                    loginCookie = new CookieContainer();
                }

                HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(BASE_URI + loginGUID + "/" + LOGOFF_URI);

                httpRequest.CookieContainer = loginCookie;

                httpResponse = (HttpWebResponse)httpRequest.GetResponse();
            }
            catch (Exception x)
            {
                return;
            }
            finally
            {
                try
                {
                    if (httpResponse != null)
                    {
                        httpResponse.Close();
                        httpResponse = null;
                    }
                }
                catch (Exception x)
                {
                }
            }
        }

        /// <summary>
        /// Pulls the visible link text out of an HTML anchor. It cuts from the first &lt;a href= to
        /// the end, keeps what follows the first &gt; and removes &lt;/a&gt;, which gives HOSTNAME
        /// for the sample below. Input without &lt;a href= makes IndexOf return -1 and Substring
        /// throw, which the caller's catch handles.
        /// </summary>
        private String getNameFromHTMLName(String raw)
        {
            //<a href=/computers/view/0623165ada83e9b500000000 style="color:#017CC0;">HOSTNAME</a>
            String t = raw.Substring(raw.IndexOf("<a href="));
            String name = t.Substring(t.IndexOf(">") + 1).Replace("</a>", "");

            return name;
        }

        /// <summary>
        /// Fetches BASE_URI, loginGUID, a slash and the given path with the session cookies, and
        /// returns the whole body as text. Any failure, such as an HTTP error status or a network
        /// error, is logged and yields String.Empty, which every caller treats as no data.
        /// </summary>
        private String getJson(String function)
        {
            String result = String.Empty;

            HttpWebResponse httpResponse = null;

            try
            {
                HttpWebRequest hwr = (HttpWebRequest)HttpWebRequest.Create(BASE_URI + loginGUID + "/" + function);

                hwr.CookieContainer = loginCookie;

                httpResponse = (HttpWebResponse)hwr.GetResponse();

                if (httpResponse != null)
                {
                    using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        result = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception x)
            {
                log4.Error("Bitdefender, getJson", x);
                return result;
            }
            finally
            {
                try
                {
                    if (httpResponse != null)
                    {
                        httpResponse.Close();
                        httpResponse = null;
                    }
                }
                catch (Exception x)
                {
                }
            }
            return result;
        }
    }
}
