/*
 * Gives names to the numeric codes for connection modes, VPN tunnel states and errors, DSL line
 * states, WLAN status and connection interfaces, and adds VPNTunnel, a plain holder for one
 * tunnel's values. Nothing here checks or converts values: an integer cast to any of these enums
 * keeps its number even when no member has it, and such a value prints as the bare number.
 * VPNTunnel has only stored properties, so callers fill it field by field and read it back, and
 * every field a caller never sets keeps its default.
 */
namespace QuaneVex.Agents.LancomHealthAgent
{
    /// <summary>
    /// The values are not contiguous (0, 4, 5, 9), so members cannot be walked by counting; Unknown
    /// at 0 is also what an unassigned field of this type holds.
    /// </summary>
    public enum ConnectionMode
    {
        Unknown = 0,
        Active = 4,
        Passive = 5,
        Callback = 9
    }

    /// <summary>
    /// Members run without gaps from 0 to 13, so every integer in that range maps to a named state;
    /// eInit at 0 is the default a new VPNTunnel reports for State.
    /// </summary>
    public enum VPNState
    {
        eInit = 0,
        eSetupWan = 1,
        eReady = 2,
        eWaitForCb = 3,
        eDial = 4,
        eIncomingCall = 5,
        eProtocol = 6,
        eConnection = 7,
        eDisconnecting = 8,
        eCallBack = 9,
        eBundleConnect = 10,
        eProtocol2 = 11,
        eReserved = 12,
        eBundle = 13
    }

