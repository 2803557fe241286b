using System.Net.Sockets;
using QuaneVex.DataTypes.RPC;

namespace QuaneVex.Interfaces.Remote
{
    /// <summary>
    /// Available commands / methods that a ClientContainer can execute remotely. 
    /// </summary>
    public interface IRemoteClientContainer
    {
        /// <summary>
        /// A ClientContainer needs to know his ID. Therefore, the MasterContainer sends it after his creation.
        /// </summary>
        string ContainerId();

        /// <summary>
        /// Called via the MasterContainer, to send a message from the GUI to one or more ClientContainers.
        /// </summary>
        /// <param name="messageId"> The unique ID of the REST request the GUI sent. So it is possible to correctly answer the request. </param>
        /// <param name="occcontrol"> The OCCControl property for FPC communication. </param>
        /// <param name="information"> The actual information that the GUI wants to send as JSON.</param>
        /// <param name="senderGuid"> The GUID of the GUI / MasterContainer that sent the information. </param>
        /// <param name="containerGuid"> The GUID of the ClientContainer the information is intended for.</param>
        /// <returns> True if OK. False otherwise.</returns>
        bool receiveGuiMessage(string messageId, string occcontrol, string information, string senderGuid, string containerGuid);
        /// <summary>
        /// Receives an update file in chunks; last marks the final chunk of the file.
        /// </summary>
        bool receiveFile(UpdateFileInfo fileinfo, byte[] chunk, bool last);
    }
}
