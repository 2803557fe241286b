namespace QuaneVex.Agents.ActiveDirectoryCheckAgent
{
    /// <summary>
    /// Values are not contiguous: 8 and 9 are unused, so do not assume the highest level equals
    /// Win2016 + 1.
    /// </summary>
    public enum FunctionalLevel
    {
        Win2000 = 0,
        Win2003_MixedDomain = 1,
        Win2003 = 2,
        Win2008 = 3,
        Win2008R2 = 4,
        Win2012 = 5,
        Win2012R2 = 6,
        Win2016 = 7,
        Win2025 = 10,

    }
}
