using System;
using System.Linq;
using System.Text;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using MailKit.Net.Imap;
using MailKit.Security;
using MailKit;
using QuaneVex.DataTypes;
using MailKit.Net.Pop3;
using System.Net.Sockets;
using MailKit.Search;

namespace QuaneVex.Agents.MailBoxSizeAgent
{
    /// <summary>
    /// Holds the report text between calls, so one instance should serve one check at a time.
    /// </summary>
    internal class MailBoxSizeAgentFuncs
    {
        StringBuilder oldMessage = new StringBuilder();
        #region private static readonly members
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MailBoxSizeAgent));
        #endregion
        /// <summary>
        /// The standard pop3 non encrypted port
        /// </summary>
        private const int POP_PORT = 110;
        /// <summary>
        /// The standard pop3 ssl port
        /// </summary>
        private const int POP_SSL_PORT = 995;

        /// <summary>
        /// Gets the MailBoxSize information
        /// </summary>
        public Result getMailBoxSizeInformation(string username, string password, bool sslEnabled, string protocol, string server, int maxMailBoxSize, Result result)
        {

            // Reset on every call so the report never carries lines from a previous run.
            oldMessage = new StringBuilder();
            int mailboxSize = 0;
            // The limit is recorded as the measurement reference even when the check later fails.
            result.MeasurementValues = new MeasurementValues(maxMailBoxSize, MeasurementUnit.MegaBytes);
            oldMessage.AppendLine("MailBoxSize Overview");
            oldMessage.AppendLine("-------------------------------------------");
            try
            {
                //get the mailboxsize informations
                switch (protocol.ToUpper())
                {
                    // Protocol matching is case-insensitive because of ToUpper; anything other
                    // than IMAP or POP3 falls to the default branch.
                    case "IMAP":
                        try
                        {
                            mailboxSize = checkIMAP(server, username, password, sslEnabled);
                        }
                        catch (MailException ex)
                        {
                            // Only the IMAP path logs here; the POP3 path relies on the log
                            // written inside checkPOP.
                            log4.Error("MailBoxSize receiving failed", ex);
                            result.State = ResultState.ERROR;
                            result = reportException(ex, result);
                        }
                        break;
                    case "POP3":
                        try
                        {
                            mailboxSize = checkPOP(server, username, password, sslEnabled);
                        }
                        catch (MailException ex)
                        {
                            result.State = ResultState.ERROR;
                            result = reportException(ex, result);
                        }
                        break;

                    default:
                        result.State = ResultState.ERROR;
                        oldMessage.AppendLine("--ERROR: Unsupported protocol chosen! Please select IMAP or POP3!");
                        result.addValue("unsupProt", new ResultValue(ResultState.ERROR));
                        break;

                }
                // Relies on the incoming result having State OKAY; any earlier error skips the
                // size comparison and no MailBoxSize measurement is set.
                if (result.State == ResultState.OKAY)
                {
                    result.MeasurementValues.setValue("MailBoxSize", mailboxSize);
                    // depending on the mailboxsize return a valid result state
                    ResultValue curMailValue = null;
                    // The value is a message count, not a byte size, so the limit is compared
                    // against counts; for example a limit of 500 with 501 messages is an error,
                    // and exactly 500 is okay.
                    if (mailboxSize > maxMailBoxSize)
                    {
                        curMailValue = new ResultValue(ResultState.ERROR);
                        result.State = ResultState.ERROR;
                        oldMessage.AppendLine("--ERROR: Mailbox Size is " + mailboxSize);
                    }
                    else
                    {
                        curMailValue = new ResultValue(ResultState.OKAY);
                        oldMessage.AppendLine("--OK: Mailbox Size is " + mailboxSize);
                    }

                    curMailValue.addValue("mailboxSize", mailboxSize);
                    result.addValue("mailBoxInf", curMailValue);
                }
            }
            // error with searching new mails
            catch (Exception ex)
            {
                // Reached for anything other than MailException, such as a null protocol causing
                // ToUpper to throw.
                log4.Error("MailBoxSize unknown Exception", ex);
                //otherwise produce some faulty state and write into our message
                oldMessage.AppendLine("An unknown error occured during the execution of our MailBoxSize check");
                result.State = ResultState.ERROR;
                result.addValue("unknownError", new ResultValue(ResultState.ERROR));
            }
            // return our our eye result
            result.Message = oldMessage.ToString();
            return result;
        }
        /// <summary>
        /// Checks the Pop3 Mail server status
        /// </summary>
        private int checkPOP(string server, string username, string password, bool sslEnabled)
        {
            int mboxSize = 0;
            int port = 0;
            // use pop3
            Pop3Client client = new Pop3Client();
            // Port follows the encryption flag only: 995 with SSL, 110 without, and no custom port
            // can be configured.
            if (sslEnabled)
            {
                port = POP_SSL_PORT;
            }
            else
            {
                port = POP_PORT;
            }
            try
            {
                if (sslEnabled)
                {
                    // important: if we just use this, we get https connection errors!
                    ///		System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors | 
                    ///		System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch: 
                    ///		The SSL certificate is invalid. The server name (hostname) on the certificate does not match the name of the server. 
                    client.SslProtocols = SslProtocols.Tls12 | SslProtocols.Default;

                    // because sslEnabled set to true, the server certificate is validated (see also this stackoverflow thread: http://stackoverflow.com/questions/11897956/mailkit-and-hmailserver-problems)
                    client.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(certificateValidator);

                    // The bool overload of Connect requests SSL on connect when true; the false
                    // case uses the explicit None option below.
                    client.Connect(server, port, sslEnabled);
                }
                else
                {
                    client.Connect(server, port, SecureSocketOptions.None);
                }

                // Authenticate runs only after Connect succeeded, since a failed Connect throws
                // straight to the catch.
                client.Authenticate(username, password);
                mboxSize = client.GetMessageCount();
            }
            catch (Exception ex)
            {
                log4.Error("MailBoxSize check, pop3 error, unknown", ex);
                MailException curEx = new MailException();
                // Credential errors are recognised by message text, so a server or library wording
                // change would turn them into UnknownError.
                if (ex.Message.Contains("Authentication failed"))
                {
                    curEx.ErrorCase = ErrorCase.CredentialErr;
                }
                else if (ex is SocketException)
                {
                    curEx.ErrorCase = ErrorCase.ServerNotAvailable;
                }
                else
                {
                    curEx.ErrorCase = ErrorCase.UnknownError;
                }
                curEx.OriginalEx = ex;
                // All failures leave as MailException so the caller's MailException catch can map
                // them to a reported reason.
                throw curEx;
            }
            finally
            {
                try
                {
                    // Disconnect errors are swallowed so they cannot hide the original exception
                    // or the count already read.
                    if (client.IsConnected)
                    {
                        client.Disconnect(true);
                    }
                }
                catch
                {
                }
            }

            return mboxSize;
        }

        /// <summary>
        /// Checks the imap Mailserver status
        /// </summary>
        private int checkIMAP(string server, string username, string password, bool sslEnabled)
        {
            ImapClient mailImap = new ImapClient();
            int mboxSize = 0;

            try
            {
                // connect, authenticate and search the mboxSize
                if (sslEnabled)
                {
                    // important: if we just use this, we get https connection errors!
                    ///		System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors | 
                    ///		System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch: 
                    ///		The SSL certificate is invalid. The server name (hostname) on the certificate does not match the name of the server. 
                    mailImap.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Default;

                    // because sslEnabled set to true, the server certificate is validated (see also this stackoverflow thread: http://stackoverflow.com/questions/11897956/mailkit-and-hmailserver-problems)
                    mailImap.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(certificateValidator);

                    // IMAP ports are fixed as well: 993 with SSL, 143 without.
                    mailImap.Connect(server, 993, sslEnabled);

                }
                else
                {
                    mailImap.Connect(server, 143, SecureSocketOptions.None);
                }

                // check if we are connected
                if (mailImap.IsConnected)
                {
                    // if yes we authenticate with username and password
                    mailImap.Authenticate(username, password);
                    // Only the message count is read here, even though the Inbox is opened with
                    // read-write access.
                    mailImap.Inbox.Open(FolderAccess.ReadWrite);
                    // Count covers every message in the Inbox, read and unread alike.
                    mboxSize = mailImap.Inbox.Count;
                }
            }
            catch (Exception ex)
            {
                log4.Error("MailBoxSize productive check, imap error", ex);
                MailException curEx = new MailException();
                log4.Debug("Imap error message: " + ex.Message);

                // Same text-based classification as in checkPOP, so the two should be kept in
                // step.
                if (ex.Message.Contains("Authentication failed"))
                {
                    curEx.ErrorCase = ErrorCase.CredentialErr;
                }
                else if (ex is SocketException)
                {
                    curEx.ErrorCase = ErrorCase.ServerNotAvailable;
                }
                else
                {
                    curEx.ErrorCase = ErrorCase.UnknownError;
                }
                curEx.OriginalEx = ex;
                throw curEx;
            }
            finally
            {
                try
                {
                    // Disconnect is attempted even when never connected; any resulting exception
                    // is ignored.
                    mailImap.Disconnect(true);
                    mailImap = null;
                }
                catch (Exception)
                {
                }
            }

            return mboxSize;
        }

        /// <summary>
        /// validation callback which accepts the certificate only if the platform validation reported no errors
        /// </summary>
        private static bool certificateValidator(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslpolicyerrors)
        {
            // our tester maybe set a policy to set an own certificationAutho; such an authority is honoured via the system trust store
            return sslpolicyerrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Analyze the exception from the mailkit or ews API
        /// </summary>
        private Result reportException(MailException mailEx, Result result)
        {
            // The same ResultValue, holding the original exception message, is attached under
            // whichever key the case chooses.
            ResultValue curValue = new ResultValue(ResultState.ERROR);
            result.State = ResultState.ERROR;
            // OriginalEx must be set before a MailException reaches here, otherwise this
            // dereference throws.
            curValue.addValue("msg", mailEx.OriginalEx.Message);
            switch (mailEx.ErrorCase)
            {
                case ErrorCase.CredentialErr:
                    oldMessage.AppendLine("--Error: Authentication failure!  Please check if your entered credentials are correct.");
                    result.addValue("credErr", curValue);
                    break;
                case ErrorCase.ServerNotAvailable:
                    oldMessage.AppendLine("--Error: The server seems to be not available and did not respond to our requests!");
                    result.addValue("srvNotAvail", curValue);
                    break;
                // The ServerNotFound and EWS cases are never produced by the IMAP or POP3 checks
                // in this class, which only yield CredentialErr, ServerNotAvailable and
                // UnknownError.
                case ErrorCase.ServerNotFound:
                    oldMessage.AppendLine("--Error: The given server could not be found! An tcp connect attempt was unsuccessfull!");
                    result.addValue("srvNotFound", curValue);
                    break;
                case ErrorCase.EWS_AutodiscoverError:
                    oldMessage.AppendLine("--Error: The autodiscover service could not be located! Please make sure that your service is correctly configured! You can validate this with the Remote Analyzer from Microsoft (https://testconnectivity.microsoft.com/). Just use the Service Account Access (Developers) test.");
                    result.addValue("autodiscoverErr", curValue);
                    break;
                case ErrorCase.EWS_RequestError:
                    oldMessage.AppendLine("--Error: The Exchange api reported an request error! Please check your Exchange throttling setting, as too many items in your inbox can produce this issue!");
                    result.addValue("requestErr", curValue);
                    break;
                case ErrorCase.EWS_UnsupportedVersion:
                    oldMessage.AppendLine("--Error: The Exchange api reported that the given server is not supported! Please contact our support if this information is not correct!");
                    result.addValue("versErr", curValue);
                    break;

                // Any ErrorCase without its own branch, including the send and date ones, is
                // reported as unknown.
                case ErrorCase.UnknownError:
                default:
                    oldMessage.AppendLine("--Error: An unknown error occured during this check! First please make sure all settings are correct! If you need any further assistance, just contact our support and provide us with the log files");
                    result.addValue("prodUnknown", curValue);
                    break;
            }
            return result;
        }
    }

    /// <summary>
    /// Custom MailException for our MailBoxSize Agent
    /// </summary>
    public class MailException : Exception
    {
        /// <summary>
        /// Defaults to UnknownError so a thrown instance without an explicit case still maps to a
        /// report.
        /// </summary>
        private ErrorCase errorCase = ErrorCase.UnknownError;
        private Exception originalEx;

        /// <summary>
        /// The error case indicator which tells you what exactly happend. Helps to decouple the different exceptions from the different APIs and NuGet Packages
        /// </summary>
        public ErrorCase ErrorCase
        {
            get { return errorCase; }
            set { errorCase = value; }
        }
        /// <summary>
        /// The original exception which contains the original informations from the different exceptions
        /// </summary>
        public Exception OriginalEx
        {
            get { return originalEx; }
            set { originalEx = value; }
        }
    }
    /// <summary>
    /// This enum will be used to define different error messages
    /// </summary>
    public enum ErrorCase
    {
        /// <summary>
        /// The explicit numbers may be stored or compared elsewhere, so existing values should stay
        /// fixed.
        /// </summary>
        ServerNotFound = 1,
        ServerNotAvailable = 2,
        CredentialErr = 3,
        SMTPSendFailure = 4,
        EWS_AutodiscoverError = 50,
        EWS_UnsupportedVersion = 51,
        EWS_RequestError = 52,

        DateParseProblems = 53,
        UnknownSendErr = 99,
        UnknownError = 100


    }
}
