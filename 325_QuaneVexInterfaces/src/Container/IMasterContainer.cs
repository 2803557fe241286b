using System.Collections.Generic;
using QuaneVex.DataTypes;
using QuaneVex.Interfaces.Remote;
using QuaneVex.DataTypes.RPC;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using QuaneVex.Interfaces.ClientPush;
using QuaneVex.Interfaces.Communicator;

namespace QuaneVex.Interfaces.Container
{
    /// <summary>
    /// Interface for a MasterContainer object.
    /// </summary>
    public interface IMasterContainer
    {
        /// <summary>
        /// Checks if the given secret is correct.
        /// </summary>
        /// <param name="name"> The secret. </param>
        /// <returns> If the secret is correct, it will return the masterContainerID, otherwise an empty string. </returns>
        string checkSecretKey(string name);

        /// <summary>
        /// Registers the given ClientContainer in the MasterContainer database, so that he is known to the MasterContainer and 
        /// can send his information.
        /// </summary>
        /// <param name="containerInfo"> Contains all the information of the ClientContainer. E.g.: MachineGuid, Agents, MacAddress, ...</param>
        /// <returns>The newly generated container ID of the ClientContainer. </returns>
        string registerClientContainer(ContainerInfo containerInfo);

        /// <summary>
        /// Attaches the communicator (RPC) to the corresponding ClientContainer. 
        /// 
        /// After the RemoteClientContainer / RemoteMasterContainer related connection is established, then the MasterContainer receives his 
        /// communicator instance and attaches it to the earlier registered ClientContainer.
        /// </summary>
        /// <param name="clientContainerId"> ID of the ClientContainer to which the communicator instance needs to be attached.. </param>
        /// <param name="communicator"> The instance of the communicator that has just been created. </param>
        /// <param name="containerInfo"> Contains all the information of the ClientContainer. E.g.: MachineGuid, Agents, MacAddress, ...</param>
        /// <returns>True, if the ClientContainer could be attached to the communicator instance. False otherwise.</returns>
        bool attachClientContainer(string clientContainerId, IRemoteClientContainer communicator, ContainerInfo containerInfo);

        /// <summary>
        /// Reads information about an update.
        /// </summary>
        /// <param name="currVersion"> The current version of the ClientContainer as integer. This will be checked against the MasterContainer information. </param>
        /// <returns>Contains information about the update. Whether it makes sense for the ClientContainer to perform an update and which files are included. </returns>
        UpdateInfo getUpdateInfo(int currVersion);

        /// <summary>
        /// To start an update, the container URL is needed in order to send a hello to the container.
        /// </summary>
        /// <param name="containerUrl">URL of the ClientContainers to hello to so that it can update itself. Will be requested via getUpdateInfo().</param>
        /// <returns>
        /// Returns false if something went wrong.
        /// </returns>
        bool startUpdate(string containerUrl);

        /// <summary>
        /// Determines the settings for the ClientContainer and the agents. For the ClientContainer determines the last report time and
        /// the interval and for the agents determines the configuration etc.
        /// </summary>
        /// <param name="containerId"> The ID of the respective ClientContainers, from whom the settings are determined</param>
        /// <returns>
        /// Serialized JSON as a string. In the JSON, the keys are the Guids of the respective agents as well as for the ClientContainer itself. The values
        /// are all the settings with table name and the corresponding value.
        /// </returns>
        string loadSettings(string containerId);

        /// <summary>
        /// Returns the extended settings of an agent or the ClientContainer itself.
        /// </summary>
        /// <param name="agentId"> The Guid of an agent. If the ClientContainer wants to determine his settings, then this parameter is simply empty.</param>
        /// <returns>
        /// If the ClientContainer wants the settings of the agent(s) then they will be serialized as JSON and returned.
        /// If the ClientContainer wants his settings returned, then the content of the ClientContainerSettings property is returned.
        /// </returns>
        string loadSettings(string containerId, string agentId);

        /// <summary>
        /// Returns all settings for the agents or the specified agent in JSON format.
        /// </summary>
        /// <returns> The serialized JSON array with all setting of the agents / specified agent. </returns>
        JArray loadJsonSettings(string containerId);

        /// <summary>
        /// Returns the settings for a single agent in JSON format.
        /// </summary>
        /// <param name="agentId"> The guid of an agent</param>
        /// <returns> The serialized JSON array with all setting of the agents / specified agent. </returns>
        JArray loadJsonSettings(string containerId, string agentId);

