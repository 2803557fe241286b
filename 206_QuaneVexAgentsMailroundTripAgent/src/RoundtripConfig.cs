namespace QuaneVex.Agents.MailroundTripAgent
{
    /// <summary> Supported protocols.</summary>
    public enum SupportedProtocol { IMAP, POP3, EXCHANGE, EXCHANGE_ONLINE, OTHER };

    /// <summary> Error cases that can occur when checking a mailaccount.</summary>
    public enum ErrorCase
    {
        /// <summary>
        /// Values are numbered explicitly, so adding or reordering members does not shift existing
        /// numbers. Exchange-specific cases start at 50, and 99 and 100 are catch-alls.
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
        /// <summary>
        /// Generic errors.
        /// </summary>
        UnknownError = 100 			// Generic errors
    };

    /// <summary> Class that stores all relevant settings for sending and receiving emails.</summary>
    internal class RoundtripConfig
    {
        private bool useSSL, deleteSpam, disablehopCheck, disableCertValidation;
        private string smtpEmailFrom = string.Empty, smtpServer = string.Empty, smtpUser = string.Empty, smtpPass = string.Empty, mailServer = string.Empty, mailLoginUser = string.Empty, mailLoginPass = string.Empty;
        /// <summary>
        /// Always overwritten by the constructor, so this default only shows the field's type
        /// intent.
        /// </summary>
        private SupportedProtocol usedProtocol = SupportedProtocol.EXCHANGE;
        private string exchangeServer = string.Empty;
        private string exchangeEWSUrl = string.Empty;
        private string appID = string.Empty;
        private string tenantID = string.Empty;

        /// <summary> Class constructor.</summary>
        /// <param name="senderEmail">Customers smtp mail address.</param>
        /// <param name="loginName">Login name for receive server.</param>
        /// <param name="loginPass">Login password for receive server.</param>
        /// <param name="smtpServer">Address of smtp server.</param>
        /// <param name="smtpUser">Login name for smtp login.</param>
        /// <param name="smtpPass">Login password for smtp login.</param>
        /// <param name="receiveServer">Address of receive server.</param>
        /// <param name="protocol">Protocol used for receiving mails.</param>
        /// <param name="useSSL">Used if ssl connection is need to receive mails.</param>
        /// <param name="deleteSpam">Option to delete mails that are marked as spam.</param>
        public RoundtripConfig(string senderEmail, string loginName, string loginPass, string smtpServer, 					
            string smtpUser, string smtpPass, string receiveServer, string protocol, bool useSSL, 
            bool deleteSpam, string usedExchange, string exEWSUrl, string appID, string tenantID, bool disableHopCheck,
            bool disableCertValidation)
        {
            // Arguments are stored as given. A null argument replaces the string.Empty default, so
            // the string properties can return null.
            this.smtpEmailFrom = senderEmail;
            this.smtpUser = smtpUser;
            this.smtpPass = smtpPass;
            this.smtpServer = smtpServer;
            this.mailServer = receiveServer;
            this.mailLoginUser = loginName;
            this.mailLoginPass = loginPass;     
            // Matching is case-sensitive and limited to the listed spellings. "Pop3", "IMAP4" or a
            // null string all fall to OTHER.
            switch (protocol)
            {
                case "POP3":
                case "pop3":
                case "pop":
                    this.usedProtocol = SupportedProtocol.POP3;
                    break;
                case "IMAP":
                case "imap":
                    this.usedProtocol = SupportedProtocol.IMAP;
                    break;
                case "Exchange":
                case "exchange":
                    this.usedProtocol = SupportedProtocol.EXCHANGE;
                    break;
                case "ExchangeOnline":
                case "exchangeOnline":
                case "exchangeonline":
                    this.usedProtocol = SupportedProtocol.EXCHANGE_ONLINE;
                    break;
                default:
                    this.usedProtocol = SupportedProtocol.OTHER;
                    break;
            }            
            this.useSSL = useSSL;
            this.deleteSpam = deleteSpam;
            this.exchangeServer = usedExchange;
            this.exchangeEWSUrl = exEWSUrl;
            this.appID = appID;
            this.tenantID = tenantID;
            this.disablehopCheck = disableHopCheck;
            this.disableCertValidation = disableCertValidation;
        }

        /// <summary> SMTP mail user.</summary>
        public string SmtpEmailFrom
        {
            get { return smtpEmailFrom; }
            set { smtpEmailFrom = value; }
        }

        /// <summary> SMTP server address.</summary>
        public string SmtpServer
        {
            get { return smtpServer; }
            set { smtpServer = value; }
        }

        /// <summary> SMTP login username.</summary>
        public string SmtpUser
        {
            get { return smtpUser; }
            set { smtpUser = value; }
        }

        /// <summary> SMTP login password.</summary>
        public string SmtpPass
        {
            get { return smtpPass; }
            set { smtpPass = value; }
        }

        /// <summary> IMAP/POP3 server address.</summary>
        public string MailServer
        {
            get { return mailServer; }
            set { mailServer = value; }
        }

        /// <summary> Login username for IMAP/Exchange server.</summary>
        public string MailLoginUser
        {
            get { return mailLoginUser; }
            set { mailLoginUser = value; }
        }

        /// <summary> Login password for IMAP/Exchange server.</summary>
        public string MailLoginPass
        {
            get { return mailLoginPass; }
            set { mailLoginPass = value; }
        }

        /// <summary> Protocol for receiving emails.</summary>
        public SupportedProtocol UsedProtocol
        {
            get { return usedProtocol; }
            // Setting the enum directly bypasses the string mapping in the constructor, so any
            // member, including OTHER, can be assigned.
            set { usedProtocol = value; }
        }

        /// <summary> True if SSL should be used.</summary>
        public bool UseSSL
        {
            get { return useSSL; }
            set { useSSL = value; }
        }

        /// <summary> True if spam mail should be deleted.</summary>
        public bool DeleteSpam
        {
            get { return deleteSpam; }
            set { deleteSpam = value; }
        }

        /// <summary> Address of exchange server.</summary>
        public string ExchangeServer
        {
            get { return this.exchangeServer; }
            set { this.exchangeServer = value; }
        }

        /// <summary> Address of EWS Url.</summary>
        public string ExchangeEWSUrl
        {
            get { return this.exchangeEWSUrl; }
            set { this.exchangeEWSUrl = value; }
        }

        /// <summary> Application ID.</summary>
        public string AppID
        {
            get { return appID; }
            set { appID = value; }
        }

        /// <summary> Tenant ID.</summary>
        public string TenantID
        {
            get { return tenantID; }
            set { tenantID = value; }
        }

        /// <summary> Disable check of relayed hops.</summary>
        public bool DisablehopCheck
        {
            get { return disablehopCheck; }
            set { disablehopCheck = value; }
        }

        /// <summary> Disable the check of the imap servers cert.</summary>
        public bool DisableCertValidation
        {
            get { return disableCertValidation; }
            set { disableCertValidation = value; }
        }
    }
}
