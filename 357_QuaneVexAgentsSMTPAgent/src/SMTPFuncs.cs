/*
 * Performs one SMTP send for SMTPAgent.execute and writes the outcome into the Result passed in.
 * getSMTPResult replaces a port of -1 with 25, builds a fixed test message, picks explicit or
 * default credentials, sends the mail, and records a "Sent Mail" measurement of 1 or 0 plus an
 * smtpInfo value. A text report built alongside becomes Result.Message on every path.
 */
using log4net;
using System;
using System.Linq;
using System.Net.Mail;
using System.Net;
using System.Text;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.SMTPAgent
{
    public class SMTPFuncs
    {
        #region members

        /// <summary>
        /// Logs under the SMTPAgent type, so entries share the agent's logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SMTPAgent));

        // Parameter defaults

        private const string SUBJECT = "QuaneVex SMTP Check";
        private const string MSG = "Successfully sent your E-Mail via our SMTP agent!";

        private const int SMTP_PORT = 25;

        #endregion

        #region methods

        public Result getSMTPResult(string server, string from, string to, int port, string username, string password, Result result)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("SMTP Overview");
            sb.AppendLine("------------------------------------------");

            try
            {
                // -1 is the caller's marker for no port; any other value is used as given.
                if (port == -1)
                {
                    port = SMTP_PORT;
                }

                // Replaces any measurement already set on the result.
                result.MeasurementValues = new DataTypes.Agents.MeasurementValues(DataTypes.Enums.MeasurementUnit.BOOLEAN);

                MailMessage mail = new MailMessage();
                mail.To.Add(to);
                MailAddress fromAddress = new MailAddress(from);
                mail.From = fromAddress;
                mail.Subject = SUBJECT;
                mail.Body = MSG;

                SmtpClient smtp = new SmtpClient(server, port);




                // Both values must be non-empty for explicit credentials; if only one is given,
                // the default credentials are used.
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    NetworkCredential cred = new NetworkCredential(username, password);

                    smtp.Credentials = cred;
                }
                else
                {
                    smtp.Credentials = CredentialCache.DefaultNetworkCredentials;
                    smtp.UseDefaultCredentials = true;
                }

                ResultValue val = null;

                // Only the send is guarded here, so a server or network failure still adds
                // smtpInfo, with the exception text under "msg".
                try
                {
                    smtp.Send(mail);
                    result.MeasurementValues.setValue("Sent Mail", 1);
                    // On success only this value gets OK; result.State stays as the caller set it.
                    val = new ResultValue(ResultState.OK);
                    val.addValue("isSuc", 1);

                    sb.AppendLine("--OK: Mail was successfully sent!");
                }
                catch (Exception ex)
                {
                    result.MeasurementValues.setValue("Sent Mail", 0);
                    log4.Debug("SMTPAgent, sendmail error", ex);
                    val = new ResultValue(ResultState.CATASTROPHIC_FAILURE);
                    result.State = ResultState.CATASTROPHIC_FAILURE;
                    sb.AppendLine("--ERROR: Mail could not be sent!");
                    sb.AppendLine("-------Message: " + ex.Message);

                    val.addValue("msg", ex.Message);
                }
                
                result.addValue("smtpInfo", val);

            }
            catch (Exception e)
            {
                // Catches errors while building the message or client, such as a malformed from
                // address; smtpInfo is then not added, and unknownErr is recorded instead.
                log4.Error("SMTP funcs error", e);
                sb.AppendLine("--ERROR: An unknown error occured during the execution of our SMTP check!");
                result.addValue("unknownErr", new ResultValue(ResultState.CATASTROPHIC_FAILURE));
                result.State = ResultState.CATASTROPHIC_FAILURE;
            }

            // Set on every path, so the caller always gets the header plus an OK or ERROR line.
            result.Message = sb.ToString();
            
            return result;
        }
        #endregion
    }
}
