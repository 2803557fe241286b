using System;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.DataTypes.Events
{
    /// <summary>
    /// One control message from the OCC, parsed from a push text
    /// "senderId|control|data|containerId|messageId" (314 PushCommunicator.parseMessageAndFire).
    /// </summary>
    public class GuiMessageEventArgs : EventArgs
    {
        public GuiMessageEventArgs(string messageGuid, string senderGuid, string containerGuid, OCCControls occControls, string information)
        {
            MessageGuid = messageGuid;
            SenderGuid = senderGuid;
            ContainerGuid = containerGuid;
            OccControls = occControls;
            Information = information;
        }

        /// <summary>The message id; acks and results are sent for it.</summary>
        public string MessageGuid { get; private set; }
        /// <summary>The sender, for agent controls the agent id.</summary>
        public string SenderGuid { get; private set; }
        public string ContainerGuid { get; private set; }
        public OCCControls OccControls { get; private set; }
        /// <summary>The data field; may itself contain pipes.</summary>
        public string Information { get; private set; }
    }

    /// <summary>
    /// Push connection state change, raised by 314 PushCommunicator.
    /// </summary>
    public class PushEventArgs : EventArgs
    {
        public PushEventArgs(bool isConnected)
        {
            this.isConnected = isConnected;
        }

        public bool isConnected { get; private set; }
    }
}
