/*
 * Numbered failure kinds carried by MailRobotException: 1 to 4 for connection, login and sending
 * faults, 50 to 53 for EWS and date faults, 99 and 100 unclassified.
 */
namespace QuaneVex.Agents.MailRobotAgent
{
    /// <summary>
    /// Describes all possible errorcases
    /// </summary>
    public enum ErrorCase
    {
        ServerNotFound = 1,
        ServerNotAvailable = 2,
        CredentialErr = 3,
        SMTPSendFailure = 4,
       
        EWS_AutodiscoverError =50,
        EWS_UnsupportedVersion = 51,
        EWS_RequestError = 52,
        
        DateParseProblems = 53,

        UnknownSendErr = 99,
        UnknownError = 100};
}
