using Newtonsoft.Json.Linq;

namespace QuaneVex.RemoteManagement.DataProvider.explorer
{
    class ExplorerRequestPayload : IRequestPayload
    {
        public FilePayload File { get; set; }
        public FilePayload To { get; set; }
    }
}
