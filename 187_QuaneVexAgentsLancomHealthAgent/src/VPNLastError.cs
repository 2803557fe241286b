/*
 * Names last-error codes whose hex digits form a layout. The top digit picks a family: 1 for eIfc,
 * 2 for eIke, 3 for eIpsec and 4 for the eRemoteDisconnected group. The next digit separates the
 * I, R and X variants, and the low byte numbers the error. For example, eIkeRDpdTimeout 0x220D has
 * the same low byte as eIkeIDpdTimeout 0x210D. Unnamed codes can still be cast into this type;
 * they then print as plain numbers.
 */
namespace QuaneVex.Agents.LancomHealthAgent
{
    public enum VPNLastError
    {
        /// <summary>
        /// eNone is zero, so a default-initialised field, or the result of a failed Enum.TryParse,
        /// reads as no error.
        /// </summary>
        eNone = 0x00,
        /// <summary>
        /// Apart from eNone, this is the only member outside the four-digit layout: 0x113 &amp;
        /// 0xF000 gives 0, not 0x1000.
        /// </summary>
        eIcmpConnError = 0x113,
        /// <summary>
        /// Low bytes 0x01 to 0x06 appear again in the 0x12xx block with the same names, so eIfcR
        /// values 0x1201 to 0x1206 equal the matching eIfcI value plus 0x100.
        /// </summary>
        eIfcILicenseExceeded                = 0x1101,   // 4353
        eIfcINoChannelAvailable             = 0x1102,
        eIfcINoRouteToRemoteGateway         = 0x1103,
        eIfcINoPppTableEntryMatched         = 0x1104,
        eIfcIConnectionTimeoutDynamic       = 0x1105,   // 4357
        eIfcIConnectionTimeoutIkeIpsec      = 0x1106,
        /// <summary>
        /// 0x1107 is skipped, as are 0x1110, 0x1118 to 0x1120 and 0x1128, so a range check on this
        /// block cannot stand in for Enum.IsDefined.
        /// </summary>
        eIfcINoPollTableEntryMatched        = 0x1108,   // 4360
        eIfcINameResolutionFailed           = 0x1109,   // Name konnte nicht aufgelöst werden
        /// <summary>
        /// The Negotiator run 0x1111 to 0x1117 and the Physical run 0x1121 to 0x1127 share names
        /// only at last digits 1 to 4 (Charge, Time, NoDialNumber, NoRemote); from 5 to 7 their
        /// names differ.
        /// </summary>
        eIfcINegotiatorChargeLocked         = 0x1111,
        eIfcINegotiatorTimeLocked           = 0x1112,
        eIfcINegotiatorNoDialNumber         = 0x1113,
        eIfcINegotiatorNoRemote             = 0x1114,
        eIfcINegotiatorRemoteBlocked        = 0x1115,
        eIfcINegotiatorNoMulticonnect       = 0x1116,
        eIfcINegotiatorLineError            = 0x1117,
        eIfcIPhysicalChargeLocked           = 0x1121,
        eIfcIPhysicalTimeLocked             = 0x1122,
        eIfcIPhysicalNoDialNumber           = 0x1123,
        eIfcIPhysicalNoRemote               = 0x1124,
        eIfcIPhysicalNoServerAddress        = 0x1125,
        eIfcIPhysicalRemoteLocked           = 0x1126,
        eIfcIPhysicalNoMulticonnect         = 0x1127,
        eIfcIConnectionLimitReached         = 0x1129,   // Appdefinierte Verbindungsanzahl erreicht
        eIfcRLicenseExceeded                = 0x1201,
        eIfcRNoChannelAvailable             = 0x1202,
        eIfcRNoRouteToRemoteGateway         = 0x1203,
        eIfcRNoPppTableEntryMatched         = 0x1204,
        eIfcRConnectionTimeoutDynamic       = 0x1205,
        eIfcRConnectionTimeoutIkeIpsec      = 0x1206,
        eIfcRConnectionLimitReached         = 0x1229,   //4649
        eIfcXLinePollingFailed              = 0x1307,
        eIfcXGwInsideRemoteNetwork          = 0x130A,     // 4874
        eIfcXPhysicalLineError              = 0x1328,     // 4904
        eIkeINoProposalMatched              = 0x2103,    //8451
        eIkeIIkeKeyMismatch                 = 0x210A,    // 8458
        eIkeIDpdTimeout                     = 0x210D,
        eIkeIUnableToGetIssuerCert          = 0x210E,    //8462
        eIkeIUnableToGetCrl                 = 0x210F,    //8463
        eIkeIUnableToDecryptCertSignature   = 0x2110,    //8464
        eIkeIUnableToDecryptCrlSignature    = 0x2111,    //8465
        eIkeIUnableToDecodeIssuerPublicKey  = 0x2112,    //8466
        eIkeICertSignatureFailure           = 0x2113,    //8467
        eIkeICrlSignatureFailure            = 0x2114,    //8468
        eIkeICertNotYetValid                = 0x2115,    //8469
        eIkeICertHasExpired                 = 0x2116,    //8470
        eIkeICrlNotYetValid                 = 0x2117,    //8471
        eIkeICrlHasExpired                  = 0x2118,    //8472
        eIkeIErrorInCertNotBeforeField      = 0x2119,    //8473
        eIkeIErrorInCertNotAfterField       = 0x211A,    //8474
        eIkeIErrorInCrlLastUpdateField      = 0x211B,    //8475
        eIkeIErrorInCrlNextUpdateField      = 0x211C,    //8476
        /// <summary>
        /// eIkeIOutOfMem 0x211D and eIkeIOutOfMemory 0x21FE are separate values, so a test for one
        /// name misses the other; the R run repeats this pair at 0x221D and 0x22FE.
        /// </summary>
        eIkeIOutOfMem                       = 0x211D,    //8477
        eIkeIDepthZeroSelfSignedCert        = 0x211E,    //8478