    /// <summary>
    /// Codes fall into numbered blocks whose names share a prefix (eIfc, eIke, eIpsec, and a plain
    /// block from 17153 up), plus eIcmpConnError at 275, which sits outside all of them.
    /// </summary>
    public enum VPNLastError
    {
        eNone = 0,
        eIcmpConnError = 275,
        /// <summary>
        /// Written in hex, 0x1101 is 4353, so this member sits directly before
        /// eIfcINoChannelAvailable at 4354 like its decimal neighbours.
        /// </summary>
        eIfcILicenseExceeded = 0x1101,
        eIfcINoChannelAvailable = 4354,
        eIfcINoRouteToRemoteGateway = 4355,
        eIfcINoPppTableEntryMatched = 4356,
        eIfcIConnectionTimeoutDynamic = 4357,
        eIfcIConnectionTimeoutIkeIpsec = 4358,
        eIfcINoPollTableEntryMatched = 4360,
        eIfcINameResolutionFailed = 4361,
        eIfcINegotiatorChargeLocked = 4369,
        eIfcINegotiatorTimeLocked = 4370,
        eIfcINegotiatorNoDialNumber = 4371,
        eIfcINegotiatorNoRemote = 4372,
        eIfcINegotiatorRemoteBlocked = 4373,
        eIfcINegotiatorNoMulticonnect = 4374,
        eIfcINegotiatorLineError = 4375,
        eIfcIPhysicalChargeLocked = 4385,
        eIfcIPhysicalTimeLocked = 4386,
        eIfcIPhysicalNoDialNumber = 4387,
        eIfcIPhysicalNoRemote = 4388,
        eIfcIPhysicalNoServerAddress = 4389,
        eIfcIPhysicalRemoteLocked = 4390,
        eIfcIPhysicalNoMulticonnect = 4391,
        eIfcIConnectionLimitReached = 4393,
        /// <summary>
        /// Each eIfcR member is its eIfcI namesake plus 256, e.g. eIfcINoChannelAvailable 4354 and
        /// eIfcRNoChannelAvailable 4610; the ConnectionLimitReached pair (4393 and 4649) follows
        /// the same offset.
        /// </summary>
        eIfcRLicenseExceeded = 4609,
        eIfcRNoChannelAvailable = 4610,
        eIfcRNoRouteToRemoteGateway = 4611,
        eIfcRNoPppTableEntryMatched = 4612,
        eIfcRConnectionTimeoutDynamic = 4613,
        eIfcRConnectionTimeoutIkeIpsec = 4614,
        eIfcRConnectionLimitReached = 4649,
        eIfcXLinePollingFailed = 4871,
        eIfcXGwInsideRemoteNetwork = 4874,
        eIfcXPhysicalLineError = 4904,
        /// <summary>
        /// The eIkeI and eIkeR blocks repeat the same suffixes 256 apart, e.g. NoProposalMatched at
        /// 8451 and 8707, and DpdTimeout at 8461 and 8717.
        /// </summary>
        eIkeINoProposalMatched = 8451,
        eIkeIIkeKeyMismatch = 8458,
        eIkeIDpdTimeout = 8461,
        eIkeIUnableToGetIssuerCert = 8462,
        eIkeIUnableToGetCrl = 8463,
        eIkeIUnableToDecryptCertSignature = 8464,
        eIkeIUnableToDecryptCrlSignature = 8465,
        eIkeIUnableToDecodeIssuerPublicKey = 8466,
        eIkeICertSignatureFailure = 8467,
        eIkeICrlSignatureFailure = 8468,
        eIkeICertNotYetValid = 8469,
        eIkeICertHasExpired = 8470,
        eIkeICrlNotYetValid = 8471,
        eIkeICrlHasExpired = 8472,
        eIkeIErrorInCertNotBeforeField = 8473,
        eIkeIErrorInCertNotAfterField = 8474,
        eIkeIErrorInCrlLastUpdateField = 8475,
        eIkeIErrorInCrlNextUpdateField = 8476,
        eIkeIOutOfMem = 8477,
        eIkeIDepthZeroSelfSignedCert = 8478,
        eIkeISelfSignedCertInChain = 8479,
        eIkeIUnableToGetIssuerCertLocally = 8480,
        eIkeIUnableToVerifyLeafSignature = 8481,
        eIkeICertChainTooLong = 8482,
        eIkeICertRevoked = 8483,
        eIkeIInvalidCa = 8484,
        eIkeIPathLengthExceeded = 8485,
        eIkeIInvalidPurpose = 8486,
        eIkeICertUntrusted = 8487,
        eIkeICertRejected = 8488,
        eIkeISubjectIssuerMismatch = 8489,
        eIkeIAkidSkidMismatch = 8490,
        eIkeIAkidIssuerSerialMismatch = 8491,
        eIkeIKeyusageNoCertsign = 8492,
        eIkeIUnableToGetCrlIssuer = 8493,
        eIkeIUnhandledCriticalExtension = 8494,
        eIkeIKeyusageNoCrlSign = 8495,
        eIkeIUnhandledCriticalCrlExtension = 8496,
        eIkeICrlHasExceededExceedance = 8497,
        eIkeIApplicationVerification = 8498,
        eIkeICertRevokedUnspecified = 8499,
        eIkeICertRevokedKeyCompromise = 8500,
        eIkeICertRevokedCaCompromise = 8501,
        eIkeICertRevokedAffiliationChanged = 8502,
        eIkeICertRevokedSuperseded = 8503,
        eIkeICertRevokedCessationOfOperation = 8504,
        eIkeICertRevokedCertificateHold = 8505,
        eIkeICertRevokedRemoveFromCrl = 8506,
        eIkeICertRevokedPrivilegeWithdrawn = 8507,
        eIkeICertRevokedAACompromise = 8508,
        eIkeICertRevokedUnknownReason = 8509,
        /// <summary>
        /// eIkeIOutOfMem (8477) and eIkeIOutOfMemory (8702) are separate members with different
        /// values, so code that handles one does not handle the other.
        /// </summary>
        eIkeIOutOfMemory = 8702,
        eIkeIGeneralFailure = 8703,
        eIkeRLicenseExceeded = 8705,
        eIkeRExchangeTypeMismatch = 8706,
        eIkeRNoProposalMatched = 8707,
        eIkeRIkeGroupMismatch = 8708,
        eIkeRLifeTypeUnsupported = 8709,
        eIkeRLifeDurationMismatch = 8710,
        eIkeRIdTypeUnsupported = 8711,
        eIkeRIdTypeMismatch = 8712,
        eIkeRNoRuleMatchedId = 8713,
        eIkeRIkeKeyMismatch = 8714,
        eIkeRLicenseDemosnExceeded = 8715,
        eIkeRLicenseSnExceeded = 8716,
        eIkeRDpdTimeout = 8717,
        eIkeRUnableToGetIssuerCert = 8718,
        eIkeRUnableToGetCrl = 8719,
        eIkeRUnableToDecryptCertSignature = 8720,
        eIkeRUnableToDecryptCrlSignature = 8721,
        eIkeRUnableToDecodeIssuerPublicKey = 8722,
        eIkeRCertSignatureFailure = 8723,
        eIkeRCrlSignatureFailure = 8724,
        eIkeRCertNotYetValid = 8725,
        eIkeRCertHasExpired = 8726,
        eIkeRCrlNotYetValid = 8727,
        eIkeRCrlHasExpired = 8728,
        eIkeRErrorInCertNotBeforeField = 8729,
        eIkeRErrorInCertNotAfterField = 8730,
        eIkeRErrorInCrlLastUpdateField = 8731,
        eIkeRErrorInCrlNextUpdateField = 8732,
        eIkeROutOfMem = 8733,
        eIkeRDepthZeroSelfSignedCert = 8734,
        eIkeRSelfSignedCertInChain = 8735,
        eIkeRUnableToGetIssuerCertLocally = 8736,
        eIkeRUnableToVerifyLeafSignature = 8737,
        eIkeRCertChainTooLong = 8738,
        eIkeRCertRevoked = 8739,
        eIkeRInvalidCa = 8740,
        eIkeRPathLengthExceeded = 8741,
        eIkeRInvalidPurpose = 8742,
        eIkeRCertUntrusted = 8743,
        eIkeRCertRejected = 8744,
        eIkeRSubjectIssuerMismatch = 8745,
        eIkeRAkidSkidMismatch = 8746,
        eIkeRAkidIssuerSerialMismatch = 8747,
        eIkeRKeyusageNoCertsign = 8748,
        eIkeRUnableToGetCrlIssuer = 8749,
        eIkeRUnhandledCriticalExtension = 8750,
        eIkeRKeyusageNoCrlSign = 8751,
        eIkeRUnhandledCriticalCrlExtension = 8752,
        eIkeRCrlHasExceededExceedance = 8753,
        eIkeRApplicationVerification = 8754,
        eIkeRCertRevokedUnspecified = 8755,
        eIkeRCertRevokedKeyCompromise = 8756,
        eIkeRCertRevokedCaCompromise = 8757,
        eIkeRCertRevokedAffiliationChanged = 8758,
        eIkeRCertRevokedSuperseded = 8759,
        eIkeRCertRevokedCessationOfOperation = 8760,
        eIkeRCertRevokedCertificateHold = 8761,
        eIkeRCertRevokedRemoveFromCrl = 8762,
        eIkeRCertRevokedPrivilegeWithdrawn = 8763,
        eIkeRCertRevokedAACompromise = 8764,
        eIkeRCertRevokedUnknownReason = 8765,
        eIkeRConnLimitReached = 8784,
        eIkeROutOfMemory = 8958,
        eIkeRGeneralFailure = 8959,
        /// <summary>
        /// The 256 offset holds here too: eIpsecINoProposalMatched 12546 against
        /// eIpsecRNoProposalMatched 12802.
        /// </summary>
        eIpsecINoProposalMatched = 12546,
        eIpsecRNoRuleMatchedIds = 12801,
        eIpsecRNoProposalMatched = 12802,
        eIpsecRPfsGroupMismatch = 12803,
        /// <summary>
        /// This block runs without gaps from 17153 to 17162.
        /// </summary>
        eRemoteDisconnected = 17153,
        eManualDisconnect = 17154,
        eShortholdExpired = 17155,
        ePhysicalDisconnected = 17156,
        eInvalidPhysicalChannel = 17157,
        eDynamicVpnReconnect = 17158,
        eConfigurationChanged = 17159,
        eRemovedFromConfig = 17160,
        eBackupEstablished = 17161,
        eBackupEnd = 17162,
    }

