/*
 * Named cover states; only some codes between 1 and 6 are defined.
 */
namespace Agents.PrinterAlarmStatusAgent
{
    public enum CoverStatus
    {
        other = 1,
        coverOpen = 3,
        coverClosed = 4,
        interlockOpen = 5,
        interlockClosed = 6
    }
}
