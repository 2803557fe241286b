namespace QuaneVex.Agents.LancomHealthAgent
{
    /// <summary>
    /// Schalenmodell mit QMI als Kern.
    /// </summary>
    /// <remarks><see cref="eWaitForDevice"/> und <see cref="ePinMissing"/> bzw. <see cref="eHwPoll"/> und <see cref="eGpsPoll"/> wurden notgedrungen zusammengelegt,
    /// da es sich zwischen den Modems Netgear MR5100 und Sierra Wireless EM7455 nicht korrekt abbildet.</remarks>
    public enum MobileState
    {
        /// <summary>
        /// Values run contiguously from 0x00 to 0x13, so any reported value above 0x13 has no name.
        /// </summary>
        eDeactivated    = 0x00,
        eDeviceDetection= 0x01,
        eReset          = 0x02,
        eInitializing   = 0x03,
        eModemId        = 0x04,
        eReady          = 0x05,
        eConnecting     = 0x06,
        ePassConnecting = 0x07,
        eDataMode       = 0x08,
        eNetworkScan    = 0x09,
        eSetPin         = 0x0A,
        ePinInvalid     = 0x0B,
        eUnexpectedResponse = 0x0C,
        ePukRequired    = 0x0D,
        eNetwork        = 0x0E,
        /// <summary>
        /// eWaitForDevice and ePinMissing, like eGpsPoll and eHwPoll, are treated as one state per
        /// the remark above, so checks should accept either value of a pair.
        /// </summary>
        eWaitForDevice  = 0x0F,
        ePinMissing     = 0x10,
        eGpsPoll        = 0x11,
        eHwPoll         = 0x12,
        eNetworkScanExtended   = 0x13,
    }
}
