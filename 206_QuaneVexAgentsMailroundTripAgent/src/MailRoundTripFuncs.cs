using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using log4net;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.MailroundTripAgent
{
    /// <summary>
    /// Sends a mail with a unique subject from the mailbox to itself and waits for it to come back into the
    /// inbox: sent over SMTP (Graph sendMail for Exchange Online), fetched over IMAP, POP3, EWS (Exchange) or
    /// Graph. The round-trip time runs from sending to the newest Received hop (to finding the mail where
    /// there are no headers), both on the time servers stamp (local time minus timeDiff).
    /// </summary>
    public class MailRoundTripFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MailRoundTripAgent));
        private const string SUBJECT_PREFIX = "QuaneVex Mail round-trip ";
        private const int POLL_SECONDS = 10;
        private readonly ExchangeOnlineGraphClient graph = new ExchangeOnlineGraphClient();

        /// <summary>
        /// The mail is awaited for half the check interval (1 to 5 minutes). With deleteAfterCheck the
        /// returned mail is deleted; with deleteSpam copies in the junk folder are too. The hop check wants
        /// at least one Received hop on the returned mail. The container link is not needed here.
        /// </summary>
        public Result getMailRoundTripInfo(string senderEmail, string loginName, string loginPass, string smtpServer, string smtpUser, string smtpPass,
            string receiveServer, string protocol, bool sslEnabled, bool deleteSpam, string usedExchange, string ewsURL, string appID, string tenantID,
            bool enableHopCheck, bool disableCertValidation, IContainerLink link, bool deleteAfterCheck, TimeSpan timeDiff, string agentGuid, int interval,
            int port, Result result)
        {
            RoundtripConfig config = new RoundtripConfig(senderEmail, loginName, loginPass, smtpServer, smtpUser, smtpPass, receiveServer, protocol,
                sslEnabled, deleteSpam, usedExchange, ewsURL, appID, tenantID, !enableHopCheck, disableCertValidation);
            if (timeDiff == TimeSpan.MinValue) timeDiff = TimeSpan.Zero;
            StringBuilder message = new StringBuilder();
            message.AppendLine("Mail round-trip (" + config.UsedProtocol + ")");
            message.AppendLine("------------------------------------");
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.SECONDS);
            string subject = SUBJECT_PREFIX + agentGuid + " " + DateTime.UtcNow.Ticks;
            try
            {
                DateTime sent = DateTime.UtcNow - timeDiff;
                sendMail(config, subject, port);
                message.AppendLine("--OK: Mail sent at " + sent.ToLocalTime());

                int waitSeconds = Math.Max(60, Math.Min(300, interval * 30));
                HeaderHops hops = null;
                DateTime found = DateTime.MinValue;
                for (int waited = 0; hops == null && waited <= waitSeconds; waited += POLL_SECONDS)
                {
                    Thread.Sleep(POLL_SECONDS * 1000);
                    hops = fetchMail(config, subject, deleteAfterCheck);
                    found = DateTime.UtcNow - timeDiff;
                }
                if (hops == null)
                {
                    message.AppendLine("--ERROR: The mail did not come back within " + waitSeconds + " seconds");
                    result.State = ResultState.Error;
                    result.addValue("notReceived", new ResultValue(ResultState.Error).addValue("waited", waitSeconds));
                }
                else
                {
                    DateTime lastHop = hops.Hops.Select(h => parseHopDate(h.HopValue)).Where(d => d != DateTime.MinValue).DefaultIfEmpty(found).Max();
                    double seconds = Math.Max(0, Math.Round((lastHop - sent).TotalSeconds, 1));
                    result.MeasurementValues.setValue("roundtrip", seconds);
                    message.AppendLine("--OK: The mail came back after " + seconds + " seconds");
                    result.addValue("roundtrip", new ResultValue(ResultState.OK).addValue("seconds", seconds).addValue("hops", hops.Hops.Count));
                    foreach (HeaderHop hop in hops.Hops)
                    {
                        message.AppendLine("----Hop: " + hop.HopName + " (" + hop.HopValue + ")");
                        result.addValue("hops", new ResultValue(ResultState.Info).addValue("name", hop.HopName).addValue("date", hop.HopValue));
                    }
                    if (!config.DisablehopCheck && hops.Hops.Count == 0 && config.UsedProtocol != SupportedProtocol.EXCHANGE)
                    {
                        message.AppendLine("--WARNING: The mail shows no relayed hops");
                        result.State = ResultState.Warning;
                        result.addValue("noHops", new ResultValue(ResultState.Warning));
                    }
                }
                if (config.DeleteSpam) deleteSpamCopies(config, subject);
            }
            catch (MailRoundTripException e)
            {
                log4.Error("MailRoundtrip " + e.ErrorCase, e.OriginalEx);
                message.AppendLine("--ERROR: " + e.ErrorCase + ": " + e.OriginalEx?.Message);
                result.State = ResultState.Error;
                result.addValue("roundtripErr", new ResultValue(ResultState.Error).addValue("errorCase", e.ErrorCase.ToString()).addValue("msg", e.OriginalEx?.Message ?? string.Empty));
            }
            result.Message = message.ToString();
            return result;
        }

        private void sendMail(RoundtripConfig config, string subject, int port)
        {
            string body = "This mail checks the round trip of this mailbox; it is deleted when it comes back.";
            if (config.UsedProtocol == SupportedProtocol.EXCHANGE_ONLINE)
            {
                graph.SendMail(config, subject, body, config.SmtpEmailFrom, false);
                return;
            }
            string server = string.IsNullOrEmpty(config.SmtpServer) ? config.ExchangeServer : config.SmtpServer;
            try
            {
                using (SmtpClient smtp = new SmtpClient(server, port))
                {
                    smtp.EnableSsl = config.UseSSL;
                    smtp.Credentials = new NetworkCredential(string.IsNullOrEmpty(config.SmtpUser) ? config.MailLoginUser : config.SmtpUser,
                        string.IsNullOrEmpty(config.SmtpPass) ? config.MailLoginPass : config.SmtpPass);
                    smtp.Send(new MailMessage(config.SmtpEmailFrom, config.SmtpEmailFrom, subject, body));
                }
            }
            catch (Exception e)
            {
                throw new MailRoundTripException { ErrorCase = e is SmtpException smtpEx && smtpEx.StatusCode == SmtpStatusCode.GeneralFailure ? ErrorCase.ServerNotAvailable : ErrorCase.SMTPSendFailure, OriginalEx = e };
            }
        }

        /// <summary>The returned mail's hops when it is in the inbox (deleted with delete), else null.</summary>
        private HeaderHops fetchMail(RoundtripConfig config, string subject, bool delete)
        {
            switch (config.UsedProtocol)
            {
                case SupportedProtocol.EXCHANGE_ONLINE:
                    foreach (JToken mail in graph.GetFolderMessages(config, "inbox", "id,subject,internetMessageHeaders", 25))
                    {
                        if ((string)mail["subject"] != subject) continue;
                        string headers = string.Concat((mail["internetMessageHeaders"] ?? new JArray()).Select(h => (string)h["name"] + ": " + (string)h["value"] + "\r\n"));
                        if (delete) graph.DeleteMessage(config, (string)mail["id"]);
                        return parseHops(headers);
                    }
                    return null;
                case SupportedProtocol.EXCHANGE:
                    ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2010_SP1) { Credentials = new WebCredentials(config.MailLoginUser, config.MailLoginPass) };
                    if (!string.IsNullOrEmpty(config.ExchangeEWSUrl)) service.Url = new Uri(config.ExchangeEWSUrl);
                    else if (!string.IsNullOrEmpty(config.ExchangeServer)) service.Url = new Uri("https://" + config.ExchangeServer + "/EWS/Exchange.asmx");
                    else service.AutodiscoverUrl(config.SmtpEmailFrom);
                    foreach (Item item in service.FindItems(WellKnownFolderName.Inbox, new ItemView(50)))
                    {
                        item.Load(new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject, ItemSchema.DateTimeReceived));
                        if (item.Subject != subject) continue;
                        HeaderHops hops = new HeaderHops();
                        hops.Hops.Add(new HeaderHop { HopName = "Exchange", HopValue = item.DateTimeReceived.ToUniversalTime().ToString("R") });
                        if (delete) item.Delete(DeleteMode.SoftDelete);
                        return hops;
                    }
                    return null;
                case SupportedProtocol.POP3:
                    return pop3Fetch(config, subject, delete);
                default:
                    return imapFetch(config, subject, delete, "INBOX");
            }
        }

        private void deleteSpamCopies(RoundtripConfig config, string subject)
        {
            try
            {
                if (config.UsedProtocol == SupportedProtocol.EXCHANGE_ONLINE)
                {
                    foreach (JToken mail in graph.GetFolderMessages(config, "junkemail", "id,subject", 25).Where(m => (string)m["subject"] == subject))
                        graph.DeleteMessage(config, (string)mail["id"]);
                }
                else if (config.UsedProtocol == SupportedProtocol.IMAP || config.UsedProtocol == SupportedProtocol.OTHER)
                {
                    foreach (string folder in new[] { "Junk", "Spam", "Junk E-Mail" }) imapFetch(config, subject, true, folder);
                }
            }
            catch (Exception e)
            {
                log4.Debug("MailRoundtrip, delete spam", e);
            }
        }

        /// <summary>"host" or "host:port"; the port defaults to the protocol's (with or without TLS).</summary>
        private Stream connect(RoundtripConfig config, int plainPort, int sslPort)
        {
            string server = config.MailServer;
            int receivePort = config.UseSSL ? sslPort : plainPort;
            int colon = server.LastIndexOf(':');
            if (colon > 0 && int.TryParse(server.Substring(colon + 1), out int given)) { receivePort = given; server = server.Substring(0, colon); }
            TcpClient tcp = new TcpClient();
            try
            {
                tcp.ReceiveTimeout = tcp.SendTimeout = 30000;
                tcp.Connect(server, receivePort);
            }
            catch (SocketException e)
            {
                throw new MailRoundTripException { ErrorCase = e.SocketErrorCode == SocketError.HostNotFound ? ErrorCase.ServerNotFound : ErrorCase.ServerNotAvailable, OriginalEx = e };
            }
            if (!config.UseSSL) return tcp.GetStream();
            SslStream ssl = new SslStream(tcp.GetStream(), false, (sender, cert, chain, errors) => config.DisableCertValidation || errors == SslPolicyErrors.None);
            ssl.AuthenticateAsClient(server);
            return ssl;
        }

        private static void writeLine(Stream stream, string line)
        {
            byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
            stream.Write(data, 0, data.Length);
        }

        private static string quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>Sends one tagged IMAP command; the lines up to its tagged answer, literals ({n}) read in.</summary>
        private static List<string> imap(Stream stream, string tag, string command)
        {
            writeLine(stream, tag + " " + command);
            List<string> lines = new List<string>();
            while (true)
            {
                string line = StreamUtility.ReadLineAsAscii(stream) ?? throw new IOException("IMAP connection closed");
                Match literal = Regex.Match(line, @"\{(\d+)\}$");
                if (literal.Success)
                {
                    byte[] data = new byte[int.Parse(literal.Groups[1].Value)];
                    for (int read = 0; read < data.Length;) read += Math.Max(1, stream.Read(data, read, data.Length - read));
                    line += "\r\n" + Encoding.UTF8.GetString(data);
                }
                lines.Add(line);
                if (line.StartsWith(tag + " "))
                {
                    if (!line.StartsWith(tag + " OK")) throw new InvalidOperationException(line);
                    return lines;
                }
            }
        }

        private HeaderHops imapFetch(RoundtripConfig config, string subject, bool delete, string folder)
        {
            using (Stream stream = connect(config, 143, 993))
            {
                StreamUtility.ReadLineAsAscii(stream);
                try
                {
                    imap(stream, "a1", "LOGIN " + quote(config.MailLoginUser) + " " + quote(config.MailLoginPass));
                }
                catch (InvalidOperationException e)
                {
                    throw new MailRoundTripException { ErrorCase = ErrorCase.CredentialErr, OriginalEx = e };
                }
                try
                {
                    imap(stream, "a2", "SELECT " + quote(folder));
                }
                catch (InvalidOperationException)
                {
                    return null; // no such folder
                }
                string search = imap(stream, "a3", "UID SEARCH SUBJECT " + quote(subject)).FirstOrDefault(l => l.StartsWith("* SEARCH")) ?? "* SEARCH";
                string uid = search.Substring("* SEARCH".Length).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                HeaderHops hops = null;
                if (uid != null)
                {
                    hops = parseHops(string.Join("\r\n", imap(stream, "a4", "UID FETCH " + uid + " (BODY.PEEK[HEADER])")));
                    if (delete)
                    {
                        imap(stream, "a5", "UID STORE " + uid + " +FLAGS (\\Deleted)");
                        imap(stream, "a6", "EXPUNGE");
                    }
                }
                writeLine(stream, "a7 LOGOUT");
                return hops;
            }
        }

        private static string pop3(Stream stream, string command)
        {
            writeLine(stream, command);
            string line = StreamUtility.ReadLineAsAscii(stream) ?? throw new IOException("POP3 connection closed");
            if (!line.StartsWith("+OK")) throw new InvalidOperationException(line);
            return line;
        }

        private HeaderHops pop3Fetch(RoundtripConfig config, string subject, bool delete)
        {
            using (Stream stream = connect(config, 110, 995))
            {
                StreamUtility.ReadLineAsAscii(stream);
                try
                {
                    pop3(stream, "USER " + config.MailLoginUser);
                    pop3(stream, "PASS " + config.MailLoginPass);
                }
                catch (InvalidOperationException e)
                {
                    throw new MailRoundTripException { ErrorCase = ErrorCase.CredentialErr, OriginalEx = e };
                }
                int count = int.Parse(pop3(stream, "STAT").Split(' ')[1]);
                HeaderHops hops = null;
                // Newest first: the mail sought is among the last ones.
                for (int i = count; i >= 1 && i > count - 50 && hops == null; i--)
                {
                    pop3(stream, "TOP " + i + " 0");
                    StringBuilder headers = new StringBuilder();
                    for (string line; (line = StreamUtility.ReadLineAsAscii(stream)) != null && line != ".";) headers.AppendLine(line.StartsWith("..") ? line.Substring(1) : line);
                    if (!headerValues(headers.ToString(), "Subject").Contains(subject)) continue;
                    hops = parseHops(headers.ToString());
                    if (delete) pop3(stream, "DELE " + i);
                }
                pop3(stream, "QUIT");
                return hops;
            }
        }

        /// <summary>The values of a header (folded lines joined), in order.</summary>
        private static List<string> headerValues(string headers, string name)
        {
            string unfolded = Regex.Replace(headers, @"\r?\n[ \t]+", " ");
            return unfolded.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .Where(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(name.Length + 1).Trim()).ToList();
        }

        /// <summary>One hop per Received header: the part before ";" as name, the date after it as value.</summary>
        private static HeaderHops parseHops(string headers)
        {
            HeaderHops hops = new HeaderHops();
            foreach (string received in headerValues(headers, "Received"))
            {
                int semicolon = received.LastIndexOf(';');
                hops.Hops.Add(new HeaderHop { HopName = (semicolon < 0 ? received : received.Substring(0, semicolon)).Trim(), HopValue = semicolon < 0 ? string.Empty : received.Substring(semicolon + 1).Trim() });
            }
            return hops;
        }

        /// <summary>An RFC 5322 date ("Tue, 2 Jan 2024 10:00:00 +0100 (CET)") in UTC; MinValue when unreadable.</summary>
        private static DateTime parseHopDate(string value)
        {
            string text = Regex.Replace(value ?? string.Empty, @"\(.*?\)", "").Trim();
            text = Regex.Replace(text, @"([+-]\d\d)(\d\d)$", "$1:$2");
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime date) ? date : DateTime.MinValue;
        }
    }
}
