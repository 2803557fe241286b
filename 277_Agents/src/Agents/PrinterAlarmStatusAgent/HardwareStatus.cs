/*
 * Named hardware status codes, numbered 1 to 5.
 */
namespace Agents.PrinterAlarmStatusAgent
{
    public enum HardwareStatus
    {
        unknown = 1,
        running = 2,
        warning = 3,
        testing = 4,
        down = 5
    }
}
