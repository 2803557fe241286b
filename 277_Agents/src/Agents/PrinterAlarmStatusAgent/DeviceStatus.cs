/*
 * Named device status codes, numbered 1 to 5.
 */
namespace Agents.PrinterAlarmStatusAgent
{
    /// <summary>
    /// Device status
    /// </summary>
    public enum DeviceStatus
    {
        unknown = 1,
        running = 2,
        warning = 3,
        testing = 4,
        down = 5
    }
}
