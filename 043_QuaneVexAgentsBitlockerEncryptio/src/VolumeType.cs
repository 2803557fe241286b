namespace QuaneVex.Agents.BitlockerEncryptionAgent
{
    public enum VolumeType
    {
        /// <summary>
        /// Numbering starts at 0 for the operating system volume.
        /// </summary>
        OSVolume = 0,
        FixedDataVolume = 1,
        PortableDataVolume = 2,
        RemovableVolume = PortableDataVolume, // name the funcs use; after it so ToString() gives PortableDataVolume
    }
}
