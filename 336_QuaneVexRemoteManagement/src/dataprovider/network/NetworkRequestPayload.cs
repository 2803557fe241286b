namespace QuaneVex.RemoteManagement.DataProvider.network
{
    internal class NetworkRequestPayload : IRequestPayload
    {
        public NetworkPayload Network { get; set; }
    }
}
