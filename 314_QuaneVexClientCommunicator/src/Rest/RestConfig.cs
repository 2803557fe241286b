/*
 * Value type grouping a url, a path and an addCredentials flag.
 */
namespace QuaneVex.Client.Communicator.Rest
{
    public struct RestConfig
    {
        public string url;
        public string path;
        public bool addCredentials;
    }
}
