/*
 * A process-wide singleton that posts queued messages to the queue server over REST. connect
 * stores the URL, container id, customer and dispatcher and performs an authenticated connect
 * POST. send enqueues a message into a synchronized FIFO and then drains it. Only one thread
 * drains at a time, and the head message is removed only on success or when it is discarded. An
 * unauthorized response triggers up to three reconnects before a randomized revive request. Other
 * failures leave the message queued until a later send.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using QuaneVex.Client.Communicator.Message;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Utilities.FileWriter;
using log4net;
using QuaneVex.Client.Communicator.Rest;

namespace QuaneVex.Client.Communicator
{
    /// <summary>
    /// Shared instance, reached through the public static Instance field.
    /// </summary>
    public class QueueCommunicator
    {
        /// <summary>
        /// Set and checked under sendLock, and cleared in sendMessageQueue's finally block, so only
        /// one drain loop runs at a time.
        /// </summary>
        private bool isSending = false;
        /// <summary>
        /// Path template filled with a message type and the container id. For example, a connect
        /// for container "abc" posts to "/3/connect/abc" and a measurement posts to
        /// "/3/measurement/abc".
        /// </summary>
        private const string URL_FORMAT = "/3/{0}/{1}";
        private const int MAXERRORS = 10;
        private static readonly ILog log4 = LogManager.GetLogger(typeof(QueueCommunicator));
        public static QueueCommunicator Instance = new QueueCommunicator();
        #region private fields

        private string queueUrl;
        private string containerId;
        private int customer;
        private string secretKey;
        private bool connected = false;

        /// <summary>
        /// Synchronized so senders can enqueue while another thread drains.
        /// </summary>
        private Queue messageQueue = Queue.Synchronized(new Queue());

        private object sendLock = new object();

        private RestDispatcher dispatcher;

        #endregion private fields

        #region constructor

        private QueueCommunicator()
        {
        }
        #endregion constructor

        #region public methods

        /// <summary>
        /// connect to the queue
        /// </summary>
        /// <param name="queueUrl"></param>
        /// <param name="containerId"></param>
        /// <param name="customer"></param>
        /// <param name="secretKey"></param>
        /// <param name="dispatcher"></param>
        /// <returns>true if to suceed conencting</returns>
        public bool connect(string queueUrl, string containerId, int customer, string secretKey, RestDispatcher dispatcher)
        {
            //log connect to queueserver
            log4.InfoFormat("connect to queueserver with id {0}", containerId);
            // The fields are assigned before the null check, so even a rejected call replaces the
            // stored settings.
            this.queueUrl = queueUrl;
            this.containerId = containerId;
            this.customer = customer;
            this.secretKey = secretKey;
            this.dispatcher = dispatcher;
            //3 arguments must not be null
            if (queueUrl == null || containerId == null || secretKey == null)
            {
                // Returns false without changing the connected flag, which keeps its previous
                // value.
                log4.Error("connect not possible, missing arguments");
                return false;
            }

            // Connected reflects only this connect result. Later sends and testConnection do not
            // update it.
            this.connected = connectHttps();

            return connected;
        }

        public bool testConnection()
        {
            // Without a successful connect, the test fails immediately and makes no request.
            if (!this.Connected)
            {
                return false;
            }

            return this.connectHttps();
        }

        private bool connectHttps()
        {
            log4.Info("connect to https queueserver");
            string url = string.Format(URL_FORMAT, "connect", this.containerId);

            // An authenticated POST with no body to "/3/connect/{containerId}". Success means an
            // OK status.
            var res = this.dispatcher.post(this.queueUrl, url, null, true);
            return res.IsOK;
        }

        /// <summary>
        /// send a message
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool send(QuaneVex.Client.Communicator.Message.QueueMessage message)
        {
            // Always returns true. Delivery may be deferred to a later drain or to the thread that
            // is already draining.
            addToMessageQueue(message);
            sendMessageQueue();
            return true;
        }

        private IRestResult performSend(string type, string msg)
        {
            // The message's Queue value becomes the type segment of the path, and customer and
            // data go as post parameters.
            string url = string.Format(URL_FORMAT, type, this.containerId);

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("customer", this.customer.ToString());
            parameters.Add("data", msg);
            return this.dispatcher.post(this.queueUrl, url, parameters, true);
        }

        /// <summary>
        /// add a message to the message queue to send
        /// </summary>
        /// <param name="msg"></param>
        private void addToMessageQueue(QueueMessage msg)
        {
            this.messageQueue.Enqueue(msg);
        }

        /// <summary>
        ///try to send all messages in the list
        /// </summary>
        private void sendMessageQueue()
        {
            lock (sendLock)
            {
                // A concurrent caller returns at once and leaves its message to the active loop,
                // which runs until the queue is empty or a failure ends it.
                if (this.isSending)
                {
                    return;
                }
                this.isSending = true;
            }

            try
            {
                QueueMessage msg = null;
                // Counts consecutive unauthorized reconnect attempts within this drain. It is
                // reset after any successful send.
                int loginRetries = 0;

                while (this.messageQueue.Count != 0)
                {
                    // Peeks instead of dequeuing, so a failed message stays at the head and keeps
                    // later messages from overtaking it.
                    msg = (QueueMessage)this.messageQueue.Peek();
                    try
                    {
                        var res = performSend(msg.Queue, msg.Data);
                        if (!res.IsOK)
                        {
                            // The error count is raised for every non-OK response, before the
                            // status is examined.
                            msg.errorOccured();
                            // failed to send data
                            if (res.HttpStatus == HttpStatusCode.Unauthorized)
                            {
                                log4.Warn("Request failed with status code unauthorized.");
                                // Allows three reconnects in a row. After a successful reconnect,
                                // continue resends the same head message. A fourth unauthorized
                                // response, or any failed reconnect, falls through to the block
                                // below.
                                if (loginRetries < 3)
                                {
                                    loginRetries++;
                                    log4.Info(string.Format("Refreshing credentials. Try {0}", loginRetries));
                                    var authenticated = this.connectHttps();
                                    if (authenticated)
                                    {
                                        log4.Info("testConnection successful, retrying.");
                                        // retry to send the message
                                        continue;
                                    }
                                }
                                {
                                    loginRetries = 0;
                                    log4.Fatal("no more authorized to use this queue server. will restart");
                                    //temporarily stop communication by restarting after a random time
                                    TimeSpan randTimeSpan = TimeSpan.FromSeconds(new Random().Next(30, 150));
                                    // Passes true and the random delay in minutes to
                                    // ReviveFileWriter. Next(30, 150) gives 30 to 149 seconds, so
                                    // about 0.5 to 2.48 minutes. The drain then stops with the
                                    // message still queued.
                                    ReviveFileWriter.Instance.setCustom(true, randTimeSpan.TotalMinutes);
                                }
                                return;
                            }
                            else if (!this.testConnection())
                            {
                                // When the connection test fails, this sentinel message sends the
                                // catch below down the blocked path, which keeps the message
                                // without adding to its error count there.
                                throw new Exception(QueueMessage.NOT_CONNECTED_EXCEPTION_STRING);
                            }
                            else
                            {
                                // Throws with the response body when the connection is fine, which
                                // the catch below treats as a possibly corrupt message.
                                throw new Exception(res.Body);
                            }
                        }
                        else
                        {
                            // message was successfully transmitted
                            this.messageQueue.Dequeue();
                            loginRetries = 0;
                        }
                    }
                    catch (NullReferenceException e)
                    {
                        // A null reference during the send discards the head message, and the loop
                        // then continues with the next one.
                        log4.Error(e);
                        //mayby the message is corrupt so discard it
                        try
                        {
                            this.messageQueue.Dequeue();
                        }
                        catch (Exception x)
                        {
                            log4.Error("oh, error is the messageQueue!", x);
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        if (e.Message.Equals(QueueMessage.NOT_CONNECTED_EXCEPTION_STRING))
                        {
                            log4.Error("the connection to the queue server seems to be blocked");
                        }
                        else
                        {
                            log4.Error("the message seems to be corrupt");
                            // Raises the error count again, on top of the raise made for the
                            // non-OK response. The message is removed once its count exceeds 5.
                            msg.errorOccured();
                            if (msg.ErrorCnt > 5)
                            {
                                log4.Error("the message failed more than 5 times, I will discard it");
                                try
                                {
                                    this.messageQueue.Dequeue();
                                }
                                catch (Exception) { }
                            }
                            else
                            {
                                log4.Error("I will retry sending this message later");
                            }
                        }
                        // Every failure other than a null reference stops this drain. Remaining
                        // messages wait for the next send call.
                        return;
                    }
                }
            }
            finally
            {
                // Always cleared, even on early returns and exceptions, so a later send can start
                // a new drain.
                this.isSending = false;
            }
        }
        #endregion public methods

        #region properties
        public bool Connected
        {
            get
            {
                return this.connected;
            }
        }

        #endregion properties
    }
}
