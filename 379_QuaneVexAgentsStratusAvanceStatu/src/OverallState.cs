/*
 * Names the numeric overall status codes that the status agent reads over SNMP.
 */
namespace QuaneVex.Agents.StratusAvanceStatusAgent
{
    public enum OverallState : int { Unsupported = 1, Healthy = 2, SystemFault = 3, SystemDown = 4 };
}
