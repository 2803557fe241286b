/*
 * Pairs a certificate file name with its expiry time.
 */
using System;

namespace QuaneVex.Agents.ProxmoxNodeHealthAgent
{
    public class NodeCertificates
    {
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// DateTime.MinValue stays here until an expiry is assigned.
        /// </summary>
        public DateTime ExpiresAt { get; set; } = DateTime.MinValue;
    }
}
