using log4net;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Linq;

namespace QuaneVex.Syslog
{
    /// <summary>
    /// Receives one UDP syslog datagram per call, parses it, and adds the result to an in-memory
    /// list that is only added to here.
    /// </summary>
    class NetworkListener
    {
        public DateTime lastCheckedDateTime { get; set; }
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetworkListener));
        /// <summary>
        /// Candidate formats for the classic "Mmm dd HH:mm:ss" header, allowing single-digit days
        /// padded with one or two spaces, one-digit seconds and fractional seconds.
        /// </summary>
        private string[] timeFormats = { "MMM dd HH:mm:ss", "MMM dd HH:mm:s", "MMM  d HH:mm:ss", "MMM d HH:mm:ss", "MMM d HH:mm:s", "MMM  d HH:mm:s", "MMM  d HH:mm:ss.fffffff", "MMM dd HH:mm:ss.fffffff"};
        /// <summary>
        /// Accepts one to three digits with no leading zero, so "&lt;0&gt;" does not match and
        /// leaves the priority text empty.
        /// </summary>
        private string prioritypattern = "(<[1-9][0-9]{0,2}>)";


        private List<SyslogMessage> totalListOfSyslogs = new List<SyslogMessage>();
        private readonly object listLock = new object();
        private int port;

        public NetworkListener(int port)
        {
            this.port = port;
        }

        /// <summary>
        /// Lock that guards the list; readers hold it while they enumerate or clear the list.
        /// </summary>
        internal object ListLock
        {
            get { return listLock; }
        }

        internal List<SyslogMessage> TotalListOfSyslogs { 
            get
            {
                // All access to the list shares one lock object.
                lock(listLock)
                    return totalListOfSyslogs;
            }
            set 
            {
                lock(listLock)
                    totalListOfSyslogs = value;
            }
        }

        /// <summary>
        /// Wartet auf einkommende Daten, erwartet wird ein String
        /// </summary>
        /// <param name="listener">Der UDPClient welcher auf dem definierten Port 
        /// lauscht</param>
        public void listenForData(UdpClient listener)
        {
            string tmpMessage = string.Empty;
            string tmpPriority = string.Empty;
            DateTime tmpDateTime = DateTime.MinValue;
            string tmpSource = string.Empty;
            string rawSyslog = string.Empty;

            byte[] data;
            IPEndPoint groupEP = null;

            try
            {
                groupEP = new IPEndPoint(IPAddress.Any, port);
                data = listener.Receive(ref groupEP);
                // The datagram is decoded as ASCII, so any byte above 127 becomes '?'.
                rawSyslog = Encoding.ASCII.GetString(data, 0, data.Length);
            }
            catch (System.Threading.ThreadAbortException e)
            {
                log4.Debug("Thread abort exception occured, continue", e);
                return;
            }
            catch (Exception e)
            {
                log4.Debug("Error while listen for data at port: " + port, e);
                // Receive failures are rethrown to the caller, while parse failures below are
                // handled by the fallback parser.
                throw e;
            }
            int maxCharOfHeadBeforeMessage = 16;
            string HeaderAndTime = string.Empty;
            string messageRaw = string.Empty;
            try
            {
                string syslogMessageCleared = stringClearing(rawSyslog);
                Regex rex_priority = new Regex(this.prioritypattern);
                tmpPriority = rex_priority.Match(syslogMessageCleared).Value.Replace("<", "").Replace(">", "");            //Match aus Priority
                // When there is no '>', IndexOf returns -1, the Remove becomes a no-op and the
                // text is kept whole.
                syslogMessageCleared = syslogMessageCleared.Remove(0, syslogMessageCleared.IndexOf('>') + 1);               //Priority raus wenn vorhanden

                // A first word of up to three characters is taken as a month name, for example
                // "Oct" in "Oct 11 22:14:15 host app: text". Anything longer, such as an ISO
                // timestamp, goes to the single-token branch.
                if (syslogMessageCleared.Substring(0, syslogMessageCleared.IndexOf(' ')).Count() <= 3)        //Count, um wenns ein Evil-Timedate-Format ist, Prozessierung komplett unterschiedlich auszuführen
                {
                    //Datum und Zeit werden erkannt falls "Leerzeichen:" vorhanden ist, wird überlesen
                    syslogMessageCleared = syslogMessageCleared.TrimStart((char[])null);
                    var intOfColon = syslogMessageCleared.IndexOf(':');
                    // The header runs up to the first space after the first colon, so "Oct 11
                    // 22:14:15 host" yields "Oct 11 22:14:15". A message with no colon throws here
                    // and goes to the fallback parser.
                    HeaderAndTime = syslogMessageCleared.Substring(0, syslogMessageCleared.IndexOf(' ', intOfColon)); ;

                    try
                    {
                        if (!DateTime.TryParseExact(HeaderAndTime, timeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out tmpDateTime)
                            && !DateTime.TryParseExact(HeaderAndTime, timeFormats, CultureInfo.InstalledUICulture, DateTimeStyles.AllowWhiteSpaces, out tmpDateTime))
                        {
                            // When neither exact parse works, a general parse is tried; if that
                            // also fails, the catch below stamps the current time and marks the
                            // text.
                            tmpDateTime = DateTime.Parse(HeaderAndTime).ToUniversalTime();
                        }
                    }
                    catch (Exception parseEx)
                    {
                        log4.Debug("Date parsing not possible here: |" + syslogMessageCleared + "|");
                        log4.Debug("Using fallback. " + parseEx.Message, parseEx);
                        tmpDateTime = DateTime.Now;
                        StringBuilder tempSB = new StringBuilder(syslogMessageCleared);
                        tempSB.Append("||DATE SET BY QUANEVEX||");
                        syslogMessageCleared = tempSB.ToString();
                    }
                }
                else
                {
                	HeaderAndTime = syslogMessageCleared.Substring(0, syslogMessageCleared.IndexOf(' '));
                
	                try
	                {
	                    tmpDateTime = DateTime.Parse(HeaderAndTime).ToUniversalTime();
	                }
	                catch (Exception parseEx)
	                {
	                    log4.Debug("Date parsing not possible here: |" + syslogMessageCleared + "|");
	                    log4.Debug("Using fallback. " + parseEx.Message, parseEx);
	                    tmpDateTime = DateTime.Now;
	                }
                }
                
                // The recognised date header is cut, whatever its length.
                messageRaw = syslogMessageCleared.Remove(0, HeaderAndTime.Length);        //Leerzeichen Prio-Date-Header entfernen
                messageRaw = messageRaw.TrimStart((char[])null);                                    //Charlsten Löschen um Rest zu behalten

                //Wann ist dann die Identification und wann ist das die Message?
                if (messageRaw.Contains(":"))
                {
                    // A colon before the first space means the first word is a tag such as "app:";
                    // otherwise the first space-delimited word is taken as the source.
                    if (messageRaw.IndexOf(":") <
                        messageRaw
                            .IndexOf(
                                " ")) //Wann ist ein Identification und wann gehört zur Message? Bei mehreren ":", welches zuerst? Sobald bedingung verletz => wird zu Message
                    {
                        //Wenn ein Name vorhanden
                        tmpSource = messageRaw.Substring(0, messageRaw.IndexOf(":"));
                        messageRaw = messageRaw.Remove(0, messageRaw.IndexOf(":") + 1).Trim();
                    }
                    else
                    {
                        //Wenn kein Name vorhanden
                        tmpSource = messageRaw.Substring(0, messageRaw.IndexOf(" "));
                        messageRaw = messageRaw.Remove(0, messageRaw.IndexOf(" ") + 1)
                            .Trim(); //Identification im nächsten Schritt entfernen
                    }
                }
                else
                {
                    tmpSource = messageRaw.Substring(0, messageRaw.IndexOf(" "));      //Wenn kein Name vorhanden
                    messageRaw = messageRaw.Remove(0, messageRaw.IndexOf(" ") + 1).Trim();         //Identification im nächsten Schritt entfernen
                }
                // int.Parse throws when no priority was matched, which sends the datagram to the
                // fallback parser.
                SyslogMessage parsedMessage = new SyslogMessage(messageRaw, int.Parse(tmpPriority), tmpDateTime, groupEP.ToString(), tmpSource, rawSyslog);
                lock (listLock)
                    totalListOfSyslogs.Add(parsedMessage);

            }
            catch (Exception e)
            {
                log4.Debug("Error while parsing: ", e);
                log4.Debug("Faulty line is:" + rawSyslog + "|||||||||");
                try
                {
                    SyslogMessage fallbackMessage = new SyslogMessage(data, groupEP.ToString());
                    lock (listLock)
                        totalListOfSyslogs.Add(fallbackMessage);
                }
                catch (Exception fallbackEx)
                {
                    //last resort
                    log4.Debug("Fallback failed:" + rawSyslog + "|||||||||", fallbackEx);
                }
            }
        }

        /// <summary>
        /// Filtert einen String von falschen Zeichen
        /// Sehr schlecht und generic. Aber solange sie keine PHP-Tutorials posten ist es gut :)
        /// Ausserdem "funktionierts"
        /// </summary>
        /// <param name="dirtyString">"Schmutziger" String</param>
        /// <returns>"Sauberer" String :)</returns>
        private string stringClearing(string dirtyString)
        {
            //Syslog macht manchmal falsche Syslogs, die müssen wir bereinigen
            string tmpCleanString = dirtyString;

            // Only leading whitespace is trimmed; quotes become '_' and NUL characters are
            // removed.
            tmpCleanString = tmpCleanString.TrimStart((char[])null);

            tmpCleanString = tmpCleanString.Replace('"' 
                , '_');
            tmpCleanString = tmpCleanString.Replace("'", "_");
            tmpCleanString = tmpCleanString.Replace("\0", "");
            int index = tmpCleanString.IndexOf('>');
            // Removes one space right after the priority, so "<13> Oct" becomes "<13>Oct". With no
            // '>', index is -1 and this checks the first character instead; a string ending in '>'
            // throws IndexOutOfRange.
            if (tmpCleanString[index + 1] == ' ')
                tmpCleanString = tmpCleanString.Remove(index + 1, 1);

            return tmpCleanString;
        }
    }
}
