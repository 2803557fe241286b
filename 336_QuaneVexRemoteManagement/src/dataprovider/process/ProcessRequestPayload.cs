namespace QuaneVex.RemoteManagement.DataProvider.process
{
    internal class ProcessRequestPayload : IRequestPayload
    {
        public ProcessPayload Process { get; set; }
    }
}
