/*
 * Interface operational states numbered one to seven, matching the SNMP ifOperStatus values.
 */
namespace SecurePointHealthAgent
{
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
}
