/// <summary>
/// Holds one shadow copy's source volume name and install date, both kept as text by getVSSHealth.
/// </summary>
class WMIShadowVolume
{
    private string volumeName;
    private string installDate;

    public string VolumeName
    {
        get
        {
            return volumeName;
        }

        set
        {
            volumeName = value;
        }
    }

    public string InstallDate
    {
        get
        {
            return installDate;
        }

        set
        {
            installDate = value;
        }
    }
}
