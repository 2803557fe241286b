/*
 * Module states; AviraStatusInfo casts WMI status numbers here, using NotMentioned for absent
 * properties.
 */
namespace QuaneVex.Agents.Antivirus
{
    public enum AviraServiceStates : int
    {
        Error = 0,
        NotInstalled = 1,
        Enabled = 2,
        Disabled = 3,
        ServiceStopped = 4,
        TurnedOff = 5,
        InternalError = 6,
        NotMentioned = 7
    }
}
