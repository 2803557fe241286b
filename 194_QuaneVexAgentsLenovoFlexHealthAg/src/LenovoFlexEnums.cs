/*
 * Integer-backed enums naming blade sub-states, chassis components, cooling zone and fan states,
 * health levels and chassis test results, with every member explicitly numbered.
 */
using System;

namespace QuaneVex.Agents.LenovoFlexHealthAgent
{
    public enum BladeSubState : Int32
    {
        Unknown = 0,
        Good = 1,
        Warning = 2,
        Critical = 3,
        KernelMode = 4,
        discovering = 5,
        commError = 6,
        noPower = 7,
        flashing = 8,
        initFailure = 9,
        insufficientPower = 10,
        powerDenied = 11,
        maintMode = 12,
        firehoseDump = 13,
    }

    /// <summary>
    /// Numbered in separate ranges: blades 1–14, switch modules 41–44, management modules 61–62 and
    /// fans 81–90. No member is 0, so default(Component) and any number in the gaps are undefined
    /// values.
    /// </summary>
    public enum Component : Int32
    {
        Blade1 = 1,
        Blade2 = 2,
        Blade3 = 3,
        Blade4 = 4,
        Blade5 = 5,
        Blade6 = 6,
        Blade7 = 7,
        Blade8 = 8,
        Blade9 = 9,
        Blade10 = 10,
        Blade11 = 11,
        Blade12 = 12,
        Blade13 = 13,
        Blade14 = 14,
        Switch_Module1 = 41,
        Switch_Module2 = 42,
        Switch_Module3 = 43,
        Switch_Module4 = 44,
        Mgmt_Module1 = 61,
        Mgmt_Module2 = 62,
        Fan1 = 81,
        Fan2 = 82,
        Fan3 = 83,
        Fan4 = 84,
        Fan5 = 85,
        Fan6 = 86,
        Fan7 = 87,
        Fan8 = 88,
        Fan9 = 89,
        Fan10 = 90,
    }

    public enum CoolingZoneState : Int32
    {
        Unknown = 0,
        Good = 1,
        Warning = 2,
        Bad = 3,
    }

    public enum FanState : Int32
    {
        Unknown = 0,
        Good = 1,
        Warning = 2,
        Bad = 3
    }

    public enum HealthState : Int32
    {
        /// <summary>
        /// The values are not consecutive: 0, 2, 4 and 255.
        /// </summary>
        Critical = 0,
        NonCritical = 2,
        SystemLevel = 4,
        Normal = 255,
    }

    public enum TestChassisResult : Int32
    {
        /// <summary>
        /// OK aliases Test_Succeeded, so both equal 0, and ToString on that value may return either
        /// name.
        /// </summary>
        OK = Test_Succeeded,
        Test_Succeeded = 0,
        Test_Failed = 1,
    }
}
