/*
 * On/off state of a rule, cast from its numeric registry field.
 */
namespace QuaneVex.Agents.McAfeeVirusScanEnterprisolmeDor
{
    public enum RuleState
    {
        OFF = 0,
        ON = 1
    }
}
