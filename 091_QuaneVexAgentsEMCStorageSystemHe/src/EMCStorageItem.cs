namespace QuaneVex.Agents.EMCStorageSystemHealthAgent
{
    /// <summary>
    /// One storage resource (VMFS or NFS datastore, Hyper-V or Exchange storage) as uemcli lists it.
    /// Fields start as empty strings, like the other EMC items.
    /// </summary>
    public class EMCStorageItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string HealthState { get; set; } = string.Empty;
        public string HealthDetail { get; set; } = string.Empty;
    }
}
