using QuaneVex.Client.Communicator.Push;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;
using QuaneVex.DataTypes.Xception;
using QuaneVex.Interfaces;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Sockets;
using System.Text;
using System.Net;
using QuaneVex.Interfaces.Communicator;

namespace QuaneVex.Client.Communicator
{
    /// <summary>
    /// A process-wide singleton that owns one HTTPPush client. connect stores the connection info
    /// and dispatcher and replaces any previous client. The client's error, auth-error, auth and
    /// message callbacks drive reconnects and a connected flag, and each raises PushEvent. Incoming
    /// text is unwrapped from optional JSON, split into pipe-delimited GUI commands, acknowledged
    /// and raised as GuiMessageReceiveEvent. disconnect sets a flag that stops the automatic
    /// reconnect attempts made by startPushConnection.
    /// </summary>
    public class PushCommunicator
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PushCommunicator));
        /// <summary>
        /// Public static field set once at type initialization, shared by every OccCommunicator.
        /// </summary>
        public static PushCommunicator Instance = new PushCommunicator();

        /// <summary>
        /// Guards only the check-and-set of isPushConnecting, so at most one caller at a time
        /// starts push.connect.
        /// </summary>
        private object connectLock = new object();

        #region private fields

        private PushConnectionInfo connectionInfo;
        private IRequestDispatcher dispatcher;

        private bool isPushConnecting;
        private bool isPushConnected;
        /// <summary>
        /// Set by disconnect and cleared by connect. While it is true, startPushConnection does
        /// nothing, including reconnects triggered by errors.
        /// </summary>
        private bool shouldBeDisconnected;

        private IPush push;

        private int pushErrorCount;

        #endregion

        #region events

        public event GuiMessageEventHandler<GuiMessageEventArgs> GuiMessageReceiveEvent;
        public event PushEventHandler<PushEventArgs> PushEvent;

        #endregion

        #region constructors

        private PushCommunicator()
        {
        }

        #endregion

        #region public methods

        /// <summary>
        /// connect the push client to the server
        /// </summary>
        /// <param name="connectionInfo"></param>
        /// <param name="dispatcher"></param>
        public void connect(PushConnectionInfo connectionInfo, IRequestDispatcher dispatcher)
        {
            // Stored before initPush because startPushConnection reads both fields on this and
            // every later reconnect.
            this.connectionInfo = connectionInfo;
            this.dispatcher = dispatcher;
            shouldBeDisconnected = false;
            initPush();
        }

        public void disconnect()
        {
            log4.Debug("stop push connection");
            this.shouldBeDisconnected = true;
            if (this.push != null)
            {
                this.push.disconnect();
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Detaches all four handlers from the old client before disconnecting it, so callbacks
        /// raised during or after that disconnect cannot reach this instance and trigger a
        /// reconnect.
        /// </summary>
        private void initPush()
        {
            if (push != null)
            {
                push.onError -= new QuaneVex.Client.Communicator.Push.PushEventHandler<System.Exception>(pushError);
                push.onAuthError -= new QuaneVex.Client.Communicator.Push.PushEventHandler<System.Exception>(pushAuthError);
                push.onMessage -= new QuaneVex.Client.Communicator.Push.PushEventHandler<QuaneVex.Client.Communicator.Push.Message>(httpMessage);
                push.onAuth -= new QuaneVex.Client.Communicator.Push.PushEventHandler<bool>(pushAuth);
                push.disconnect();
            }

            push = null;

            log4.Info("------ init push");

            //  init push
            push = new HTTPPush();

            log4.Info("push is HTTP");

            push.onError += new QuaneVex.Client.Communicator.Push.PushEventHandler<System.Exception>(pushError);
            push.onAuthError += new QuaneVex.Client.Communicator.Push.PushEventHandler<System.Exception>(pushAuthError);
            push.onMessage += new QuaneVex.Client.Communicator.Push.PushEventHandler<QuaneVex.Client.Communicator.Push.Message>(httpMessage);
            push.onAuth += new QuaneVex.Client.Communicator.Push.PushEventHandler<bool>(pushAuth);
            // Subscribes before connecting so no auth or message callback from the new client is
            // missed.
            startPushConnection();
        }

        private void startPushConnection()
        {
            // Checked before the lock, so a disconnect request silently drops this connect
            // attempt.
            if (shouldBeDisconnected) return;

            log4.Info("start push connection");
            lock (connectLock)
            {
                if (isPushConnecting)
                {
                    log4.Info("push is connecting");
                    return;
                }
                isPushConnecting = true;
            }

            try
            {
                push.connect(connectionInfo, dispatcher);
            }
            finally
            {
                // The flag is reset outside the lock once push.connect returns or throws.
                isPushConnecting = false;
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// handle push connect error
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ex"></param>
        public void pushError(object sender, Exception ex)
        {
            // Every push error first publishes a disconnected state. The handling that follows
            // depends on the exception type.
            FirePushEvent(this, new PushEventArgs(false));
            pushErrorCount++;
            if (ex is ProtocolViolationException)
            {
                startPushConnection();
            }
            else if (ex is SocketException)
            {
                // A socket exception is logged without a reconnect, so the push stays down until
                // something else calls connect.
                log4.Info("xmpp server is offline");
            }
            else if (ex is MainException)
            {
                MainException e = (MainException)ex;
                if (e.ForceServiceRestart)
                {
                    // Rethrows a fresh MainException that keeps the message and the restart flag,
                    // and skips the reconnect.
                    throw new MainException(e.Message, e.ForceServiceRestart);
                }
                startPushConnection();
            }
            else
            {
                startPushConnection();
            }
        }

        /// <summary>
        /// handle push auth error
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ex"></param>
        public void pushAuthError(object sender, Exception ex)
        {
            // Authentication failures publish a disconnected state but never trigger a reconnect.
            pushErrorCount++;
            FirePushEvent(this, new PushEventArgs(false));
        }

        /// <summary>
        /// handle push auth message
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="connected"></param>
        public void pushAuth(object sender, bool connected)
        {
            // A successful auth resets the error count, and a failed one adds to it.
            if (connected)
            {
                this.pushErrorCount = 0;
            }
            else
            {
                this.pushErrorCount++;
            }
            FirePushEvent(this, new PushEventArgs(connected));
        }

        public void httpMessage(object sender, QuaneVex.Client.Communicator.Push.Message msg)
        {
            // Messages are parsed only when From is one of three fixed sender names. Anything else
            // is logged and dropped without an ack.
            if (msg.From == "occ-xmpp-container" || msg.From == "push" || msg.From == "jms")
            {
                parse(msg.Msg);
            }
            else
            {
                log4.ErrorFormat("invalid message \"{0}\" send by {1}", msg.Msg, msg.From);
            }
        }

        protected void FireGuiMessageReceiveEvent(object sender, GuiMessageEventArgs e)
        {
            if (this.GuiMessageReceiveEvent != null)
            {
                GuiMessageReceiveEvent(sender, e);
            }
        }

        protected void FirePushEvent(object sender, PushEventArgs e)
        {
            // Every published event also updates the cached connected flag, before subscribers
            // run.
            this.isPushConnected = e.isConnected;
            if (this.PushEvent != null)
            {
                PushEvent(sender, e);
            }
        }

        /// <summary>
        /// Accepts plain text, or a JSON object whose "data" array holds objects that each have a
        /// "message" string. With a data array only those entries are parsed, and the top-level
        /// "message" is ignored. Without one, the top-level "message" is used, or an empty string
        /// if it is missing.
        /// </summary>
        private void parse(string text)
        {
            text = text.Trim();
            JArray data = null;

            // json message received
            if (text.StartsWith("{"))
            {
                // Only text starting with "{" is treated as JSON. Malformed JSON throws out of
                // this method to the push client's callback.
                JObject jsonObj = JObject.Parse(text);
                JToken tmpMessage;
                if (jsonObj.TryGetValue("message", out tmpMessage))
                {
                    text = (string)tmpMessage;
                }
                else
                {
                    text = string.Empty;
                }
                JToken dataToken;
                if (jsonObj.TryGetValue("data", out dataToken))
                {
                    data = dataToken as JArray;
                }
            }

            if (data != null)
            {
                for (int i = 0; i < data.Count; i++)
                {
                    // Each array element must be a JSON object. A missing "message" yields null,
                    // which throws on its Length check in parseMessageAndFire.
                    JObject msgObj = (JObject)data[i];
                    parseMessageAndFire((string)msgObj.GetValue("message"));
                }
            }
            else
            {
                // standard message begins imidiatly
                parseMessageAndFire(text);
            }
        }

        private void parseMessageAndFire(string message)
        {
            // Messages of zero or one character are ignored without logging.
            if (message.Length > 1)
            {
                log4.Debug(withoutProperty(message, "password") + " received");
                // The expected layout is sender|control|data|containerId|messageId. Fewer than
                // five fields are rejected.
                string[] fields = message.Split('|');
                if (fields.Length < 5)
                {
                    log4.Error("received an invalid push notification");
                    log4.Error(withoutProperty(message, "password"));
                    return;
                }

                string senderId = fields[0];
                string control = fields[1];
                string data = fields[2];
                if (fields.Length > 5)
                {
                    // Rejoins the middle fields so data may contain pipes. For "s|c|a|b|k|m" the
                    // six fields give data "a|b" (two fields from index 2), container "k" and
                    // message id "m".
                    data = string.Join("|", fields, 2, fields.Length - 4);
                }
                string containerId = fields[fields.Length - 2];
                string messageId = fields[fields.Length - 1];

                log4.InfoFormat("guid: {0}; control: {1}, container: {2}, messageId: {3} ", senderId, control, containerId, messageId);
                // Logs only fields[2], which is the data up to its first pipe when the data itself
                // contains pipes.
                log4.DebugFormat("information: {0}", withoutProperty(fields[2], "password"));

                OCCControls ctrl;
                try
                {
                    // Enum.Parse is case-sensitive here. An unknown control is logged and dropped
                    // without an ack.
                    ctrl = (OCCControls)Enum.Parse(typeof(OCCControls), control);
                }
                catch (Exception e)
                {
                    log4.Error("invalid control " + control, e);
                    return;
                }

                // The acknowledgement below goes out before the event fires, so the sender is
                // acked even if a subscriber throws.
                GuiMessageEventArgs guiMsg = new GuiMessageEventArgs(messageId, senderId, containerId, ctrl, data);

                // notify occ that we received the message
                this.push.ack(guiMsg.MessageGuid, guiMsg.SenderGuid);

                // fire event
                FireGuiMessageReceiveEvent(this, guiMsg);
            }
        }

        /// <summary>
        /// For logging. It replaces the text from the first case-insensitive match of property up
        /// to the next `",`, or to the end of the text when none follows, with asterisks. If there
        /// is no match, the match is at index 0, or anything throws, the text is returned
        /// unchanged.
        /// </summary>
        private string withoutProperty(string text, string property)
        {
            try
            {
                // The lowered text is searched for property unchanged, so only a lower-case
                // property can match. With no match, index is -1, the next IndexOf throws and the
                // catch returns the text unchanged.
                int index = text.ToLower().IndexOf(property);
                int nextIndex = text.IndexOf("\",", index);
                if (nextIndex < 0) nextIndex = text.Length;
                int lenToMask = nextIndex - index;
                if (index > 0)
                {
                    StringBuilder newText = new StringBuilder();
                    newText.Append(text.Substring(0, index));
                    do
                    {
                        newText.Append("*");
                    } while (lenToMask-- > 0);
                    newText.Append(text.Substring(nextIndex));
                    return newText.ToString();
                }
            }
            catch (Exception) { }
            return text;
        }

        #endregion

        #region properties

        public IPush Push
        {
            get
            {
                return this.push;
            }
        }

        public bool IsConnected
        {
            get
            {
                // Asks the live client instead of the cached flag set by FirePushEvent, and
                // reports false while no client exists.
                if (this.Push == null)
                    return false;
                return this.Push.IsConnected();
            }

        }


        #endregion
    }
}
