namespace QuaneVex.Agents.PCAgent
{
    /// <summary>
    /// Plain data holder; sizes are byte counts, zero when nothing was filled in.
    /// </summary>
    internal class USBDiskDrive
    {
        public string MediaType;
        public string Name;
        public string InterfaceType;
        public string VolumeLabel;

        public long TotalSize;
        public long TotalFreeSpace;
    }
}
