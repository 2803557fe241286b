namespace QuaneVex.Agents.DatevLimaStatusAgent
{
    /// <summary>
    ///     This Class holds the Lima status information mapped to predefined fields
    /// </summary>
    public class LimaStatus
    {
        // Initial flag settings (may change during operation)
        /// <summary>
        /// Gets or sets the IsServerReachable.
        /// </summary>
        /// <value>
        /// The IsServerReachable.
        /// </value>
        public bool IsServerReachable { get => isServerReachable; set => isServerReachable = value; }

        /// <summary>
        /// Gets or sets the ServerName.
        /// </summary>
        /// <value>
        /// The ServerName.
        /// </value>
        public string ServerName { get => serverName; set => serverName = value; }

        /// <summary>
        /// Gets or sets the ServerProductName.
        /// </summary>
        /// <value>
        /// The ServerProductName.
        /// </value>
        public string ServerProductName { get => serverProductName; set => serverProductName = value; }

        /// <summary>
        /// Gets or sets the ServerProductVers.
        /// </summary>
        /// <value>
        /// The ServerProductVers.
        /// </value>
        public string ServerProductVers { get => serverProductVers; set => serverProductVers = value; }

        /// <summary>
        /// Gets or sets the ServerAddress.
        /// </summary>
        /// <value>
        /// The ServerAddress.
        /// </value>
        public string ServerAddress { get => serverAddress; set => serverAddress = value; }

        /// <summary>
        /// Gets or sets the ServerUsername.
        /// </summary>
        /// <value>
        /// The ServerUsername.
        /// </value>
        public string ServerUsername
        {
            // The user name is stored as given, with no trimming or validation.
            get => serverUsername;
            set => serverUsername = value;
        }

        /// <summary>
        /// Gets or sets the ServerWSName.
        /// </summary>
        /// <value>
        /// The ServerWSName.
        /// </value>
        public string ServerWSName { get => serverWSName; set => serverWSName = value; }

        /// <summary>
        /// Gets or sets the LicPoolSummary.
        /// </summary>
        /// <value>
        /// The LicPoolSummary.
        /// </value>
        public string LicPoolSummary { get => licPoolSummary; set => licPoolSummary = value; }

        /// <summary>
        /// Gets or sets a value indicating whether [lic pool consistent].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [lic pool consistent]; otherwise, <c>false</c>.
        /// </value>
        public bool LicPoolConsistent { get => licPoolConsistent; set => licPoolConsistent = value; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is lic pool empty.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is lic pool empty; otherwise, <c>false</c>.
        /// </value>
        public bool IsLicPoolEmpty { get => isLicPoolEmpty; set => isLicPoolEmpty = value; }

        /// <summary>
        /// Gets or sets a value indicating whether [licenses from rz loaded].
        /// </summary>
        /// <value>
        /// <c>true</c> if [licenses from rz loaded]; otherwise, <c>false</c>.
        /// </value>
        public bool LicensesFromRZLoaded { get => licensesFromRZLoaded; set => licensesFromRZLoaded = value; }
        /// <summary>
        /// Every flag starts false, so a check that never ran reads the same as one that failed. A
        /// consumer cannot distinguish "not checked" from "not OK" by these flags alone.
        /// </summary>
        private bool isServerReachable = false;
        /// <summary>
        /// Text fields start as empty strings rather than null, so readers can format or compare
        /// them without null checks as long as no caller assigns null through the setters, which
        /// accept any value.
        /// </summary>
        private string serverName = string.Empty;
        private string serverProductName = string.Empty;
        private string serverProductVers = string.Empty;
        private string serverAddress = string.Empty;
        private string serverUsername = string.Empty;
        private string serverWSName = string.Empty;
        private string licPoolSummary = string.Empty;
        private bool licPoolConsistent = false;
        private bool isLicPoolEmpty = false;
        private bool licensesFromRZLoaded = false;
        /// <summary>
        /// The three licence counts start at -1 so that a status whose counts were never filled can
        /// be told apart from a real count of zero. While both allowed and free are still -1,
        /// UsedLicenses yields 0, not -1, so the derived value alone does not show that nothing was
        /// read.
        /// </summary>
        private int allowedLicenses = -1;
        private int usedLicenses = -1;
        private int freeLicenses = -1;
        /// <summary>
        /// The master SWM identifier starts empty and is kept separately from IsSWMOK; the class
        /// does not tie one to the other, so a non-empty identifier does not by itself set the
        /// flag.
        /// </summary>
        private string masterSWMID = string.Empty;
        private bool isSWMOK = false;
        private bool isPoolBackupOK = false;
        private bool isLicenseOK = false;
        private bool areLoanedFilesOK = false;
        private bool areDirectoriesOK = false;
        private bool isCaseConsumptionOK = false;
        /// <summary>
        /// Wrong-licence and packet-file inheritance flags mark error states, so true means a
        /// problem, unlike the other flags here, where true means the check passed.
        /// </summary>
        private bool inErrorBecauseOfheredityOfPacketFiles = false;
        private bool wrongLicenseForSelectedSWM = false;

        /// <summary>
        ///     Gets or sets the amount of Licenses of the server
        /// </summary>
        /// <value>
        ///     The allowed licenses.
        /// </value>
        public int AllowedLicenses
        {
            // Changing the allowed count alters UsedLicenses at once, since the used count is
            // computed on every read and not stored.
            get => allowedLicenses; set => allowedLicenses = value;
        }

        /// <summary>
        ///     Gets the AmountOfUsedLicenses = Allowed - Free
        /// </summary>
        /// <value>
        ///     The used licenses - AllowedLicenses - Free
        /// </value>
        public int UsedLicenses => allowedLicenses - freeLicenses;

        /// <summary>
        ///     Gets or sets the AmountOfFreeLicenses
        /// </summary>
        /// <value>
        ///     The free licenses.
        /// </value>
        public int FreeLicenses
        {
            // Setting free without allowed gives a meaningless used count: allowed left at -1 with
            // free 4 yields -5. Callers should set both before reading UsedLicenses, and nothing
            // here checks that free does not exceed allowed, which would make the used count
            // negative.
            get => freeLicenses; set => freeLicenses = value;
        }

        /// <summary>
        /// Gets or sets the MasterSWM-ID.
        /// </summary>
        /// <value>
        /// The MasterSWM-ID.
        /// </value>
        public string MasterSWMID { get => masterSWMID; set => masterSWMID = value; }

        /// <summary>
        /// Gets or sets a value indicating whether ... Master SWM was found and hence LIMA is working
        /// </summary>
        /// <value>
        /// <c>true</c> if [is SWM ok]; otherwise, <c>false</c>.
        /// </value>
        public bool IsSWMOK { get => isSWMOK; set => isSWMOK = value; }

        /// <summary>
        /// Gets or sets a value indicating whether [is pool backup ok].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is pool backup ok]; otherwise, <c>false</c>.
        /// </value>
        public bool IsPoolBackupOK { get => isPoolBackupOK; set => isPoolBackupOK = value; }

        /// <summary>
        /// Gets or sets a value indicating whether [is license ok].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is license ok]; otherwise, <c>false</c>.
        /// </value>
        public bool IsLicenseOK { get => isLicenseOK; set => isLicenseOK = value; }

        /// <summary>
        /// Gets or sets a value indicating whether [are loaned files ok].
        /// </summary>
        /// <value>
        /// <c>true</c> if [are loaned files ok]; otherwise, <c>false</c>.
        /// </value>
        public bool AreLoanedFilesOK { get => areLoanedFilesOK; set => areLoanedFilesOK = value; }

        /// <summary>
        /// Gets or sets a value indicating whether [are required directories ok].
        /// </summary>
        /// <value>
        /// <c>true</c> if [are directories ok]; otherwise, <c>false</c>.
        /// </value>
        public bool AreDirectoriesOK { get => areDirectoriesOK; set => areDirectoriesOK = value; }

        
        /// <summary>
        /// Gets or sets a value indicating whether [is case consumption ok].
        /// </summary>
        /// <value>
        /// <c>true</c> if [is case consumption ok]; otherwise, <c>false</c>.
        /// </value>
        public bool IsCaseConsumptionOK { get => isCaseConsumptionOK; set => isCaseConsumptionOK = value; }

        /// <summary>
        /// Gets or sets a value indicating whether [in error because ofheredity of packet files].
        /// </summary>
        /// <value>
        /// <c>true</c> if [in error because ofheredity of packet files]; otherwise, <c>false</c>.
        /// </value>
        public bool InErrorBecauseOfheredityOfPacketFiles { get => inErrorBecauseOfheredityOfPacketFiles; set => inErrorBecauseOfheredityOfPacketFiles = value; }

        /// <summary>
        /// Gets or sets a value indicating whether [wrong license for selected SWM].
        /// </summary>
        /// <value>
        /// <c>true</c> if [wrong license for selected SWM]; otherwise, <c>false</c>.
        /// </value>
        public bool WrongLicenseForSelectedSWM { get => wrongLicenseForSelectedSWM; set => wrongLicenseForSelectedSWM = value; }
    }
}
