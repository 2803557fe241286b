/*
 * Reads agent data through the owning Connect. Each method fills the {id} segment of a
 * "/{version}/agent/..." resource, and Connect.Execute sends it with the credential and turns
 * non-200 replies into exceptions.
 */
using RestSharp;
using QuaneVex.API.Data;
using System.Collections.Generic;

namespace QuaneVex.API.Logic
{
    public class Agents
    {
        private Connect api;

        public Agents(Connect api)
        {
            this.api = api;
        }

        /// <summary>
        /// The state endpoint returns a JSON array, which is read into a list.
        /// </summary>
        public List<AgentState> getAgentStates(string agentId)
        {
            var request = new RestRequest();
            request.Resource = "/{version}/agent/{id}/state";
            request.AddParameter("id", agentId, ParameterType.UrlSegment);

            return api.Execute<List<AgentState>>(request);
        }

        public Agent getAgent(string agentId)
        {
            var request = new RestRequest();
            request.Resource = "/{version}/agent/{id}";
            request.AddParameter("id", agentId, ParameterType.UrlSegment);

            return api.Execute<Agent>(request);
        }
    }
}
