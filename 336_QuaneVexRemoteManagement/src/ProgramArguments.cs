/*
 * Settings handed to the program, filled either by position from the command line or from JSON
 * received over a pipe. ExecutableThumbprints defaults to an empty array.
 */
namespace QuaneVex.RemoteManagement
{
    class ProgramArguments
    {
        public string SocketUrl { get; set; }
        public string PipeId { get; set; }
        public string CustomerNr { get; set; }
        public string SecretKey { get; set; }
        public string ContainerId { get; set; }
        public string WebToken { get; set; }
        public string []ExecutableThumbprints { get; set; } = new string[0] ;
        public ProxyArguments Proxy { get; set; }
    }
}
