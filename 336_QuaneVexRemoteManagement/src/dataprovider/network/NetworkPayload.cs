namespace QuaneVex.RemoteManagement.DataProvider.network
{
    internal class NetworkPayload
    {
        public string Name { get; set; }
        public string AdapterDescr { get; set; }
        public string SSID { get; set; }
        public string Signal { get; set; }
        public string DNSName { get; set; }
        public string ConType { get; set; }
        public string IPv4 { get; set; }
        public string IPv6 { get; set; }
        public long BytesReceivedPerSec { get; set; }
        public long BytesSentPerSec { get; set; }
        public long BytesTotalPerSec { get; set; }
    }
}
