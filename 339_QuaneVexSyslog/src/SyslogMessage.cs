/*
 * Holds one syslog entry and derives facility and severity from its priority. One constructor
 * takes fields already split apart, either by the network listener or from the database. The other
 * parses raw bytes with a regular expression into an optional <PRI> prefix, an optional
 * timestamp-and-host header and the message body. When the header is missing or cannot be parsed,
 * it falls back to the current time and a DNS lookup of the sender. ToString prints every field,
 * with facility and severity shown as enumeration names, for the debug logs.
 */
using QuaneVex.Interfaces.SyslogServer;
using System;
using System.Text.RegularExpressions;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Globalization;

namespace QuaneVex.Syslog
{
    public class SyslogMessage : ISyslogMessage
    {
        /// <summary>
        /// Singleline lets MSG span line breaks. HDR matches only a three-letter month, a two-digit
        /// day, hh:mm:ss and one host token, each followed by a space.
        /// </summary>
        private readonly Regex _re = new Regex(@"
^
(?<PRI>\<\d{1,3}\>)?
(?<HDR>
  (Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)\s
  [0-3][0-9]\s
  [0-9]{2}\:[0-9]{2}\:[0-9]{2}\s
  [^ ]+?\s
)?
(?<MSG>.+)
",
       RegexOptions.Compiled |
       RegexOptions.Singleline |
       RegexOptions.IgnorePatternWhitespace);

        private string message;
        private int priority;
        private DateTime date;
        private string source;
        private string sourceName;
        private string completeSyslog;
        private int facility;
        private int severity;

        public SyslogMessage(string message, int priority, DateTime date, string source, string sourceName, string complete)
        {
            this.message = message;
            this.priority = priority;
            this.date = date;
            this.source = source;
            this.sourceName = source;
            this.completeSyslog = complete;
            this.sourceName = sourceName; // oder routername

            // Priority is facility times eight plus severity. For 134, 134 / 8 = 16.75 floors to
            // facility 16, and 134 - 128 leaves severity 6.
            double tmpFac = priority / 8d;
            this.facility = (int)Math.Floor(tmpFac);
            this.severity = priority - (this.facility * 8);
        }

        public SyslogMessage(byte[] rawData, string address)
        {
            Match m = _re.Match(Encoding.ASCII.GetString(rawData));
            // When the pattern does not match, for example on empty data, every field keeps its
            // default: message and source stay null and priority is 0.
            if (m.Success)
            {
                bool hasPRI = m.Groups["PRI"].Success;
                bool hasHDR = m.Groups["HDR"].Success;
                bool hasMSG = m.Groups["MSG"].Success;

                if (hasPRI)
                {
                    string pri = m.Groups["PRI"].Value;
                    // The angle brackets are stripped before parsing, so <13> gives 13, facility 1
                    // and severity 5.
                    this.priority = int.Parse(pri.Substring(1, pri.Length - 2));
                    this.facility = (int)Math.Floor(this.priority / 8d);
                    this.severity = this.priority % 8;
                }
                else
                {
                    // Without a PRI part, priority stays 0 while facility and severity are set to
                    // 1 and 5.
                    this.facility = 1; // User level
                    this.severity = 5; // Notice
                }

                if (hasHDR)
                {
                    string hdr = m.Groups["HDR"].Value.TrimEnd();
                    // The last space in the trimmed header separates the timestamp from the host
                    // token.
                    int sep = hdr.LastIndexOf(' ');
                    try
                    {
                        // The invariant culture is used, so the English month abbreviations
                        // parse regardless of the current culture.
                        this.date = DateTime.ParseExact(hdr.Substring(0, sep), "MMM dd HH:mm:ss", CultureInfo.InvariantCulture);
                        this.source = hdr.Substring(sep + 1);
                    }
                    catch
                    {
                        // Date formatting did not work, the source is resolved from the address instead.
                        this.date = DateTime.Now.ToLocalTime();
                        try
                        {
                            // Only SocketException is caught; when that occurs, the address string
                            // itself becomes the source.
                            IPHostEntry host = Dns.GetHostEntry(address);
                            this.source = host.HostName;
                        }
                        catch (SocketException)
                        {
                            this.source = address;
                        }
                    }
                }
                else
                {
                    this.date = DateTime.Now.ToLocalTime();
                    try
                    {
                        IPHostEntry host = Dns.GetHostEntry(address);
                        this.source = host.HostName;
                    }
                    catch (SocketException)
                    {
                        this.source = address;
                    }
                }

                // This constructor never sets sourceName or completeSyslog, so both remain null.
                this.message = m.Groups["MSG"].Value;
            }
        }

        public string Message
        {
            get 
            {
                return this.message;
            }
        }

        public int Priority
        {
            get 
            {
                return this.priority;
            }
        }

        public int Severity
        {
            get 
            {
                return this.severity;
            }
        }

        public int Facility
        {
            get 
            {
                return this.facility;
            }
        }

        public DateTime Date
        {
            get 
            {
                return this.date;
            }
        }

        public string Source
        {
            get 
            {
                return this.source;
            }
        }

        public string SourceName
        {
            get
            {
                return this.sourceName;
            }
        }

        public string CompleteSyslog
        {
            get
            {
                return this.completeSyslog;
            }
        }

        public override string ToString()
        {
            return string.Format("Entry:"
                            + Environment.NewLine + "Message: {0}"
                            + Environment.NewLine + "Priority: {1}"
                            + Environment.NewLine + "Facility: {2}"
                            + Environment.NewLine + "Severety: {3}"
                            + Environment.NewLine + "Source: {4}"
                            + Environment.NewLine + "SourceName: {5}"
                            + Environment.NewLine + "Date: {6}"
                            + Environment.NewLine + "completeSyslog: {7}"
                , this.message
                , this.priority
                , (DataTypes.SyslogServer.SyslogMessageEnumeration.facility)this.facility
                , (DataTypes.SyslogServer.SyslogMessageEnumeration.severity)this.severity
                , this.source
                , this.sourceName
                , this.date
                , this.completeSyslog);
        }
    }
}