        eIkeISelfSignedCertInChain          = 0x211F,    //8479
        eIkeIUnableToGetIssuerCertLocally   = 0x2120,    //8480
        eIkeIUnableToVerifyLeafSignature    = 0x2121,    //8481
        eIkeICertChainTooLong               = 0x2122,    //8482
        eIkeICertRevoked                    = 0x2123,    //8483
        eIkeIInvalidCa                      = 0x2124,    //8484
        eIkeIPathLengthExceeded             = 0x2125,    //8485
        eIkeIInvalidPurpose                 = 0x2126,    //8486
        eIkeICertUntrusted                  = 0x2127,    //8487
        eIkeICertRejected                   = 0x2128,    //8488
        eIkeISubjectIssuerMismatch          = 0x2129,    //8489
        eIkeIAkidSkidMismatch               = 0x212A,    //8490
        eIkeIAkidIssuerSerialMismatch       = 0x212B,    //8491
        eIkeIKeyusageNoCertsign             = 0x212C,    //8492
        eIkeIUnableToGetCrlIssuer           = 0x212D,    //8493
        eIkeIUnhandledCriticalExtension     = 0x212E,    //8494
        eIkeIKeyusageNoCrlSign              = 0x212F,    //8495
        eIkeIUnhandledCriticalCrlExtension  = 0x2130,    //8496
        eIkeICrlHasExceededExceedance       = 0x2131,    //8497
        eIkeIApplicationVerification        = 0x2132,    //8498
        eIkeICertRevokedUnspecified         = 0x2133,    //8499
        eIkeICertRevokedKeyCompromise       = 0x2134,    //8500
        eIkeICertRevokedCaCompromise        = 0x2135,    //8501
        eIkeICertRevokedAffiliationChanged  = 0x2136,    //8502
        eIkeICertRevokedSuperseded          = 0x2137,    //8503
        eIkeICertRevokedCessationOfOperation= 0x2138,    //8504
        eIkeICertRevokedCertificateHold     = 0x2139,    //8505
        eIkeICertRevokedRemoveFromCrl       = 0x213A,    //8506
        eIkeICertRevokedPrivilegeWithdrawn  = 0x213B,    //8507
        eIkeICertRevokedAACompromise        = 0x213C,    //8508
        eIkeICertRevokedUnknownReason       = 0x213D,    //8509
        /// <summary>
        /// 0x213E to 0x21FD have no name; the run ends at low bytes 0xFE and 0xFF.
        /// </summary>
        eIkeIOutOfMemory                    = 0x21FE,    //8702
        eIkeIGeneralFailure                 = 0x21FF,    //8703

        eIkeRLicenseExceeded                = 0x2201,    //8705
        eIkeRExchangeTypeMismatch           = 0x2202,    //8706
        eIkeRNoProposalMatched              = 0x2203,    //8707
        eIkeRIkeGroupMismatch               = 0x2204,    //8708
        eIkeRLifeTypeUnsupported            = 0x2205,    //8709
        eIkeRLifeDurationMismatch           = 0x2206,    //8710
        eIkeRIdTypeUnsupported              = 0x2207,    //8711
        eIkeRIdTypeMismatch                 = 0x2208,    //8712
        eIkeRNoRuleMatchedId                = 0x2209,    //8713
        eIkeRIkeKeyMismatch                 = 0x220A,    //8714
        /// <summary>
        /// With eIkeRLicenseExceeded at 0x2201, this makes three license codes in the R run.
        /// </summary>
        eIkeRLicenseDemosnExceeded          = 0x220B,    //8715
        eIkeRLicenseSnExceeded              = 0x220C,    //8716
        eIkeRDpdTimeout                     = 0x220D,    //8717
        eIkeRUnableToGetIssuerCert          = 0x220E,    //8718
        eIkeRUnableToGetCrl                 = 0x220F,    //8719
        eIkeRUnableToDecryptCertSignature   = 0x2210,    //8720
        eIkeRUnableToDecryptCrlSignature    = 0x2211,    //8721
        eIkeRUnableToDecodeIssuerPublicKey  = 0x2212,    //8722
        eIkeRCertSignatureFailure           = 0x2213,    //8723
        eIkeRCrlSignatureFailure            = 0x2214,    //8724

