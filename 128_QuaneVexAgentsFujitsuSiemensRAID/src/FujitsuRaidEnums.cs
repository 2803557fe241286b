/*
 * Defines named integer codes for RAID status values: overall state, physical and logical device
 * state, battery, controller, device type and SMART state. Each member has an explicit value, so
 * casting a received integer yields the matching name. An integer without a member still casts,
 * but it prints as the bare number.
 */
namespace QuaneVex.Agents.FujitsuSiemensRAIDHealthAgent
{
    public enum OverallStatus
    {
        OK = 1,
        PreFailure = 2,
        Failure = 3
    }

    public enum PhysicalDeviceStatus
    {
        Unknown = 1,
        NotAHardDisk = 2,
        AvailableAndWorking = 3,
        CanBeUsedForNewConfig = 4,
        AvailableButNotWorking = 5,
        RestoringFaultTolerance = 6,
        HotSpareDeviceForUseInArray = 7,
        HotSpareDeviceForUseInDedicatecArray = 8,
        Working = 9,
        NotConfiguredWithFailure = 10,
        CurrentlyBeeingFormated = 11,
        NotAvailableOrNotResponding = 12
    };

    public enum BatteryStatus
    {
        NotAvailable = 1,
        Online = 2,
        OnBattery = 3,
        OnBatteryLow = 4,
        Charging = 5,
        Discharging = 6,
        Failed = 7
    }

    /// <summary>
    /// Numbering starts at 2, so a code of 0 or 1 has no name here; casting it still succeeds, but
    /// Enum.IsDefined returns false for it.
    /// </summary>
    public enum LogicalDeviceStatus
    {
        AllDisksWorkingProperply = 2,
        OneDiskInArrayFailedLostRedundancy = 3,
        TooManyDisksInArrayFailedDriveNotAvailable = 4,
        IsCurrentlyRebuildingDisksAdded = 5,
        ExecutingConsistyCheck = 6,
        Initializing = 7,
        BeeingModifiedOnlineRaidExt = 8,
        OneDiskInArrayFailedStillRedundantent = 9
    }

    public enum ControllerStatus
    {
        OK = 1,
        Warning = 2,
        Critical = 3,
        Unknown = 4
    }

    public enum DeviceType
    {
        OTHER = 1,
        SCSI = 2,
        IDE = 3,
        DEVICE_1394 = 4,
        SATA = 5,
        SAS = 6,
        FC = 7
    }

    public enum SmartState
    {
        OK = 1, //1 = OK
        FailurePredicted = 2, //2 = FailurePredicted
        NotAvailable = 3, //3 = NotAvailable
        DisabledMonitoring = 4 //4 = DisabledMonitoring
    }
}
