/*
 * Wraps a Socket.IO client that identifies itself to the server by passing the container id and
 * token in the connection query. Incoming "data" events are parsed into DataCommand objects, and
 * their credentials are sorted into local or EntraId kinds by key. Incoming "room" events are
 * acknowledged to the server with joinRoom or leaveRoom. Both kinds of event are then handed to
 * one caller-supplied handler. Outgoing messages all go through a single "call" event that carries
 * a method name and a payload. onData must be called before any message is received.
 */
using System;
using System.Collections.Generic;
using NLog;
using QuaneVex.RemoteManagement.Communication;
using SocketIOClient;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaneVex.RemoteManagement.Authentication;
using System.Net;
using System.Security.Authentication;

namespace QuaneVex.RemoteManagement
{
    /// <summary>
    /// communicator to server. connect to given room and send/receive messages to/from it
    /// </summary>
    class Communicator : IDataSender, IDataReceiver
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private SocketIO Client { get; }
        private string RemoteUrl { get; }
        private string ContainerId { get; }
        private string AuthToken { get; }



        /// <summary>
        /// default ctor
        /// </summary>
        /// <param name="remoteUrl">remote server</param>
        /// <param name="containerId">container id</param>
        /// <param name="authToken">token for authentication</param>
        /// <param name="proxy">optional proxy</param>
        public Communicator(string remoteUrl, string containerId, string authToken, IWebProxy proxy = null)
        {
            RemoteUrl = remoteUrl;
            ContainerId = containerId;
            AuthToken = authToken;

            // Connection attempts time out after 10 seconds, and TLS 1.0, 1.2 and 1.3 are the
            // protocols enabled.
            Client = new SocketIO(RemoteUrl, new SocketIOOptions() {
                Query = new Dictionary<string, string>
                {
                    {"containerId", ContainerId},
                    {"token", AuthToken}
                },

                ConnectionTimeout = TimeSpan.FromSeconds(10),
                Proxy = proxy,

                EnabledSslProtocols = SslProtocols.Tls | SslProtocols.Tls12 | SslProtocols.Tls13
            });

            Client.OnDisconnected += Client_OnDisconnected;
            Client.OnConnected += Client_OnConnected;
            Client.OnError += Client_OnError;
        }

        /// <summary>
        /// connect to given room and listen to incoming messages
        /// </summary>
        /// <param name="onDisconnect">is fired when disconnected from the server</param>
        public Task connect( EventHandler<string> onDisconnect)
        {
            try
            {
                // The caller's handler is added next to Client_OnDisconnected, so both run on
                // disconnect. The returned task must be awaited to learn whether the connection
                // succeeded.
                Client.OnDisconnected += onDisconnect;
                return Client.ConnectAsync();
            }
            catch (Exception e)
            {
                log.Warn(e, "socket connection failed.");
                throw e;
            }
        }

        /// <summary>
        /// publish data to given room
        /// </summary>
        /// <param name="command">outgoing command with its response payload</param>
        /// <returns></returns>
        public bool publish(IDataCommand command)
        {
            // The wire shape puts roomId at the top, with sessionId, commandType and the JSON
            // response payload under data. ResponsePayload.ToJson is called directly, so a null
            // payload throws here.
            object data = new {
                roomId = command.RoomId,
                data = new
                {
                    sessionId = command.SessionId,
                    commandType = command.Command,
                    responsePayload = command.ResponsePayload.ToJson()
                }
            };
            return publish("data", data);
        }

        public bool publish(string method, object data)
        {
            log.Debug("publish {method}", method);
            // Blocks the calling thread until the emit completes. The result is true whenever
            // EmitAsync does not throw.
            Client.EmitAsync("call", new object[] { method, data}).GetAwaiter().GetResult();
            return true;
        }

        /// <summary>
        /// incoming messages are returned via onDataHandler
        /// </summary>
        /// <param name="onDataHandler">handler for incoming messages</param>
        public void onData(Func<ICommand, bool> onDataHandler)
        {
            try
            {
                // Both event kinds reach the same handler, which must tell data commands and room
                // commands apart by their type.
                Client.On("data", res => onDataMessage(res, onDataHandler));
                Client.On("room", res => onRoomMessage(res, onDataHandler));
            }
            catch (Exception e)
            {
                log.Warn(e, "error listening on socket events.");
                throw e;
            }
        }

        private void onDataMessage(SocketIOResponse res, Func<ICommand, bool> onDataHandler)
        {
            DataCommand command;
            try
            {
                log.Debug("received data");
                var msg = res.GetValue<JObject>(0).ToObject<SocketDataMessage>();
                log.Debug($"received data command {msg.Data.CommandType}");
                LocalCredentials localCredentials = null;
                EntraIdCredentials entraIdCredentials = null;
                // Credentials may arrive as a JToken or as another object, and either one is
                // turned into a JToken. Only a JSON object is inspected; anything else leaves both
                // kinds of credential null.
                JToken credentialsAsToken = msg.Data.Credentials == null ? null : (msg.Data.Credentials as JToken ?? JToken.FromObject(msg.Data.Credentials));
                if (credentialsAsToken != null && credentialsAsToken.Type == JTokenType.Object)
                {
                    JObject credentialsObject = (JObject)credentialsAsToken;

                    // Keys are matched case-sensitively. An object with userName is read as local
                    // credentials even if it also has ClientId, and an object with neither key
                    // yields no credentials.
                    if (credentialsObject.ContainsKey("userName"))
                    {
                        localCredentials = credentialsAsToken.ToObject<LocalCredentials>();
                    }
                    else if (credentialsObject.ContainsKey("ClientId"))
                    {
                        entraIdCredentials = credentialsAsToken.ToObject<EntraIdCredentials>();
                    }
                }
                command = new DataCommand(msg.RoomId, msg.Data.SessionId, localCredentials, entraIdCredentials, msg.Data.CommandType, msg.Data.skipCredentials);
                command.RawRequestPayload = msg.Data.RequestPayload;
            }
            catch (Exception e)
            {
                // A message that fails to parse is logged and dropped without calling the handler.
                log.Error(e, "can not parse data message");
                return;
            }

            onDataHandler(command);
        }

        private void onRoomMessage(SocketIOResponse res, Func<ICommand, bool> onDataHandler)
        {
            SocketRoomMessage roomMessage;
            try
            {
                log.Debug("received room: {data}", res.ToString());
                roomMessage = res.GetValue<JObject>(0).ToObject<SocketRoomMessage>();
                log.Debug("received room command {command} by room {room}", roomMessage.Command, roomMessage.RoomId);
                // The server is told about the join or leave before the handler sees the message.
                // Other command values get no reply.
                switch (roomMessage.Command)
                {
                    case RoomMessageType.JOIN_ROOM:
                        publish("joinRoom", new { roomId = roomMessage.RoomId, containerId = ContainerId });
                        break;
                    case RoomMessageType.LEAVE_ROOM:
                    case RoomMessageType.LEFT_ROOM:
                        publish("leaveRoom", new { roomId = roomMessage.RoomId, containerId = ContainerId });
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                // Because publish runs inside this try, a failed emit is logged as a parse error
                // and the handler is not called.
                log.Error(e, "can not parse room message");
                return;
            }

            onDataHandler(roomMessage);
        }

        private void Client_OnConnected(object sender, EventArgs e)
        {
            log.Debug("Connected to server");
        }

        private void Client_OnDisconnected(object sender, string e)
        {
            log.Info("Disconnected from server. message: " + e);
        }

        private void Client_OnError(object sender, string e)
        {
            log.Error("Socket error: {error}", e);
        }
    }
}
