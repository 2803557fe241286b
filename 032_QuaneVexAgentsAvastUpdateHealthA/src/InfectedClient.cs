/*
 * Records one infection on a client: state, date, virus name and path, plus the client's name and
 * node identifier.
 */
namespace QuaneVex.Agents.AvastUpdateHealthAgent
{
    using System;

    class InfectedClient
    {
        /// <summary>
        /// Copies only name and nodeID; other properties stay at their defaults until set.
        /// </summary>
        public InfectedClient(Client client)
        {
            this.name = client.name;
            this.nodeID = client.nodeID;
        }

        public String name { get; set; }
        public Guid nodeID { get; set; }
        public int state { get; set; }
        public DateTime infectDate { get; set; }
        public String virusName { get; set; }
        public String path { get; set; }
    }
}