    /// <summary>
    /// Values run from 0 to 6 with Unknown at 0, so an unset field reads as Unknown rather than
    /// Down.
    /// </summary>
    public enum DSLState
    {
        Unknown = 0,
        Down = 1,
        Idle = 2,
        Handshake = 3,
        Training = 4,
        Showtime = 5,
        Shutdown = 6
    }

    /// <summary>
    /// Because No is 0 and Yes is 1, a raw 0 or 1 flag can be cast straight to this type; any other
    /// integer gives an unnamed value.
    /// </summary>
    public enum WLAN_OPERATING
    {
        No = 0,
        Yes = 1
    }

    /// <summary>
    /// No at 0 is also the default, so an unset alarm field reads as no alarm.
    /// </summary>
    public enum WLAN_ALARM_STATE
    {
        No = 0,
        PhySignal = 1,
        TotalRetries = 2,
        TxErrors = 3
    }

    /// <summary>
    /// Members run without gaps from 0 to 7, with eUnknown as the default.
    /// </summary>
    public enum WLANMgmtState
    {
        eUnknown = 0,
        eInitScepClient = 1,
        eCertReqSent = 2,
        eReady = 3,
        eTimeNotSet = 4,
        eNoRandom = 5,
        eSubcaInitScep = 6,
        eDisabled = 7
    }

