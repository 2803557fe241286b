/*
 * Holds one mail robot's connection settings: the login, the mail server and protocol, SSL, the
 * on-premises Exchange server and EWS URL, the Exchange Online app, tenant and mailbox, and a
 * delete span. The constructor stores each argument and turns the protocol text into a
 * SupportedProtocol. After that, every setting is a plain read-write property. The Graph client
 * reads TenantID, AppID, ExchangeEmail and MailLoginPass, and uses the last one as the client
 * secret.
 */
using System;

namespace QuaneVex.Agents.MailRobotAgent
{
    /// <summary>
    /// Enum of supported mail-protocols
    /// </summary>
    public enum SupportedProtocol { IMAP, POP3, EXCHANGE, EXCHANGE_ONLINE, OTHER };

    /// <summary>
    /// Handles the mailconfiguration for the mailrobot
    /// </summary>
    class MailConfig
    {
        //Config variables
        string mailServer = string.Empty;
        string mailLoginUser = string.Empty;
        /// <summary>
        /// For Exchange Online this holds the app's client secret rather than a user password.
        /// </summary>
        string mailLoginPass = string.Empty;
        /// <summary>
        /// The constructor always overwrites this default.
        /// </summary>
        SupportedProtocol usedProtocol = SupportedProtocol.EXCHANGE;
        bool useSSL;

        //EWS
        string exchangeServer = string.Empty;
        string exchangeEWSUrl = string.Empty;

        //Exchange Online
        string appID = string.Empty;
        string tenantID = string.Empty;
        string exchangeEmail = string.Empty;
        

        int deleteMailsForSpan = -1;


        //Constructor
        public MailConfig(string loginName, string loginPass, string server, string protocol, bool useSSL, string usedExchange, string exEWSUrl,string appID, string tenantID, string exchangeEmail, int deleteMailsForSpan)
        {
            this.mailServer = server;
            this.mailLoginUser = loginName;
            this.mailLoginPass = loginPass;
            this.deleteMailsForSpan = deleteMailsForSpan;

            // Only the exact spellings listed are recognised. "Pop3", "IMAP4" or null all fall to
            // OTHER.
            switch (protocol)
            {
                case "POP3":
                    this.usedProtocol = SupportedProtocol.POP3;
                    break;
                case "pop3":
                    this.usedProtocol = SupportedProtocol.POP3;
                    break;
                case "pop":
                    this.usedProtocol = SupportedProtocol.POP3;
                    break;
                case "IMAP":
                    this.usedProtocol = SupportedProtocol.IMAP;
                    break;
                case "imap":
                    this.usedProtocol = SupportedProtocol.IMAP;
                    break;
                case "Exchange":
                    this.usedProtocol = SupportedProtocol.EXCHANGE;
                    break;
                case "exchange":
                    this.usedProtocol = SupportedProtocol.EXCHANGE;
                    break;
                // Three accepted spellings. Other casings, such as "EXCHANGEONLINE" or "Exchange
                // Online", become OTHER.
                case "ExchangeOnline":
                    this.usedProtocol = SupportedProtocol.EXCHANGE_ONLINE;
                    break;
                case "exchangeOnline":
                    this.usedProtocol = SupportedProtocol.EXCHANGE_ONLINE;
                    break;
                case "exchangeonline":
                    this.usedProtocol = SupportedProtocol.EXCHANGE_ONLINE;
                    break;
                default:
                    this.usedProtocol = SupportedProtocol.OTHER;
                    break;
            }

            this.useSSL = useSSL;
            // The usedExchange argument becomes ExchangeServer.
            this.exchangeServer = usedExchange;
            this.exchangeEWSUrl = exEWSUrl;
            this.appID = appID;
            this.tenantID = tenantID;
            this.exchangeEmail = exchangeEmail;
        }


        #region properties
        //properties

        public string MailServer
        {
            get { return mailServer; }
            set { mailServer = value; }
        }

        public string MailLoginUser
        {
            get { return mailLoginUser; }
            set { mailLoginUser = value; }
        }

        /// <summary>
        /// Also the client secret that EnsureAccessToken requires for Exchange Online.
        /// </summary>
        public string MailLoginPass
        {
            get { return mailLoginPass; }
            set { mailLoginPass = value; }
        }

        public SupportedProtocol UsedProtocol
        {
            get { return usedProtocol; }
            set { usedProtocol = value; }
        }

        public bool UseSSL
        {
            get { return useSSL; }
            set { useSSL = value; }
        }

        public string ExchangeServer
        {
            get { return exchangeServer; }
            set { exchangeServer = value; }
        }

        public string ExchangeEWSUrl
        {
            get { return exchangeEWSUrl; }
            set { exchangeEWSUrl = value; }
        }

        

        public string AppID
        {
            get { return appID; }
            set { appID = value; }
        }

        public string TenantID
        {
            get { return tenantID; }
            set { tenantID = value; }
        }

        /// <summary>
        /// Mailbox address placed, escaped, into every Graph path.
        /// </summary>
        public string ExchangeEmail
        {
            get { return exchangeEmail; }
            set { exchangeEmail = value; }
        }

        /// <summary>
        /// Stored as given; the constructor passes it through unchanged.
        /// </summary>
        public int DeleteMailsForSpan
        {
            get { return deleteMailsForSpan; }
            set { deleteMailsForSpan = value; }
        }
        #endregion
    }
}
