/*
 * Performs one IMAP connect-and-login and records the outcome on a Result supplied by the caller.
 * It picks a default port from the SSL flag when none is given, connects through MailKit in plain
 * or SSL mode, and authenticates. It writes a Login measurement of 1 or 0, a "login" value and a
 * text report into that Result. Failures set the state to Critical, while a success leaves the
 * incoming state unchanged.
 */
using System;
using System.Text;
using System.Xml.Serialization;

using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;

using log4net;
using log4net.Config;


using MailKit.Net.Imap;
using MailKit.Security;

namespace QuaneVex.Agents.IMAPAgent
{
    public class IMAPFuncs
    {
        /// <summary>
        /// 143 is the default port for unsecured imap communication,
        /// 993 for encrypted mode.
        /// </summary>

        private const int IMAP_PORT = 143;
        private const int IMAP_SSL_PORT = 993;
        /// <summary>
        /// Uses the IMAPAgent logger, so entries from here appear under the agent's name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(IMAPAgent));

        /// <summary>
        /// Login to the given IMAP server with the provided user credentials.
        /// </summary>
        /// <param name="imapServer">IMAP-Server</param>
        /// <param name="username">Server username</param>
        /// <param name="password">Server password</param>        
        /// <returns>Result</returns>
        public Result getImapState(string imapServer, string username, string password, int port, bool useSSL, Result result)
        {
            StringBuilder message = new StringBuilder();

            message.AppendLine("IMAP Connectivity Check");
            message.AppendLine("----------------------------------------");
            // A port of zero or below means none was given: for example, -1 becomes 993 with
            // useSSL true and 143 with useSSL false.
            if (port <= 0)
            {
                if (useSSL)
                {
                    port = IMAP_SSL_PORT;
                }
                else
                {
                    port = IMAP_PORT;
                }
            }

            // Starts the Login measurement at 0, so it stays 0 when connecting or logging in
            // throws.
            result.MeasurementValues = new MeasurementValues(0, QuaneVex.DataTypes.Enums.MeasurementUnit.X_General);
            ResultValue loginVal = null;
            try
            {
                using (ImapClient client = new ImapClient())
                {
                if (!useSSL)
                {
                    // Plain connection with no TLS upgrade.
                    client.Connect(imapServer, port, SecureSocketOptions.None);
                }
                else
                {
                    client.SslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;
                    // The true flag makes MailKit start TLS immediately on connect, matching the
                    // 993 default.
                    client.Connect(imapServer, port, true);
                }

                // MailKit throws on rejected credentials, so that case usually ends in the catch
                // below rather than the else branch.
                client.Authenticate(username, password);

                if (client.IsAuthenticated && client.IsConnected)
                {
                    result.MeasurementValues.setValue("Login", 1);
                    message.AppendLine("--OK: Successfully logged in to the given IMAP server!");
                    loginVal = new ResultValue(DataTypes.Agents.ResultState.OK);
                    loginVal.addValue("isSucc", 1);
                }
                else
                {
                    result.State = DataTypes.Agents.ResultState.Critical;
                    loginVal = new ResultValue(DataTypes.Agents.ResultState.Critical);
                    result.MeasurementValues.setValue("Login", 0);
                    message.AppendLine("--ERROR: Login failed to the given IMAP server!");
                }
                }
            }
            catch (Exception ex)
            {
                // Covers name lookup, socket, TLS and authentication failures alike; the exception
                // goes to the log, not into the message.
                loginVal = new ResultValue(DataTypes.Agents.ResultState.Critical);
                log4.Error("Imap in funcs", ex);
                result.State = DataTypes.Agents.ResultState.Critical;
                message.AppendLine("--ERROR: Login failed to the given IMAP server!");
            }
            if(loginVal!=null)
                result.addValue("login", loginVal);
            // The report always begins with the two header lines added above.
            result.Message = message.ToString();
            return result;
        }
    }
}
