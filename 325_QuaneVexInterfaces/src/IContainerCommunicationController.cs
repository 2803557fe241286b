using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using QuaneVex.Interfaces.ApplicationState;
using QuaneVex.Interfaces.Remote;

namespace QuaneVex.Interfaces
{
    /// <summary>
    /// Object which is instantiated after a RPC chain has been established.
    /// </summary>
    public interface IContainerCommunicationController
    {
        /// <summary>
        /// Sends a command to the ClientContainers / MasterContainer using the communicator interface.
        /// </summary>
        /// <param name="method"> The MethodName that wants be processed via an object. </param>
        /// <param name="key"> The telegram name to execute. </param>
        /// <param name="value"> The request data / payload for the telegram. </param>
        /// <returns> Result of the processed message. Validity is dependent of all subjects.</returns>
        JObject sendData(string method, string key, string value);

        /// <summary>
        /// Sends a command to the ClientContainers / MasterContainer using the communicator interface.
        /// </summary>
        /// <param name="method"> The MethodName that wants be processed via an object. </param>
        /// <param name="data"> The dictionary can contain multiple telegrams each with an key and associated values. </param>
        /// <returns> Result of the processed message(s). Validity is dependent of all subjects. </returns>
        JObject sendData(string method, Dictionary<string, string> data);

        /// <summary>
        /// Handles a raw string message for the given guid and returns a string reply.
        /// </summary>
        string handle(string guid, string data);
    }
}
