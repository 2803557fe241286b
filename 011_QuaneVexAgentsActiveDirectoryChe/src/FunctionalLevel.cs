namespace QuaneVex.Agents.ActiveDirectoryCheckAgent
{
    /// <summary>
    /// Values are not contiguous: 8 and 9 are unused, so do not assume the highest level equals
    /// Win2016 + 1.
    /// </summary>
    public enum FunctionalLevel
    {
        // Names ActiveDirectoryFuncs uses, aliases of the levels; placed so ToString() gives the Win* names.
        Windows2003 = Win2003, Windows2008 = Win2008, Windows2008R2 = Win2008R2, Windows2012 = Win2012, Windows2012R2 = Win2012R2, Windows2016 = Win2016,
        Win2000 = 0,
        Win2003_MixedDomain = 1,
        Win2003 = 2,
        Win2008 = 3,
        Win2008R2 = 4,
        Win2012 = 5,
        Win2012R2 = 6,
        Win2016 = 7,
        Win2025 = 10,
        Windows2025 = Win2025,

    }
}
