namespace QuaneVex.Agents.Office365MailboxAgent
{
    /// <summary>
    /// Plain data holder for one mailbox; string fields start as empty and Database as "N/A", so
    /// unset values are never null.
    /// </summary>
    public class Office365Mailbox
    {
        private string displayName = string.Empty;
        /// <summary>
        /// Noticable Name of the Mailbox
        /// </summary>
        public string DisplayName
        {
            get { return this.displayName; }
            set { this.displayName = value; }
        }

        private string samAcc = string.Empty;
        /// <summary>
        /// Login name of the mailbox
        /// </summary>
        public string SamAcc
        {
            get { return this.samAcc; }
            set { this.samAcc = value; }
        }

        private string lastLogon = string.Empty;

        /// <summary>
        /// Last logon into the mailbox
        /// </summary>
        public string LastLogon
        {
            get { return this.lastLogon; }
            set { this.lastLogon = value; }
        }

        private string storageLimitStatus = string.Empty;
        /// <summary>
        /// Status of the mailbox size compared to the limit
        /// </summary>
        public string StorageLimitStatus
        {
            get { return this.storageLimitStatus; }
            set { this.storageLimitStatus = value; }
        }

        /// <summary>
        /// "N/A" instead of empty, so a mailbox without a database value still shows readable text.
        /// </summary>
        private string database = "N/A";
        /// <summary>
        /// Database of the Mailbox
        /// </summary>
        public string Database
        {
            get { return this.database; }
            set { this.database = value; }
        }

        /// <summary>
        /// Kept as double so byte counts above the int range can be stored and compared with
        /// WarnQuotaBytes without a cast.
        /// </summary>
        private double totalItemSizeBytes;
        /// <summary>
        /// Size of the mailbox in byte
        /// </summary>
        public double TotalItemSizeBytes
        {
            get { return this.totalItemSizeBytes; }
            set { this.totalItemSizeBytes = value; }
        }

        /// <summary>
        /// Stored in bytes like TotalItemSizeBytes, so the two can be compared directly.
        /// </summary>
        private double warnQuotaBytes;
        /// <summary>
        /// Max MB Limit for the mailbox
        /// </summary>
        public double WarnQuotaBytes
        {
            get { return this.warnQuotaBytes; }
            set { this.warnQuotaBytes = value; }
        }

        private string recipientType = string.Empty;
        /// <summary>
        /// Usually "User" or Group etc.
        /// </summary>
        public string RecipientType
        {
            get { return this.recipientType; }
            set { this.recipientType = value; }
        }

        private bool isQuarantined;
        /// <summary>
        /// Is the Mailbox currently in quarantine?
        /// </summary>
        public bool IsQuarantined
        {
            get { return this.isQuarantined; }
            set { this.isQuarantined = value; }
        }

        /// <summary>
        /// The property keeps this spelling; renaming it changes the public member name.
        /// </summary>
        private bool isLigitationHoldEnabled;
        /// <summary>
        /// Litigation Hold mode enabled?
        /// </summary>
        public bool IsLigitationHoldEnabled
        {
            get { return this.isLigitationHoldEnabled; }
            set { this.isLigitationHoldEnabled = value; }
        }

        private string archiveStatus = string.Empty;
        /// <summary>
        /// Status of the mailbox archive if existent
        /// </summary>
        public string ArchiveStatus
        {
            get { return this.archiveStatus; }
            set { this.archiveStatus = value; }
        }
    }
}