        eIkeRCertNotYetValid                = 0x2215,    //8725
        eIkeRCertHasExpired                 = 0x2216,    //8726
        eIkeRCrlNotYetValid                 = 0x2217,    //8727
        eIkeRCrlHasExpired                  = 0x2218,    //8728
        eIkeRErrorInCertNotBeforeField      = 0x2219,    //8729
        eIkeRErrorInCertNotAfterField       = 0x221A,    //8730
        eIkeRErrorInCrlLastUpdateField      = 0x221B,    //8731
        eIkeRErrorInCrlNextUpdateField      = 0x221C,    //8732
        eIkeROutOfMem                       = 0x221D,    //8733
        eIkeRDepthZeroSelfSignedCert        = 0x221E,    //8734
        eIkeRSelfSignedCertInChain          = 0x221F,    //8735
        eIkeRUnableToGetIssuerCertLocally   = 0x2220,    //8736
        eIkeRUnableToVerifyLeafSignature    = 0x2221,    //8737
        eIkeRCertChainTooLong               = 0x2222,    //8738
        eIkeRCertRevoked                    = 0x2223,    //8739
        eIkeRInvalidCa                      = 0x2224,    //8740
        eIkeRPathLengthExceeded             = 0x2225,    //8741
        eIkeRInvalidPurpose                 = 0x2226,    //8742
        eIkeRCertUntrusted                  = 0x2227,    //8743
        eIkeRCertRejected                   = 0x2228,    //8744
        eIkeRSubjectIssuerMismatch          = 0x2229,    //8745
        eIkeRAkidSkidMismatch               = 0x222A,    //8746
        eIkeRAkidIssuerSerialMismatch       = 0x222B,    //8747
        eIkeRKeyusageNoCertsign             = 0x222C,    //8748
        eIkeRUnableToGetCrlIssuer           = 0x222D,    //8749
        eIkeRUnhandledCriticalExtension     = 0x222E,    //8750
        eIkeRKeyusageNoCrlSign              = 0x222F,    //8751
        eIkeRUnhandledCriticalCrlExtension  = 0x2230,    //8752
        eIkeRCrlHasExceededExceedance       = 0x2231,    //8753
        eIkeRApplicationVerification        = 0x2232,    //8754
        eIkeRCertRevokedUnspecified         = 0x2233,    //8755
        eIkeRCertRevokedKeyCompromise       = 0x2234,    //8756
        eIkeRCertRevokedCaCompromise        = 0x2235,    //8757
        eIkeRCertRevokedAffiliationChanged  = 0x2236,    //8758
        eIkeRCertRevokedSuperseded          = 0x2237,    //8759
        eIkeRCertRevokedCessationOfOperation= 0x2238,    //8760
        eIkeRCertRevokedCertificateHold     = 0x2239,    //8761
        eIkeRCertRevokedRemoveFromCrl       = 0x223A,    //8762
        eIkeRCertRevokedPrivilegeWithdrawn  = 0x223B,    //8763
        eIkeRCertRevokedAACompromise        = 0x223C,    //8764
        eIkeRCertRevokedUnknownReason       = 0x223D,    //8765

        eIkeRConnLimitReached               = 0x2250,    //8784

        eIkeROutOfMemory                    = 0x22FE,    //8958
        eIkeRGeneralFailure                 = 0x22FF,    //8959
        eIpsecINoProposalMatched            = 0x3102,    //12546
        eIpsecRNoRuleMatchedIds             = 0x3201,    //12801
        eIpsecRNoProposalMatched            = 0x3202,    //12802
        eIpsecRPfsGroupMismatch             = 0x3203,    //12803
        /// <summary>
        /// The 0x43xx codes run without gaps from 0x4301 to 0x430A, so a range check covers this
        /// family exactly.
        /// </summary>
        eRemoteDisconnected             = 0x4301,
        eManualDisconnect               = 0x4302,
        eShortholdExpired               = 0x4303,
        ePhysicalDisconnected           = 0x4304,
        eInvalidPhysicalChannel         = 0x4305,
        eDynamicVpnReconnect            = 0x4306,
        eConfigurationChanged           = 0x4307,
        eRemovedFromConfig              = 0x4308,
        eBackupEstablished              = 0x4309,
        eBackupEnd                      = 0x430A,
    }
}
