/*
 * Status codes for health and license results.
 */
namespace QuaneVex.Agents.NetmailArchiveHealthAgent
{
    public enum SimpleStatus
    {
        ERROR = 0,
        OK = 1
    }

    public enum AdvancedStatus
    {
        ALL_FAILED = 0,
        SOME_SUCCESSFULL = 1,
        ALL_SUCCESSFULL = 2
    }

    public enum LicenseStatus
    {
        OK = 0,
        /// <summary>
        /// VALID is an alias of OK, so both equal 0.
        /// </summary>
        VALID = OK,
        Expired = 1,
        Invalid = 3,
        FileError = 6,
        TechnicalError = 7
    }
}
