/*
 * Pairs a room ID with the MessageData sent to that room.
 */
namespace QuaneVex.RemoteManagement.Communication
{
    class SocketDataMessage
    {
        public string RoomId { get; set; }
        public MessageData Data { get; set; }
    }
}
