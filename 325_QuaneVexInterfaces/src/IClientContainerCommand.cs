using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Container;

namespace QuaneVex.Interfaces
{
    /// <summary>
    /// Implemented by all classes which can process command messages that need to reach an object of type ClientContainerbase.
    /// </summary>
    /// <remarks>
    /// Should also be implemented by remote ClientContainer objects to ensure an analogous, uniform call.
    /// </remarks>
    public interface IClientContainerCommand
    {
        /// <summary>
        /// Initializes the object after construction of an object has been completed. Necessary to avoid
        /// deadlocks.
        /// </summary>
        /// <param name="container"> The containerProperties of the class ClientContainerTable from the related database. </param>
        /// <param name="properties"> The properties of the class IClientContainerProperties from the related database. </param>
        void init(IClientContainer container, ClientContainerProperties properties);

        /// <summary>
        /// Returns the name of the method that has to be called when a command message is passed to the MasterContainer / ClientContainer
        /// from outside.
        /// </summary>
        /// <returns> The MethodName as string.</returns>
        string getMethodName();

        /// <summary>
        /// Holds the actual implementation of the way how to process a message. 
        /// </summary>
        /// <param name="containerId"> If needed to process the message this value is sent. Otherwise typically it is NULL. </param>
        /// <param name="data"> The actual message. The structure of it is depending on the implemented method. </param>
        /// <returns> Typically the asnwer of the called subjects.</returns>
        JObject action(string containerId, JObject data);
    }
}
