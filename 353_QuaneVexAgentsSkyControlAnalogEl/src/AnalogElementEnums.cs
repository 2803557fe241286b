/*
 * Codes the check agent uses to read a table row. ElementStatus is for the state column and
 * ElementType is for the type column. The agent maps any code missing here to UNKNOWN.
 */
namespace QuaneVex.Agents.SkyControlAnalogElementCheckAgent
{
    // Analog Option enums
    public enum ElementStatus
    {
        NORMAL = 1,
        LOW = 2,
        WARNING = 3,
        ALARM = 4,
        ON = 5,
        OFF = 6,
        NOT_CONNECTED = 7,
        PULSE = 8,
        UNKNOWN = -1
    };//eof enum

    public enum ElementType
    {
        NO_SENSOR = 0,
        TEMPERATURE = 1,
        HUMIDITY = 2,
        AIRFLOW = 3,
        ANALOG_VOLTAGE = 4,
        MOTION = 5,
        MAGNET = 6,
        BUTTON = 7,
        SMOKE = 8,
        SHOCK = 9,
        WATER = 10,
        WEBCAM = 11,
        /// <summary>
        /// The numbering has gaps: 12, 13 and 22 to 63, among others, are absent. A type code such
        /// as 12 is therefore reported as UNKNOWN.
        /// </summary>
        POWER = 14,
        GAS = 15,
        LIQUID_LEVEL = 16,
        PRESSURE = 17,
        ANALOG_VOLTAGE_ONE = 18,
        CURRENT = 19,
        ANOLOG_VOLTAGE_TWO = 20,
        TARIF = 21,
        ELECTRON_RELAY = 64,
        INDUCT_RELEAY = 65,
        SIGNAL = 66,
        MAIL = 80,
        SNMPTRAP = 81,
        READER = 128,
        UNKNOWN = -1
    };//eof enum

}
