/*
 * Reads recent Security log entries for a fixed set of event ids and turns each into a HostEvent,
 * filled from its XML with insertion-string fallbacks. It groups the events per client and runs
 * Kerberos, Kerberoasting, brute-force and admin-share checks on each event as it is inserted. The
 * constructor runs auditpol so the audited events are written at all. getAlertsForTimeSpan is the
 * public entry: each call resets hosts and alerts, applies the caller's thresholds, inserts events
 * in the order the helper returns them, then runs the user enumeration check over the finished
 * host set. Detections keep running counters on Host objects and hand alerts to InsertAlert, which
 * merges repeats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using QuaneVex.Agents.Helpers.EventLog;
using EventLog = QuaneVex.Agents.Helpers.EventLog.EventLog;
using log4net;

namespace QuaneVex.Agents.ADSecurityCheckAgent
{
    public class AlertManager
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ADSecurityCheckAgent));

        /// <summary>
        /// Path fragments matched case-insensitively as substrings of a 5145 relative target path.
        /// The list is static, so SetWatchNetworkPaths merges caller directories into one list
        /// shared by every instance, and merged entries stay for later calls.
        /// </summary>
        public static List<string> watch_network_share_paths = new List<string>
        {
            @"Users\",
            @"Windows\Boot\",
            @"Windows\Start Menu\Programs\Startup",
            @"ProgramData\Microsoft\Windows\Start Menu\Programs\Startup",
            @"ProgramData\MySQL\",
            @"Windows\System32\"      
        };

        /// <summary>
        /// Each entry is run once per AlertManager construction through Cmd and enables success
        /// and/or failure auditing for the subcategory named in its trailing comment.
        /// </summary>
        public static List<string> auditpolCommands = new List<string>
        {
            "auditpol /set /subcategory:\"{0CCE9240-69AE-11D9-BED3-505054503030}\" /success:enable /failure:enable", // Logon
            "auditpol /set /subcategory:\"{0CCE9242-69AE-11D9-BED3-505054503030}\" /success:enable /failure:enable", // Kerberos Service Ticket Operations
            "auditpol /set /subcategory:\"{0CCE9241-69AE-11D9-BED3-505054503030}\" /failure:enable",                 // Kerberos Authentication Service
            "auditpol /set /subcategory:\"{0CCE923F-69AE-11D9-BED3-505054503030}\" /success:enable /failure:enable", // User Account Management
            "auditpol /set /subcategory:\"{0CCE9244-69AE-11D9-BED3-505054503030}\" /success:enable /failure:enable"  // File Share
        };

        /// <summary>
        /// Key is the client IP, else the workstation name, else "user:" plus the account name,
        /// compared ignoring case; rebuilt on every getAlertsForTimeSpan call.
        /// </summary>
        private Dictionary<String, Host> hostsByIp = new Dictionary<string, Host>(StringComparer.OrdinalIgnoreCase);
        private List<Alert> alerts = new List<Alert>();

        /// <summary>
        /// Passed to the log helper as the id filter, so only these event codes reach InsertEvent.
        /// </summary>
        private List<int> capture_event_list = new List<int>()
        {
            4768, 4769, 4738, 5145, 4771, 4772
        };

        private Dictionary<string, string> hostnameCache = new Dictionary<string, string>();

        // Kerberos attack: failed Kerberos authentications (4768/4772) with wrong password
        // or without status, counted as a streak per host.
        private int kerberos_attack_threshold = 20;
        // Kerberoasting: high rate of RC4-HMAC (0x17) service ticket requests
        private int kerberoasting_threshold = 20;
        // Password spraying: repeated wrong-password (0x18) attempts from one host
        private int bruteforce_user_threshold = 50;
        // Admin network share access
        private int admin_networkshare_threshold = 10;

        /// <summary>
        /// Compared through IsStatus, so both "24" and the hex form "0x18" found in 4768/4771
        /// Status match.
        /// </summary>
        private const int KDC_ERR_PREAUTH_FAILED = 24; // Wrong password
        private const int KDC_ERR_C_PRINCIPAL_UNKNOWN = 6; // Account does not exist (user enumeration probe)

        private const string KERB_REASON_BADPW = "There are lot of failed authentications for this host.";
        private const string EVIDENCE_HINT = "The Security event log may already have overwritten these events.";

        private const string KERB_REASON_ENUM = "This client requested tickets for many accounts that do not exist in the directory. That is the typical signature of a user enumeration attack.";

        // An attacker enumerating accounts asks for tickets for many random/guessed account
        // names, each usually only a couple of times. Many distinct non-existing accounts,
        // each requested only a few times, are suspicious.
        private const int ENUM_MAX_REPEATS_PER_ACCOUNT = 3; // failed requests for one account
        /// <summary>
        /// The effective minimum is raised further by EnumerationThreshold when the Kerberos attack
        /// threshold is larger.
        /// </summary>
        private const int ENUM_MIN_ACCOUNTS = 35; // distinct accounts threshold

        /// <summary>
        /// Runs every auditpol command in list order; Cmd waits for each process to exit, so
        /// construction blocks until all of them have finished.
        /// </summary>
        public AlertManager()
        {
            foreach (var command in auditpolCommands)
            {
                Cmd(command);
                if (log4.IsDebugEnabled)
                {
                    log4.Debug("Executed auditpol command: " + command);
                }
            }
        }

        #region Public Entry Point

        /// <summary>
        /// interval is in minutes and sets how far back events are fetched; the four thresholds
        /// replace the defaults for this call and later ones. Each detection fires when its counter
        /// exceeds its threshold, e.g. threshBruteforce 50 means the 51st wrong-password failure
        /// for one account.
        /// </summary>
        public List<Alert> getAlertsForTimeSpan(List<string> protectedDirs, int threshBruteforce, int threshAdminShare, int threshKerberosAttack, int threshKerberoasting, int interval)
        {
            //  Clear old State
            alerts = new List<Alert>();   // All generated alerts
            // Host state is rebuilt per call so every counter measures only events of this window;
            // alerts is a fresh list, so a list returned earlier is not changed by later calls.
            hostsByIp = new Dictionary<string, Host>(StringComparer.OrdinalIgnoreCase);

            kerberos_attack_threshold = threshKerberosAttack;
            kerberoasting_threshold = threshKerberoasting;
            admin_networkshare_threshold = threshAdminShare;
            bruteforce_user_threshold = threshBruteforce;

            //      Prepare path filters
            SetWatchNetworkPaths(protectedDirs);

            //      Load events using reusable EventLog helper

            var entryLevels = new List<EventLevel>
            {
                EventLevel.Success,
                EventLevel.Information,
                EventLevel.FailureAudit,
                EventLevel.Warning,
                EventLevel.Error,
                EventLevel.Critical
            };

            // Time the helper fetch
            var sw = new Stopwatch();
            sw.Start();
            // Asks the helper for Security log entries within the last interval minutes, limited
            // to the levels above and the ids in capture_event_list; the order of the returned
            // events is the order the streak counters see them.
            var events = EventLog.getEventEntries("Security", string.Empty, TimeSpan.FromMinutes(interval), entryLevels, capture_event_list);
            sw.Stop();
            if (log4.IsDebugEnabled)
            {
                log4.Debug(string.Format("Helpers fetch: {0} events in {1:F1}s", events.Count, sw.Elapsed.TotalSeconds));
            }
            if (log4.IsDebugEnabled)
            {
                log4.Debug("cached hostnameCount: " + hostnameCache.Count.ToString());
            }

            //      Convert helper EventData → agent HostEvent
            //      Also extract username, workstation name, IP, etc.
            foreach (var e in events)
            {
                var time_generated = e.EventWritten;
                var message = e.FullMsg;

                // The full message is stored both as message and details; id is the event code as
                // a decimal string, which every detection compares against.
                HostEvent h = new HostEvent();
                h.id = e.EventCode.ToString();
                h.replStrings = e.InsertionStrings;
                h.entrytype = e.EventLevelState.ToString();
                h.message = message;
                h.details = message;
                h.created = time_generated;

                AlertOwnerData aod = null;
                // On any parse failure aod ends up null, and the event keeps only what the
                // insertion-string fallbacks below can supply.
                try
                {
                    // XML parsing grabs: username, hostname, ip, share data, ticket encryption type, status
                    aod = getHackEntryFromNewEventLogXML(e.XmlData);
                }
                catch
                {
                    aod = null;
                }

                // Copy extracted metadata
                if (aod != null)
                {
                    // Prefer IP address; hostname is used when usable (WorkstationName may be a MAC address, like xx:xx:xx:xx:xx:xx)
                    if (!string.IsNullOrEmpty(aod.ipAddress))
                    {
                        // Fields are only overwritten with non-empty values, so an IpAddress of
                        // "-" (skipped by the parser) leaves ip empty and InsertEvent falls back
                        // to the workstation name.
                        h.ip = aod.ipAddress;
                    }
                    if (!string.IsNullOrEmpty(aod.hostname))
                    {
                        h.hostname = aod.hostname;
                    }
                    h.username = aod.username;
                    h.relativeTargetName = aod.relativeTargetName;
                    h.shareLocalPath = aod.shareLocalPath;
                    h.shareName = aod.shareName;

                    h.ticketEncryptionType = aod.ticketEncryptionType;
                    h.status = aod.status;
                }

                // Fallbacks from raw insertion strings
                if (h.id == "5145")
                {
                    // Positions 7 and 9 are the same ones AdminNetworkShareDetection falls back
                    // on, so the XML value wins when present and the raw string otherwise.
                    if (string.IsNullOrEmpty(h.shareName) && h.replStrings.Count > 7)
                    {
                        h.shareName = h.replStrings[7];
                    }
                    if (string.IsNullOrEmpty(h.relativeTargetName) && h.replStrings.Count > 9)
                    {
                        h.relativeTargetName = h.replStrings[9];
                    }
                }
                // 4771: Status
                if (h.id == "4771" && string.IsNullOrEmpty(h.status) && h.replStrings != null && h.replStrings.Count > 4)
                {
                    // Position 4 is the same fallback BruteForceUserDetection uses for 4771 when
                    // status is still empty.
                    h.status = h.replStrings[4];
                }
                // 4768: Status
                if (h.id == "4768" && string.IsNullOrEmpty(h.status) && h.replStrings != null && h.replStrings.Count > 5)
                {
                    // Filled so KerberosAttackDetection can tell wrong password, unknown account
                    // and missing status apart for 4768.
                    h.status = h.replStrings[5];
                }
                // 4769: TicketEncryptionType
                if (h.id == "4769" && string.IsNullOrEmpty(h.ticketEncryptionType) && h.replStrings.Count > 5)
                {
                    // Filled so KerberoastingDetection can compare the encryption type even when
                    // the XML lacked it.
                    h.ticketEncryptionType = h.replStrings[5];
                }

                //  Now insert event into Host structure + run detections
                InsertEvent(h);
            }

            // User enumeration is evaluated per host once all events are inserted.
            EvaluateEnumeration();

            // The final block only logs; it changes no state and the returned list is already
            // complete.
            if (log4.IsDebugEnabled)
            {
                log4.Debug("cached hostnameCount: " + hostnameCache.Count.ToString());
            }

            //      Debug summary
            if (log4.IsDebugEnabled)
            {
                log4.Debug("AD Security, window " + interval.ToString() + " min, "
                    + events.Count.ToString() + " events, " + hostsByIp.Count.ToString() + " hosts, thresholds brute/kerbAtt/kerbRoast/share: "
                    + bruteforce_user_threshold.ToString() + "/" + kerberos_attack_threshold.ToString()
                    + "/" + kerberoasting_threshold.ToString() + "/" + admin_networkshare_threshold.ToString());
                // Only hosts with at least one non-zero counter or unknown-account entry are
                // logged, with the Kerberos streak window as first and last event time.
                foreach (var kvp in hostsByIp)
                {
                    var h = kvp.Value;
                    if (h.bruteforce_count != 0 || h.kerberst_count != 0 || h.kerberoasting_count != 0
                        || h.adminshare_count != 0 || h.unknownPrincipalHits.Count != 0)
                    {
                        log4.Debug("AD Security, host " + kvp.Key + " brute: " + h.bruteforce_count.ToString()
                            + ", kerbAttack: " + h.kerberst_count.ToString() + " (" + h.kerberosStreak.Window() + ")"
                            + ", kerbRoast: " + h.kerberoasting_count.ToString()
                            + ", adminShare: " + h.adminshare_count.ToString()
                            + ", unknownAccounts: " + h.unknownPrincipalHits.Count.ToString());
                    }
                }
                
            }

            // Contains merged alerts from per-event detections plus any enumeration alerts added
            // after all events were inserted.
            return alerts;
        }
        #endregion
        #region Event Insertion + Per-Host Logic

        private void InsertEvent(HostEvent ev)
        {
            // choose an identifier: prefer ip, then hostname, then username
            string host_id = ev.ip;
            if (string.IsNullOrEmpty(host_id))
            {
                host_id = ev.hostname;
            }

            if (string.IsNullOrEmpty(host_id))
            {
                if (string.IsNullOrEmpty(ev.username))
                {
                    if (log4.IsDebugEnabled)
                    {
                        log4.Debug("AD Security, event without host identity skipped, id: " + ev.id);
                    }
                    return;
                }
                host_id = "user:" + ev.username;
            }

            Host host;
            if (!hostsByIp.TryGetValue(host_id, out host))
            {
                // hostname and ip are taken from the first event for this key and are not updated
                // by later events, so alerts report this IP even when a later event carries
                // another.
                host = new Host
                {
                    hostname = ev.hostname,
                    ip = ev.ip
                };
                hostsByIp[host_id] = host;
            }

            host.events.Add(ev);
            // Detections run as each event arrives, so every threshold is compared with the
            // running count at that point in the batch.
            CheckDetectionsIncremental(host, ev);
        }

        /// <summary>
        /// Deduplicates by hostname and type, or by IP and type when the hostname is empty, not by
        /// host key. Two IPs that report the same
        /// workstation name share one alert, and the later event overwrites its fields. The host
        /// argument is not used.
        /// </summary>
        private void InsertAlert(Host host, Alert insert_alert)
        {
            int i = alerts.FindIndex(a => a.hostname == insert_alert.hostname && a.type == insert_alert.type
                && (!string.IsNullOrEmpty(insert_alert.hostname) || a.ip == insert_alert.ip));
            // The merged alert keeps its list position and type; all other fields take the newer
            // event's values, so details always shows the latest evidence.
            if (i >= 0)
            {
                alerts[i].details = insert_alert.details;
                alerts[i].last_event = insert_alert.last_event;
                alerts[i].event_id = insert_alert.event_id;
                alerts[i].created = insert_alert.created;
                alerts[i].name = insert_alert.name;
                alerts[i].ip = insert_alert.ip;
                alerts[i].hostname = insert_alert.hostname;
            }
            else
            {
                alerts.Add(insert_alert);
            }
        }

        /// <summary>
        /// The four checks are independent, so one event can raise or refresh several alerts; each
        /// alert takes its IP from the host and its workstation name from the event.
        /// </summary>
        private void CheckDetectionsIncremental(Host host, HostEvent ev)
        {
            // Kerberos attack
            string kerberosReason;
            if (KerberosAttackDetection(ev, host, out kerberosReason))
            {
                // The wrong password reason is replaced by the streak evidence with count and time window.
                string kerberosEvidence = (kerberosReason == KERB_REASON_BADPW)
                    ? KerberosEvidence(host)
                    : kerberosReason;
                Alert alert_kerb = new Alert(
                    "KerberosAttackDetection",
                    host.ip,
                    ev.hostname,
                    ev,
                    ev.id,
                    kerberosEvidence,
                    "KerberosAttackDetection",
                    ev.created
                );
                InsertAlert(host, alert_kerb);
            }
            // Kerberoasting
            if (KerberoastingDetection(ev, ref host.kerberoasting_count))
            {
                Alert alert_kerbroast = new Alert(
                    "KerberoastingDetection",
                    host.ip,
                    ev.hostname,
                    ev,
                    ev.id,
                    "The old RC4-HMAC Encryption is used. That can be easily cracked. Default suite for operating systems before Windows Server 2008 and Windows Vista.",
                    "KerberoastingDetection",
                    ev.created
                );
                InsertAlert(host, alert_kerbroast);
            }

            // Brute Force
            if (BruteForceUserDetection(ev, host))
            {
                Alert alert_bruteforce = new Alert(
                    "BruteForceUserDetection",
                    host.ip,
                    ev.hostname,
                    ev,
                    ev.id,
                    BruteForceEvidence(host),
                    "BruteForceUserDetection",
                    ev.created
                );
                InsertAlert(host, alert_bruteforce);
            }

            // Admin share access
            if (AdminNetworkShareDetection(ev, host))
            {
                // Up to five watched paths for this host, most hits first; ties go to the path
                // touched latest by the agent clock.
                var top = host.pathStats.Values
                    .OrderByDescending(p => p.count)
                    .ThenByDescending(p => p.lastAccessUtc)
                    .Take(5)
                    .ToList();

                // Each path becomes one line naming the last user, the share's local path and the
                // last raw relative path seen for it.
                var sb = string.Join(
                    Environment.NewLine,
                    top.Select(p =>
                        $"{p.username} accessed {p.shareLocalPath} --> {p.originalPath} (hits: {p.count})"
                    )
                );
                Alert alert_networkshare = new Alert(
                    "AdminNetworkShareDetection",
                    host.ip,
                    ev.hostname,
                    ev,
                    ev.id,
                    sb,
                    "AdminNetworkShareDetection",
                    ev.created
                );
                InsertAlert(host, alert_networkshare);
            }
        }

        #endregion Event Insertion + Per-Host Logic

        #region XML Metadata Extraction

        /// <summary>
        /// Extracts username, workstation name (hostname), IP, share data, ticket encryption type and status.
        /// </summary>
        private AlertOwnerData
            getHackEntryFromNewEventLogXML(string xml)
        {
            // Starts with empty strings so fields missing from the XML stay empty rather than
            // null.
            AlertOwnerData aod = new AlertOwnerData();
            try
            {
                XmlDocument d = new XmlDocument();
                d.LoadXml(xml);

                // Expects an Event root with an EventData child whose children carry a Name
                // attribute; a missing element or attribute throws and is handled by the catch
                // below.
                foreach (XmlNode n in d["Event"]["EventData"].ChildNodes)
                {
                    // Nodes are read in document order and later matches overwrite earlier ones,
                    // e.g. a non-empty TargetUserName replaces SubjectUserName, and ClientAddress
                    // or WorkstationName, whichever non-empty one comes last, sets hostname.
                    switch (n.Attributes["Name"].InnerText)
                    {
                        case "SubjectUserName":
                        case "Account Name":
                        case "UserID":
                        case "UserPrincipalName":
                            aod.username = n.InnerText;
                            break;
                        case "WorkstationName":
                        case "ClientAddress":
                            // WorkstationName is often a MAC address, kept only as fallback
                            if (!(n.InnerText == ""))
                            {
                                aod.hostname = n.InnerText;
                            }
                            break;
                        case "IpAddress":
                            // "-" is what the log writes when no address is known; skipping it
                            // keeps ipAddress empty so callers can fall back to the hostname.
                            if (n.InnerText != "-")
                            {
                                aod.ipAddress = n.InnerText;
                            }
                            break;
                        case "TargetUserName": // eg 4624 user name
                            if (!(n.InnerText == "" || n.InnerText == "-"))
                            {
                                aod.username = n.InnerText;
                            }
                            break;
                        case "ShareName":
                            aod.shareName = n.InnerText;
                            break;
                        case "ShareLocalPath":
                            aod.shareLocalPath = n.InnerText;
                            break;

                        case "TicketEncryptionType":
                            aod.ticketEncryptionType = n.InnerText;
                            break;

                        case "Status":
                            aod.status = n.InnerText;
                            break;

                        case "RelativeTargetName":
                            aod.relativeTargetName = n.InnerText;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Logged only at debug level; returning null tells getAlertsForTimeSpan to rely on
                // insertion strings alone.
                log4.Debug("AD Security, alert manager, xml event parsing failed", e);
                aod = null;
            }

            return aod;
        }

        #endregion XML Metadata Extraction

        #region Evaluation helpers

        /// <summary>
        /// entrytype comes from the helper's level enum name, so both audit-failure spellings are
        /// accepted, ignoring case.
        /// </summary>
        private static bool IsFailureAudit(string entrytype)
        {
            return string.Equals(entrytype, "SecurityAuditFailure", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entrytype, "FailureAudit", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSuccessAudit(string entrytype)
        {
            // Also accepts "Success", one of the level names requested in getAlertsForTimeSpan.
            return string.Equals(entrytype, "SecurityAuditSuccess", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entrytype, "SuccessAudit", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entrytype, "Success", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Status/ticket encryption codes travel as hex strings in 4768/4771/4769 ("0x18"),
        /// decimal in other places. Accept both for comparing against the given code.
        /// </summary>
        private static bool IsStatus(string status, int expected)
        {
            // Empty or null never matches, so callers test for a missing status separately.
            if (string.IsNullOrEmpty(status))
            {
                return false;
            }
            status = status.Trim();
            int value;
            if (status.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                // "0x18" becomes "18", parsed as hex to 24, matching KDC_ERR_PREAUTH_FAILED; "0x"
                // alone or "0xZZ" fails to parse and returns false.
                if (!int.TryParse(status.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out value))
                {
                    return false;
                }
            }
            else if (!int.TryParse(status, out value))
            {
                // Without a prefix the value is read as decimal, so "24" also matches while "18"
                // does not.
                return false;
            }
            return value == expected;
        }

        private string KerberosEvidence(Host host)
        {
            // E.g. "This host produced 21 failed Kerberos authentications (wrong password) between
            // 2024-01-01 10:01:00 - 10:05:00, threshold is 20." followed by the log hint.
            return "This host produced " + host.kerberosStreak.count.ToString()
                + " failed Kerberos authentications (wrong password) between "
                + host.kerberosStreak.Window() + ", threshold is " + kerberos_attack_threshold.ToString()
                + ". " + EVIDENCE_HINT;
        }

        #endregion Evaluation helpers

        #region Detection Logic

        /// <summary>
        /// Kerberos attack: failed 4768/4772 authentications with wrong password (0x18) or
        /// without status are counted as a streak per host.
        /// Requests for non-existing accounts (0x6) are collected for the user enumeration
        /// evaluation in EvaluateEnumeration.
        /// </summary>
        private bool KerberosAttackDetection(HostEvent host_event, Host host, out string reason)
        {
            // The reason is set before any check, so it holds even on the false paths.
            reason = KERB_REASON_BADPW;
            // Success audits never count, so a 4768 with status 0x0 is ignored here.
            if (!IsFailureAudit(host_event.entrytype))
            {
                return false;
            }

            if (host_event.id == "4768" || host_event.id == "4772")
            {
                if (IsStatus(host_event.status, KDC_ERR_PREAUTH_FAILED))
                {
                    // Streak.Add returns the new count and widens the time window; the check is
                    // true on the 21st event with threshold 20 and on every later one, each
                    // refreshing the same merged alert.
                    host.kerberst_count = host.kerberosStreak.Add(host_event.created);
                    return host.kerberst_count > kerberos_attack_threshold;
                }
                // Unknown-account failures do not feed the streak; they are only tallied per
                // account name for EvaluateEnumeration.
                if (IsStatus(host_event.status, KDC_ERR_C_PRINCIPAL_UNKNOWN))
                {
                    // Probe account, evaluated by EvaluateEnumeration once the batch is complete.
                    if (!string.IsNullOrEmpty(host_event.username))
                    {
                        int hits;
                        // TryGetValue leaves hits at 0 when the name is new, so the first request
                        // records 1.
                        host.unknownPrincipalHits.TryGetValue(host_event.username, out hits);
                        host.unknownPrincipalHits[host_event.username] = hits + 1;
                        host.lastUnknownPrincipalEvent = host_event;
                    }
                    return false;
                }
                // A failure audit with no status is counted like a wrong password; any other
                // status value, e.g. a decimal one that is not 24 or 6, returns false.
                if (string.IsNullOrEmpty(host_event.status))
                {
                    // No status in the render: assume a failed authentication.
                    host.kerberst_count = host.kerberosStreak.Add(host_event.created);
                    return host.kerberst_count > kerberos_attack_threshold;
                }
            }
            return false;
        }

        /// <summary>
        /// E.g. a Kerberos threshold of 20 gives max(35, 20) = 35, and 50 gives 50.
        /// </summary>
        private int EnumerationThreshold()
        {
            return Math.Max(ENUM_MIN_ACCOUNTS, kerberos_attack_threshold);
        }

        /// <summary>
        /// Runs once after all events of the window are inserted, because per-account counts are
        /// only final then.
        /// </summary>
        private void EvaluateEnumeration()
        {
            foreach (var kvp in hostsByIp)
            {
                var host = kvp.Value;
                if (host.unknownPrincipalHits.Count == 0)
                {
                    continue;
                }
                int failedOnce = 0;
                foreach (var hits in host.unknownPrincipalHits.Values)
                {
                    // Accounts requested more than three times do not count, e.g. hits {a:1, b:2,
                    // c:7} give 2.
                    if (hits <= ENUM_MAX_REPEATS_PER_ACCOUNT)
                    {
                        failedOnce++;
                    }
                }
                // With the default threshold, 36 or more rarely-requested unknown accounts raise
                // the alert, reported at the latest unknown-account event.
                if (failedOnce > EnumerationThreshold() && host.lastUnknownPrincipalEvent != null)
                {
                    HostEvent ev = host.lastUnknownPrincipalEvent;
                    // Uses the same type as the streak alert, so for the same workstation name it
                    // merges with it and, running last, replaces the streak evidence.
                    InsertAlert(host, new Alert(
                        "KerberosAttackDetection",
                        host.ip,
                        ev.hostname,
                        ev,
                        ev.id,
                        KERB_REASON_ENUM + " " + failedOnce.ToString()
                            + " accounts that do not exist were requested, each only a few times, threshold is "
                            + EnumerationThreshold().ToString() + ". " + EVIDENCE_HINT,
                        "KerberosAttackDetection",
                        ev.created
                    ));
                }
            }
        }

        /// <summary>
        /// Kerberoasting: the old RC4-HMAC (0x17) service ticket encryption is still used.
        /// eg from hashcat: 13100 Kerberos 5, etype 23 TGS-REP (Kerberoast) hash type
        /// </summary>
        private bool KerberoastingDetection(HostEvent host_event, ref int count)
        {
            // Only 4769 service ticket events are considered; every matching ticket counts,
            // whatever service or account it was for.
            if (host_event.id == "4769")
            {
                string encryption = host_event.ticketEncryptionType;
                if (string.IsNullOrEmpty(encryption))
                {
                    encryption = host_event.replStrings.Count > 5 ? host_event.replStrings[5] : string.Empty;
                }
                // Compared as the exact string "0x17", not through IsStatus, and only on success
                // audits.
                if (encryption == "0x17"
                    && IsSuccessAudit(host_event.entrytype))
                {
                    count++;
                    // True on every matching event once the count exceeds the threshold, e.g. from
                    // the 21st with threshold 20.
                    if (count > kerberoasting_threshold)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Password spraying / brute force: repeated Kerberos Pre-Authentication Failed (0x18).
        /// Tracked per account per host, the alert shows the burst of the most attacked account.
        /// </summary>
        private bool BruteForceUserDetection(HostEvent host_event, Host host)
        {
            // Only 4771 pre-authentication failures count here; 4768 wrong-password events are
            // handled by the Kerberos streak instead.
            if (host_event.id != "4771")
            {
                return false;
            }
            string badPw = host_event.status;
            if (string.IsNullOrEmpty(badPw))
            {
                badPw = host_event.replStrings != null && host_event.replStrings.Count > 4 ? host_event.replStrings[4] : string.Empty;
            }
            if (!IsStatus(badPw, KDC_ERR_PREAUTH_FAILED))
            {
                return false;
            }

            // Events without an account name share one streak under "?".
            string account = string.IsNullOrEmpty(host_event.username) ? "?" : host_event.username;
            Streak streak;
            if (!host.bruteforceByUser.TryGetValue(account, out streak))
            {
                streak = new Streak();
                host.bruteforceByUser[account] = streak;
            }
            // bruteforce_count holds the count of the account from this event, not a host total,
            // so the debug log shows the latest account's streak.
            host.bruteforce_count = streak.Add(host_event.created);
            // The threshold applies per account, so 30 failures each on two accounts never exceed
            // a threshold of 50.
            return streak.count > bruteforce_user_threshold;
        }

        private string BruteForceEvidence(Host host)
        {
            // Picks the streak with the highest count; on a tie the first one enumerated is kept.
            Streak busiest = null;
            string account = string.Empty;
            foreach (var kvp in host.bruteforceByUser)
            {
                if (busiest == null || kvp.Value.count > busiest.count)
                {
                    busiest = kvp.Value;
                    account = kvp.Key;
                }
            }
            if (busiest == null)
            {
                // Only reached when no account has been tracked yet for this host.
                return KERB_REASON_BADPW;
            }
            return "Account '" + account + "' had " + busiest.count.ToString()
                + " failed pre-authentications (wrong password, 4771 status 0x18) between "
                + busiest.Window() + ", threshold is " + bruteforce_user_threshold.ToString()
                + ". " + EVIDENCE_HINT;
        }


        /// <summary>
        /// Admin network share detection (5145).
        /// </summary>
        private bool AdminNetworkShareDetection(HostEvent host_event, Host host)
        {
            // Only 5145 events are considered; the XML values win and insertion strings 7 and 9
            // fill gaps.
            if (host_event.id == "5145")
            {
                string shareName = host_event.shareName;
                if (string.IsNullOrEmpty(shareName))
                {
                    shareName = host_event.replStrings.Count > 7 ? host_event.replStrings[7] : string.Empty;
                }
                string relativePath = host_event.relativeTargetName;
                if (string.IsNullOrEmpty(relativePath))
                {
                    relativePath = host_event.replStrings.Count > 9 ? host_event.replStrings[9] : string.Empty;
                }

                // Only share names containing "$" are watched, such as C$ or ADMIN$; other shares
                // never count.
                if (!string.IsNullOrEmpty(shareName) && shareName.IndexOf("$", StringComparison.Ordinal) >= 0)
                {
                    // The first matching fragment counts the event and returns, so one event adds
                    // at most one hit even if several fragments match. E.g.
                    // "Windows\System32\drivers\a.sys" matches "Windows\System32\".
                    foreach (string path in watch_network_share_paths)
                    {
                        if (!string.IsNullOrEmpty(relativePath)
                            && relativePath.IndexOf(path, StringComparison.OrdinalIgnoreCase) >= 0)
                        {

                            //Normalize the path *before* using it as the key
                            string normalized = NormalizePath(relativePath);

                            PathStats stats;
                            if (!host.pathStats.TryGetValue(normalized, out stats))
                            {
                                stats = new PathStats();
                                stats.normalizedPath = normalized;
                                host.pathStats[normalized] = stats;
                            }

                            // Count raw access hits on this path for this host
                            stats.count++;
                            // Agent clock at processing time, not the event's creation time; used
                            // for ordering in the alert text and the debug export.
                            stats.lastAccessUtc = DateTime.UtcNow;
                            stats.originalPath = relativePath;
                            stats.shareLocalPath = host_event.shareLocalPath;
                            stats.username = host_event.username;



                            // Counts hits over all watched paths of the host, so the threshold
                            // compares the host total, not one path.
                            host.adminshare_count++;

                            return host.adminshare_count > admin_networkshare_threshold;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// E.g. "\??\C:\Users\bob\" becomes "C:\Users\bob"; used as the pathStats key, which
        /// ignores case.
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            // Strip native prefix
            if (path.StartsWith(@"\??\"))
            {
                path = path.Substring(4);
            }

            // Remove trailing backslashes
            path = path.TrimEnd('\\');

            return path;
        }

        #endregion Detection Logic

        #region Misc Helpers


        private void SetWatchNetworkPaths(List<string> additionalPaths)
        {
            // A null argument adds nothing; Distinct ignoring case keeps the first spelling of
            // each path, and the result replaces the shared static list.
            watch_network_share_paths = watch_network_share_paths
                .Concat(additionalPaths ?? new List<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Runs the command through "cmd /c" without a window, writes it to the console first and
        /// waits for the process to exit before returning.
        /// </summary>
        private void Cmd(string command)
        {
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo("cmd", "/c " + command);

            Console.WriteLine(command);
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.Verb = "runas";
            process.StartInfo = startInfo;
            process.Start();
            process.WaitForExit();
        }

        #endregion misc Helpers
    }
}
