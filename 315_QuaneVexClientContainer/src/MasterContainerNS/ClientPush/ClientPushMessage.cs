/*
 * Data holder for a push message. The constructor copies its five strings into settable
 * properties, and ClientPushManager queues these per container until a pull hands one out.
 */
using QuaneVex.Interfaces.ClientPush;

namespace QuaneVex.Client.Container.MasterContainerNS.ClientPush
{
    public class ClientPushMessage : IClientPushMessage
    {
        public ClientPushMessage(string messageId, string occControl, string information, string senderId, string containerId)
        {
            MessageId = messageId;
            OccControl = occControl;
            Information = information;
            SenderId = senderId;
            ContainerId = containerId;
        }

        public string MessageId { get; set; }
        public string SenderId { get; set; }
        public string ContainerId { get; set; }

        public string Information { get; set; }
        public string OccControl { get; set; }
    }
}
