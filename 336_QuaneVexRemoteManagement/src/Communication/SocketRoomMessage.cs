/*
 * Room command naming a room, a RoomMessageType command and a member string, implementing
 * IRoomCommand.
 */
using System;

namespace QuaneVex.RemoteManagement.Communication
{
    class SocketRoomMessage : IRoomCommand
    {
        public String RoomId { get; set; }
        public RoomMessageType Command { get; set; }

        public String Member { get; set; }
    }
}
