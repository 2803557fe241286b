using System.Collections.Generic;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.RPC;
using Newtonsoft.Json.Linq;
using QuaneVex.Interfaces.Result;
using QuaneVex.Interfaces.Communicator;

namespace QuaneVex.Interfaces.Remote
{
    /// <summary>
    /// Available commands / methods that a MasterContainer can remotely execute.
    /// </summary>
    public interface IRemoteMasterContainer
    {
        /// <summary>
        /// Called by the ClientContainer so that he can register himself with the MasterContainer.
        /// </summary>
        IRegisterContainerResult registerClientContainer();
        
        /// <summary>
        /// The connection to the MasterContainer is created using the secret. Therefore, the ClientContainer needs to register the secrets with the MasterContainer.
        /// </summary>
        /// <returns> True if OK, false otherwise. </returns>
        bool checkSecretKey();

        /// <summary>
        /// Called by the ClientContainer so that the CommunicaotrContainer object can be attached with the ClientContainer.
        /// </summary>
        /// <returns> True if OK, false otherwise. </returns>
        bool attachClientContainer();

        /// <summary>
        /// A ClientContainer uses this method to inquire whether an updates is available.
        /// </summary>
        /// <param name="version"> The current version of the ClientContainer as integer. </param>
        /// <returns> Returns valid if the version of the ClientContainer is older than those stored in the MasterContainer.</returns>
        UpdateInfo getUpdateInfo(int version);

        /// <summary>
        /// The ClientContainer sends the version he wants to update to the MasterContainer to verify that the version is downloadable.
        /// </summary>
        /// <param name="version"> The version as integer the ClientContainer wants to update to. </param>
        /// <returns> True if an update is possible to the given version. False otherwise. </returns>
        bool startUpdate(int version);

        /// <summary>
        /// Used by the ClientContainer to retrieve agent data.
        /// </summary>
        /// <param name="agentId"> The guid of an agent to select a single agent. </param>
        /// <returns> All agent information for the selected agent.</returns>
        string loadAgents(string agentId);

        /// <summary>
        /// Loads all agents assoiciated with the container in JSON format.
        /// </summary>
        /// <returns> The serialized JSON array with all setting of the agents / specified agent. </returns>
        JArray loadJsonAgents(string containerId);

        /// <summary>
        /// Loads a specified agent in JSON format.
        /// </summary>
        /// <param name="agentId"> The guid of the agen to load the settings from.</param>
        /// <returns> The serialized JSON array with all setting of the agents / specified agent. </returns>
        JArray loadJsonAgents(string containerId, string agentId);

        /// <summary>
        /// Loads the config settings of the ClientContainer in JSON format.
        /// </summary>
        /// <returns> The serialized JSON array with all setting of the agents / specified agent. </returns>
        JObject loadSettings(string containerId);

        /// <summary>
        /// Used by the ClientContainer to send an heartbeat message.
        /// </summary>
        /// <returns> True if OK, false otherwise. </returns>
        bool sendHeartbeat();

        /// <summary>
        /// Used by the ClientContainer to send information to the GUI.
        /// </summary>
        /// <param name="messageId"> The unique ID of the REST request the GUI sent. So it is possible to correctly answer the request. </param>
        /// <param name="guid"> The ClientContainer-/Agent-GUID of the sender.</param>
        /// <param name="agentId"> The agentID of the remote agent. Leave empty if the ClientContainer is the sender.  </param>
        /// <param name="information"> The actual information that the GUI wants to send as JSON.</param>
        void sendRemoteInformation2(string messageId, string guid, string agentId, string information);
        /// <summary>
        /// Keeps a pending remote action open so the GUI keeps waiting for its result.
        /// </summary>
        void keepRemoteActionAlive(string messageId, string containerGuid, string senderGuid);
        /// <summary>
        /// Reports the end of a remote action with a success flag and a message.
        /// </summary>
        void sendRemoteActionResult(string messageId, string containerGuid, string senderGuid, bool success, string msg);
        /// <summary>
        /// Same as above, with result data added.
        /// </summary>
        void sendRemoteActionResult(string messageId, string containerGuid, string senderGuid, bool success, string msg, JArray data);

        /// <summary>
        /// Used by the ClientContainer to send his collected measurements.
        /// </summary>
        /// <param name="measurementsJSON"> The measurements as a serialzed JSON string. </param>
        /// <returns> True if OK, false otherwise. </returns>
        bool sendMeasurements(string measurementsJSON);

        /// <summary>
        /// Used by the ClientContainer before a shutdown in order to send the information to the MasterContainer.
        /// </summary>
        void sendCleanShutdown();
        /// <summary>
        /// Reports a failed agent to the master container.
        /// </summary>
        void reportAgentError(AgentInfo agent);

        /// <summary>
        /// Upload agent shadows.
        /// </summary>
        /// <param name="shadows"> Measurements as serialzed JSON. </param>
        void uploadAgentShadows(JArray shadows);

        /// <summary>
        /// Update the inventory of a ClientContainer with a new one or a changeset.
        /// </summary>
        /// <param name="data"> The new inventory encoded as JSOn. </param>
        /// <param name="isChangeset"> If the inventory is a changeset. </param>
        /// <returns> True if the comparison / update of the inventory was successful, false otherwise. </returns>
        bool updateInventory(JObject data, bool isChangeset);

        /// <summary>
        /// OCC will send a message to the MasterContainer to forward it via the secured push connection to the GUI.
        /// </summary>
        /// <param name="req"> Holds the OCC-Control and the message. </param>
        /// <returns> The answer of the GUI. </returns>
        string sendOCCMessage(HttpRequest req);

        /// <summary>
        /// A ClientContainer sends a request to the MasterContainer who then uses the connection to the filedepot to send it.
        /// </summary>
        /// <param name="req"> Holds the url and the data to send to the filedepot server.</param>
        /// <returns> The response of the request. </returns>
        string sendHttpMessage(HttpRequest req);

        /// <summary>
        /// A ClientContainer needs the filedepot URL passed to make a request.
        /// </summary>
        /// <returns> The acutal value of the MasterContainer URL. </returns>
        string findFiledepot();

        /// <summary>
        /// Tells whether this side owns the push connection.
        /// </summary>
        bool managesPushConnection();

        /// <summary>
        /// Returns proxy settings as a string.
        /// </summary>
        string getProxyData();

        /// <summary>
        /// Overloads taking a dictionary payload.
        /// </summary>
        IRestResult restPost(string url, Dictionary<string, object> data);
        IRestResult restPut(string url, Dictionary<string, object> data);
        IRestResult restGet(string url, Dictionary<string, object> data);
        /// <summary>
        /// Overloads taking any object as payload.
        /// </summary>
        IRestResult restPost(string url, object data);
        IRestResult restPut(string url, object data);
        IRestResult restGet(string url, object data);
    }
}
