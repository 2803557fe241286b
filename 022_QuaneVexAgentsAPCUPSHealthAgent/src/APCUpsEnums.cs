/*
 * Defines the enumerations that classify APC UPS readings: battery state, output state, battery
 * replacement status, transfer reason and self-test result. Every member is 1 or higher, so a
 * default zero value matches no named member, and each enum places its unknown case differently.
 */
namespace QuaneVex.Agents.APCUPSHealthAgent
{
    /// <summary>
    /// UPS States
    /// </summary>
    public enum BatteryState
    {
        /// <summary>
        /// Unknown is the first member here, at 1.
        /// </summary>
        UNKNOWN = 1,
        NORMAL = 2,
        LOW = 3,
        FAULTY = 4,
    }

    /// <summary>
    /// POSSIBLE OUTPUT STATES
    /// </summary>
    public enum OutputState
    {
        unknown = 1,
        online = 2,
        onBattery = 3,           
        onSmartBoost = 4,        
        timedSleeping = 5,       
        softwareBypass = 6,      
        off = 7,                 
        rebooting = 8,           
        switchedBypass = 9,      
        hardwareFailureBypass = 10,  
        sleepingUntilPowerReturn = 11,  
        onSmartTrim = 12,        
        ecoMode = 13,            
        hotStandby = 14,         
        onBatteryTest = 15,      
        emergencyStaticBypass = 16, 
        staticBypassStandby = 17,   
        powerSavingMode = 18,    
        spotMode = 19,           
        eConversion = 20,        
    }

    /// <summary>
    /// Replacement Status
    /// </summary>
    public enum ReplacementStatus
    {
        BATTERY_OK = 1,                     // no battery needs replacing      
        BATTERY_NEEDS_REPLACEMENT = 2,      // battery needs replacing
        /// <summary>
        /// The jump from 2 to 999 means a cast of any value from 3 to 998 yields an unnamed member.
        /// </summary>
        BATTERY_REPLACE_UNKNOWN = 999       // unknown
    }

    /// <summary>
    /// SwitchReason
    /// </summary>
    public enum SwitchReason
    {
        noTransfer = 1,
        highLineVoltage = 2,
        brownout = 3,  
        blackout = 4,  
        smallMomentarySag = 5, 
        deepMomentarySag = 6,  
        smallMomentarySpike = 7,   
        largeMomentarySpike = 8,       
        selfTest = 9,
        rateOfVoltageChange = 10,      
        /// <summary>
        /// Unknown is the last member here, at 11, not 999.
        /// </summary>
        unknown = 11,
    }

    public enum SelfTestResult
    {
        SUCCESS = 1,
        FAILED = 2,
        INVALID_TEST = 3,
        IN_PROCESS = 4,
        /// <summary>
        /// Unknown is 999 here, leaving values 5 to 998 unnamed.
        /// </summary>
        UNKNOWN = 999
    }
}
