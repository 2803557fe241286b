/*
 * Bundles the push server url, customer number, secret key, container id and poll timeout for one
 * connection.
 */
using System;

namespace QuaneVex.Client.Communicator.Push
{
    public class PushConnectionInfo
    {
        public PushConnectionInfo(string url, int customerNr, string secretKey, string containerId, int waitTimeout)
        {
            Url = url;
            CustomerNr = customerNr;
            SecretKey = secretKey;
            ContainerId = containerId;
            WaitTimeout = waitTimeout;

            // add / if not in url
            if (url != string.Empty && !url.EndsWith("/"))
            {
                Url += "/";
            }
        }
        public string Url { get; set; }
        public int CustomerNr { get; set; }
        public string SecretKey { get; set; }
        public string ContainerId { get; set; }
        public int WaitTimeout { get; set; }
    }
}
