/*
 * Runs an SMTP send check as an agent in two ways. execute checks the server, to and from
 * parameters, reads the optional port and credentials, and passes them to SMTPFuncs.getSMTPResult,
 * which returns a Result; execute then adds a summary value. action sends a fixed test mail itself
 * and reports through success or failure events that carry a "Sent Mail" measurement of 1 or 0.
 * Both entry points start with no_arguments as their required-parameter check.
 */
using log4net;
using System;
using System.Linq;
using System.Net.Mail;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System.Net;
using System.Data.SqlTypes;
using QuaneVex.DataTypes.Events;
using System.Net.Mime;



namespace QuaneVex.Agents.SMTPAgent
{
    [QuaneVex.DataTypes.Agents.Agent("SMTPAgent", "ECB9A6FD-6708-44f1-87DD-8EE2033B404C", true,
        Author = "Jan Beispiel", Version = "1.0", CreateDate = "25.08.2008", Category = "Network")]
    public class SMTPAgent : GenericAgent
    {

        private static readonly ILog log4 = LogManager.GetLogger(typeof(SMTPAgent));
        /// <summary>
        /// Measurement holder for action, recreated on each call after the parameter check.
        /// </summary>
        private MeasurementValues mValues;


        /// <summary>
        /// Performs the send for execute; action builds its own message and client instead.
        /// </summary>
        private SMTPFuncs funcs = new SMTPFuncs();

        /// <summary>
        /// Erzeugt eine SMTP-Verbindung zum angegebenen Server und schickt eine Mail zum angegebenen Empfänger.
        /// Parameter: server, to, from, port(optional), username(optional), password(optional)
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {
            Result res = new Result("main", 100, Guid);

            // If server, to or from is empty, the method returns here without contacting a server.
            if (no_arguments())
            {
                res.State = ResultState.PARAMETER_ERROR;
                return res;
            }
            
            try
            {
                string sServer = Parameter["server"];
                string sTo = Parameter["to"];
                string sFrom = Parameter["from"];

                // -1 marks a port that was not given; getSMTPResult replaces it with port 25.
                int port = -1;
                string username = string.Empty;
                string password = string.Empty;

                if (!isParameterEmpty("port"))
                {
                    int.TryParse(Parameter["port"], out port);
                }

                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }

                if (!isParameterEmpty("password"))
                {
                    password = Parameter["password"];
                }


                // The returned Result carries the smtpInfo entry, the measurement and the text
                // report written by SMTPFuncs.
                res = funcs.getSMTPResult(sServer, sFrom, sTo, port, username, password, res);
            }
            catch (Exception e)
            {
                // Reached only for errors thrown outside getSMTPResult, since that method catches
                // its own exceptions.
                log4.Debug("SMTPAgent, unknownInit", e);
                res.Message = "An unknown error has occured during the initialisation of our SMTP check!";
                res.State = ResultState.CATASTROPHIC_FAILURE;
                res.addValue("unknownInitErr", new ResultValue(res.State));
            }

            // Added on every path past the parameter check and copies the final state, which
            // getSMTPResult changes only when the send or its setup fails.
            res.addValue("summary", new ResultValue(res.State));

            return res;
        }

        public override void action()
        {
            try
            {
                if (no_arguments())
                    return;
                
                // Starts at 0, so a failure reported from the outer catch carries "Sent Mail" 0.
                mValues = new MeasurementValues(0d, MeasurementUnit.BOOLEAN);

                MailMessage mail = new MailMessage();
                mail.To.Add(Parameter["to"]);
                MailAddress fromAddress = new MailAddress(Parameter["from"]);
                mail.From = fromAddress;
                mail.Subject = "Mailserver Agent";
                mail.Body = "Das Versenden der Email war erfolgreich";
                // Connects on port 25; the port parameter is not read in this method.
                SmtpClient smtp = new SmtpClient(Parameter["server"], 25);

                try
                {
                    // Explicit credentials need both a username and a password; otherwise the
                    // process's default network credentials are used.
                    if (!isParameterEmpty("username") && !isParameterEmpty("password"))
                    {

                        NetworkCredential cred = new NetworkCredential(Parameter["username"], Parameter["password"]);

                        smtp.Credentials = cred;
                    
                    }
                    else
                    {
                        smtp.Credentials = CredentialCache.DefaultNetworkCredentials;
                        smtp.UseDefaultCredentials = true;
                    }

                    smtp.Send(mail);
                    
                }
                catch (SmtpException mail_execption)
                {
                    log4.Debug("Agent Error", mail_execption);
                    // SMTP-level failures are reported with the status code and server message but
                    // without the measurement values.
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(1), Guid, string.Concat(mail_execption.StatusCode.ToString(), " ", mail_execption.Message))); 
                    return;
                }

                // Reached only when Send returned without throwing.
                mValues.setValue("Sent Mail", 1);
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(ExecuteCode(2), Guid, "Mail wurde verschickt", mValues));


            }
            catch (Exception e)
            {
                // Handles every other exception, such as a malformed address rejected by
                // MailAddress while the message is built, and reports it with "Sent Mail" 0.
                log4.Debug("Agent Error", e);
                mValues.setValue("Sent Mail", 0);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, e.Message, mValues));
            }

        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns true when any of the three required parameters is empty.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("server") || isParameterEmpty("to") || isParameterEmpty("from"))
            {
                return true; 
            }
            return false;
        }
    }
}
