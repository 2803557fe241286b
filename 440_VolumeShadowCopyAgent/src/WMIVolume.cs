/// <summary>
/// Holds a local disk volume's drive letter, DeviceID and WMI drive type. getVSSHealth matches
/// DeviceID against shadow copy volume names.
/// </summary>
class WMIVolume
{
    private string driveLetter = null;
    private string deviceID = null;
    private int driveType = 0;

    public string DriveLetter
    {
        get { return driveLetter; }
        set { driveLetter = value; }
    }

    public string DeviceID
    {
        get { return deviceID; }
        set { deviceID = value; }
    }

    public int DriveType
    {
        get { return driveType; }
        set { driveType = value; }
    }
}
