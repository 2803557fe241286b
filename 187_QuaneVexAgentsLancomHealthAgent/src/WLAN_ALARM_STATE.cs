/*
 * Alarm codes 0 to 3; No and eOk share the value zero.
 */
namespace QuaneVex.Agents.LancomHealthAgent
{
    public enum WLAN_ALARM_STATE
    {
        No = 0,
        eOk = No,
        PhySignal = 0x01,
        TotalRetries = 0x02,
        TxErrors = 0x03,
    }
}
