namespace QuaneVex.RemoteManagement.DataProvider.eventlog
{
    /// <summary>
    /// Paging and filter input for LIST_EVENTS; the tree request uses no fields.
    /// </summary>
    public class EventRequestPayload : IRequestPayload
    {
        // LIST_EVENTLOG_TREE - not in use

        // LIST_EVENTS - to use

        public int From
        {
            get;
            set;
        }
        public string ProtocolName
        {
            get;
            set;
        } = string.Empty;
        public int Count
        {
            get;
            set;
        } = 200;

        /// <summary>
        /// A Level value for the XPath filter; -1 disables filtering.
        /// </summary>
        public int filterLevel = -1; // -1 is not existing, all others are valid
    }
}
