/*
 * Defines the numeric codes the CyberPower helper uses for self-test, UPS, battery and output
 * states. The explicit values pin each member to a fixed number, so the two self-test enums and
 * the personal enums keep separate numbering.
 */
namespace QuaneVex.Agents.CyberPowerUSVAgent
{
    public enum TestResult
    {
        Passed = 1,
        Warning = 2,
        Error = 3,
        Aborted = 4,
        InProgress = 5,
        NoTestInitiated = 6
    }

    public enum NewTestResult
    {
        NOT_DEFINED = -999,
        OK = 1,
        Failed = 2,
        InvalidTest = 3,
        TestInProgress = 4
    }

    public enum Personal_UpsState
    {
        OK = 0,
        Unknown = 999
    }

    public enum Personal_BatState
    {
        /// <summary>
        /// NORMAL and OK share the value 0, so both names stand for the same code.
        /// </summary>
        NORMAL = OK, // name the funcs use; before OK so ToString() gives OK
        OK = 0,
        Unknown = 999
    }

    public enum OutputState
    {
        Other = 1,
        None = 2,
        Normal = 3,
        Bypass = 4,
        Battery = 5,
        Booster = 6,
        Reducer = 7
    }

    public enum UPSState
    {
        Normal = 1,
        Overheat = 2,
        HardwareFault = 3
    }

    public enum BatteryState
    {
        Unknown = 1,
        Normal = 2,
        Low = 3,
        Depleted = 4
    }
}
