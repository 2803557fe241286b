/*
 * Names the integer codes read from the sensor table's location and condition columns. The check
 * treats only CommonStatus.OK as healthy and prints locations by name.
 */
namespace QuaneVex.Agents.HPInsightTemperatureCheckAgent
{
    public enum TempLocation
    {
        OTHER = 1,
        UNKNOWN = 2,
        SYSTEM = 3,
        SYSTEM_BOARD = 4,
        IO_BOARD = 5,
        CPU = 6,
        MEMORY = 7,
        STORAGE = 8,
        REMOVABLE_MEDIA = 9,
        POWER_SUPPLY = 10,
        AMBIENT = 11,
        CHASSIS = 12,
        BRIDGE_CARD = 13
    };

    /* Status */
    public enum CommonStatus
    {
        UNKNOWN = 1,
        OK = 2,
        DEGRADED = 3,
        FAILED = 4
    };
}