    /// <summary>
    /// Read in hex, each group shares its upper byte and the low byte counts channels from 1: 257
    /// to 260 are 0x101 to 0x104, and 513 is 0x201.
    /// </summary>
    public enum ConnectionIFC
    {
        eCh01 = 257,
        eCh02 = 258,
        eCh03 = 259,
        eCh04 = 260,
        eModem = 513,
        /// <summary>
        /// 2049 to 2056 are 0x801 to 0x808: one upper byte, with channels 1 to 8 in the low byte.
        /// </summary>
        eDslCh1 = 2049,
        eDslCh2 = 2050,
        eDslCh3 = 2051,
        eDslCh4 = 2052,
        eDslCh5 = 2053,
        eDslCh6 = 2054,
        eDslCh7 = 2055,
        eDslCh8 = 2056,
        /// <summary>
        /// 8193 to 8200 are 0x2001 to 0x2008, and the same pattern holds for the next group at
        /// 0x4001 to 0x4008.
        /// </summary>
        eAdsl1 = 8193,
        eAdsl2 = 8194,
        eAdsl3 = 8195,
        eAdsl4 = 8196,
        eAdsl5 = 8197,
        eAdsl6 = 8198,
        eAdsl7 = 8199,
        eAdsl8 = 8200,
        eVdsl1 = 16385,
        eVdsl2 = 16386,
        eVdsl3 = 16387,
        eVdsl4 = 16388,
        eVdsl5 = 16389,
        eVdsl6 = 16390,
        eVdsl7 = 16391,
        eVdsl8 = 16392
    }

    /// <summary>
    /// Holds one tunnel's values with no check or logic. State and LastError start at their enums'
    /// zero members (eInit and eNone) until a caller assigns them.
    /// </summary>
    public class VPNTunnel
    {
        /// <summary>
        /// -1 marks a mode that was never set, as distinct from any value a caller assigns.
        /// </summary>
        private int vpnMode = -1;

        /// <summary>
        /// Peer and PhysCon start empty rather than null, so reading them before assignment gives
        /// an empty string.
        /// </summary>
        private string peer = string.Empty;

        private string physCon = string.Empty;

        private VPNState state;

        private VPNLastError lastError;

        /// <summary>
        /// Returns the stored integer as is: a value never assigned stays -1, and no range is
        /// enforced.
        /// </summary>
        public int VpnMode
        {
            get
            {
                return vpnMode;
            }
            set
            {
                vpnMode = value;
            }
        }

        public string Peer
        {
            get
            {
                return peer;
            }
            // The setter stores any value, null included, so the empty-string default holds only
            // until the first assignment.
            set
            {
                peer = value;
            }
        }

        public string PhysCon
        {
            get
            {
                return physCon;
            }
            // Like Peer, this stores whatever it is given with no trimming or null check.
            set
            {
                physCon = value;
            }
        }

        public VPNState State
        {
            get
            {
                return state;
            }
            // Any VPNState value is stored, including an integer cast that matches no member.
            set
            {
                state = value;
            }
        }

        public VPNLastError LastError
        {
            get
            {
                return lastError;
            }
            // Any VPNLastError value is stored unchecked; eNone stays until a caller assigns an
            // error.
            set
            {
                lastError = value;
            }
        }
    }
}
