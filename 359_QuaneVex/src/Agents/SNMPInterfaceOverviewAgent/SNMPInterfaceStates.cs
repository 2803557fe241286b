/*
 * Two enums name the numeric admin and operational interface states, numbered as in the IF-MIB
 * ifAdminStatus and ifOperStatus values.
 */
namespace Agents.SNMPInterfaceOverviewAgent
{
    #region  interfaces

    public enum AdminState
    {
        UP = 1,
        DOWN = 2,
        TESTING = 3
    }

    public enum OperState
    {
        UP = 1,
        DOWN = 2,
        TESTING = 3,
        UNKNOWN = 4,
        DORMANT = 5,
        NOT_PRESENT = 6,
        LOWER_LAYER_DOWN = 7
    }
    #endregion
}
