using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.ADSecurityCheckAgent
{
    /// <summary>
    /// Holds per-client state for one run. It is rebuilt on every getAlertsForTimeSpan call.
    /// </summary>
    public class Host
    {
        public string hostname;
        public string ip;

        public List<HostEvent> events = new List<HostEvent>();

        // Detection counters
        public int kerberst_count;        // Kerberos attack (wrong password) streak
        public int kerberoasting_count;   // RC4-HMAC service ticket counter
        public int adminshare_count;      // Admin share watcher counter
        public int bruteforce_count;      // Wrong password / password spray counter

        // hits per account name that does not exist in the directory, because they indicate enumeration
        public Dictionary<string, int> unknownPrincipalHits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // most recent account does not exist event
        public HostEvent lastUnknownPrincipalEvent;
        // wrong-password attempts per account, only the most attacked account matters
        public Dictionary<string, Streak> bruteforceByUser = new Dictionary<string, Streak>(StringComparer.OrdinalIgnoreCase);
        // Kerberos wrong password (4768/4772) sticky streak
        public Streak kerberosStreak = new Streak();

        // Path access counters
        public Dictionary<string, PathStats> pathStats =
            new Dictionary<string, PathStats>(StringComparer.OrdinalIgnoreCase);
    }

    public class PathStats
    {
        public string normalizedPath;
        public string originalPath;
        public string shareLocalPath;
        public string username;
        public int count;
        public DateTime lastAccessUtc;
    }

    public class HostEvent
    {
        public string id;
        public string username;
        public string ip;
        public List<string> replStrings;
        public string entrytype;

        // Workstation name from the event
        public string hostname;

        // EventLog full message
        public string message;
        public string details;

        public DateTime created;

        // Information given inside the 5145-event
        public string shareName = string.Empty;
        public string shareLocalPath = string.Empty;
        public string relativeTargetName = string.Empty;
        // Kerberos event data, TicketEncryptionType 0x17 means RC4-HMAC
        public string ticketEncryptionType = string.Empty;
        // Kerberos authentication service status, 0x0 success, anything else wrong password or username
        public string status = string.Empty;
    }

    /// <summary>
    /// Sticky counter for events that arrive in failure streaks. Tracks the count plus
    /// the time window (oldest/newest event), so alerts can be traced back in the logs.
    /// </summary>
    public class Streak
    {
        public int count;
        public DateTime first = DateTime.MinValue;
        public DateTime last = DateTime.MinValue;

        public int Add(DateTime when)
        {
            count++;
            // MinValue marks first as unset, so the first Add always sets it.
            if (first == DateTime.MinValue || when < first)
            {
                first = when;
            }
            if (when > last)
            {
                last = when;
            }
            return count;
        }

        public string Window()
        {
            if (first == DateTime.MinValue)
            {
                return "n/a";
            }
            // The end time is shown without a date, so a window that crosses midnight reads
            // ambiguously.
            return first.ToString("yyyy-MM-dd HH:mm:ss") + " - " + last.ToString("HH:mm:ss");
        }
    }

    public class ShareData
    {
        public string username;
        public string shareName = string.Empty;
        public string shareLocalPath = string.Empty;
        public string relativeTargetName = string.Empty;
    }
}
