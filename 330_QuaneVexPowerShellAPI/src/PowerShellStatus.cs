/*
 * Severity levels of a script result, serialized by name and parsed back by name.
 */
namespace QuaneVex.PowerShell.API
{
    public enum PowerShellStatus
    {
        OK = 0,
        WARNING = 1,
        ERROR = 2,
        CRITICAL = 3
    }
}