        /// <summary>
        /// Each ClientContainer sends a heartbeat at a fixed interval.
        /// </summary>
        /// <param name="containerId"> The ID of the ClientContainer sending the heartbeat.</param>
        /// <returns> True if the heartbeeat is OK and received from the MasterContainer. False otherwise. </returns>
        bool sendHeartbeat(string containerId);

        /// <summary>
        /// Forwards information sent by the ClientContainer to the GUI.
        /// </summary>
        /// <param name="containerId"> The GUID of the ClientContainer, from whom the information is send. </param>
        /// <param name="agentId"> The GUID of the agent, from whom the information is send. </param>
        /// <param name="information"> The information as JSON. </param>
        void sendRemoteInformation(string messageId, string containerId, string agentId, string information);
        /// <summary>
        /// Tells the GUI a remote action is still running so it keeps waiting for the result.
        /// </summary>
        void sendKeepRemoteActionAlive(string messageId, string guid, string senderGuid);
        /// <summary>
        /// Final result of a remote action, answered under the GUI's messageId.
        /// </summary>
        void sendRemoteActionResult(string messageId, string guid, string senderGuid, bool success, string msg);
        /// <summary>
        /// Same as the overload above, with a result data array added.
        /// </summary>
        void sendRemoteActionResult(string messageId, string guid, string senderGuid, bool success, string msg, JArray data);

        /// <summary>
        /// Waits for a push request from the ClientContainer. If it has arrived then his is forwarded to the GUI.
        /// </summary>
        /// <param name="containerId"> The ClientContainer which wants his request forwarded to the GUI</param>
        /// <returns> The response of the GUI is sent back except for a connection interruption / cancellation. In the latter case, null is returned.</returns>
        Task<IClientPushMessage> pullClientPushMessage(string containerId);

        /// <summary>
        /// Forwards received measurements from a ClientContainer.
        /// </summary>
        /// <param name="measurementsJSON"> Measurements as serialzed JSON. </param>
        /// <returns> True if send .Otherwise false.</returns>
        bool sendMeasurements(string measurementsJSON);

        /// <summary>
        /// Forwards received shadows.
        /// </summary>
        /// <param name="containerId"> The ID of the ClientContainer that sent the shadows.</param>
        /// <param name="shadows"> Measurements as serialzed JSON. </param>
        /// <returns>True if OK, false otherwise.</returns>
        bool uploadAgentShadows(string containerId, string shadows);

        /// <summary>
        /// Updates the inventory of a ClientContainer and his agents.
        /// </summary>
        /// <param name="containerId"> Container ID of the ClientContainer who sent the request.</param>
        /// <param name="data"> The new inventory encoded as JSOn. </param>
        /// <param name="isChangeset"> If the inventory is a changeset. </param>
        /// <returns> True if the comparison / update of the inventory was successful, false otherwise. </returns>
        bool updateInventory(string containerId, JObject data, bool isChangeset);
        /// <summary>
        /// Notifies that the given container is shutting down cleanly.
        /// </summary>
        void sendCleanShutdown(string containerId);
        /// <summary>
        /// Reports an agent failure; the return value gives whether the report succeeded.
        /// </summary>
        bool reportAgentError(AgentInfo agent);
        /// <summary>
        /// Forwards an OCC message and returns the reply as a string.
        /// </summary>
        string sendOCCMessage(HttpRequest req);

        /// <summary>
        /// Forwards a anonymous HTTP message to the filedepot server.
        /// </summary>
        /// <param name="req"> Holds the url and the data to send to the filedepot server.</param>
        /// <returns> The response of the request. </returns>
        string sendHttpMessage(HttpRequest req);

        /// <summary>
        /// Finds the filedepot that has to be used to upload data, i.e. the filedepot that has the lowest md push interval.
        /// </summary>
        /// <returns> The URL of the filedepot. </returns>
        string findFiledepot();
        /// <summary>
        /// Returns proxy settings as a string; getProxyConfig returns the same kind of settings as
        /// a typed object.
        /// </summary>
        string getProxyData();
        ProxyConfig getProxyConfig();

        /// <summary>
        /// REST helpers that take a url and a key-value payload and return the parsed result.
        /// </summary>
        IRestResult restPost(string url, Dictionary<string, object> data);
        IRestResult restPut(string url, Dictionary<string, object> data);
        IRestResult restGet(string url, Dictionary<string, object> data);
    }
}
