namespace QuaneVex.Agents.ArcServeUDPDatastoreAgent
{
    /// <summary>
    /// need to have a matchhing option between ca_dsmgr(CA ARCserve UDP 5.0) and as_manager (AARC UDP 6.0)
    /// </summary>
    public enum DSOverallState
    {
        /// <summary>
        /// The numbers match the status codes on the combined status line; values are explicit so
        /// the cast works.
        /// </summary>
        Down=1,
        Running=3
    }
}
