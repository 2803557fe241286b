/*
 * Keeps a long-polling HTTP push channel open. connect stores the connection info, queues the
 * container id as a heartbeat and starts a thread that loops over GET requests carrying the
 * credentials and pending heartbeat ids. Each non-empty response body goes to subscribers as a
 * Message through the thread-pool helpers of IPush. ack, remoteResult and the sign-off in
 * disconnect post back through the same RestDispatcher, using the pcn and dispatcher that connect
 * stored. The loop, connect and disconnect share isPushEnabled, currentRequest and the heartbeat
 * list.
 */
using log4net;
using Newtonsoft.Json;
using QuaneVex.Client.Communicator.Rest;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Utilities;
using QuaneVex.Utilities.FileWriter;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace QuaneVex.Client.Communicator.Push
{
    public class HTTPPush : IPush
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HTTPPush));

        /// <summary>
        /// Ids waiting for the next poll; heartbeat adds to this list and getHeartbeats drains it.
        /// </summary>
        private List<string> heartbeats = new List<string>();

		/* http client/server constants */
		private const string URL_FORMAT = "/2/push/{0}";
        private const string URL_ACK_FORMAT = "/2/push/{0}/ack/{1}";
        private const string URL_RESULT_FORMAT = "/2/push/{0}/result/{1}";
        private const string URL_SIGNOFF_FORMAT = "/2/push/{0}/signoff";
        /// <summary>
        /// After three consecutive failed rounds, a round first sleeps 30 s plus a random 1 to 9999
        /// ms, so 30001 to 39999 ms in all.
        /// </summary>
        private const int MAX_ERRORS_TILL_WAIT = 3;
        private const int WAIT_AFTER_ERRORS = 30000;

		private Thread pushThread;
        /// <summary>
        /// Counts the connects; a poll thread started by an earlier connect has been replaced.
        /// </summary>
        private volatile int pushGeneration;
		private PushConnectionInfo pcn;
        private bool isPushEnabled;
        private bool isConnected;

        /// <summary>
        /// The poll that is currently blocking, kept so disconnect can abort it and unblock the
        /// thread.
        /// </summary>
        private HttpWebRequest currentRequest = null;
        private RestDispatcher dispatcher;

        public override void connect(PushConnectionInfo pcn, IRequestDispatcher dispatcher)
        {
            log4.Info("connect to http");
            log4.InfoFormat("url: {0}", pcn.Url);
            log4.InfoFormat("customer: {0}", pcn.CustomerNr);
            log4.InfoFormat("container: {0}", pcn.ContainerId);
            log4.InfoFormat("timeout: {0}", pcn.WaitTimeout);
            this.pcn = pcn;
            // The cast throws InvalidCastException for any other IRequestDispatcher; doStart needs
            // RestDispatcher's CredentialInterceptor.
            this.dispatcher = (RestDispatcher)dispatcher;
			// This check comes after pcn and dispatcher are stored, so returning here keeps the
			// new info but leaves any running poll thread untouched.
			if (pcn.ContainerId == null || pcn.SecretKey == null) {
                log4.Error("connect not possible, missing arguments");
				return;
			}

			// The generation is raised before disconnect stops the old thread. When that thread's
			// catch compares its captured value (for example 1) with pushGeneration (now 2), it
			// returns quietly instead of reporting an error.
			int generation = ++pushGeneration;
			if (pushThread != null) {
				disconnect();
			}
            // Set after disconnect has cleared it, so the new thread's loop runs.
            isPushEnabled = true;

			/* default heartbeat is with container id */
			heartbeat(pcn.ContainerId);

			/* start push thread */
			pushThread = new Thread(() => doStartPush(generation));
            // The lambda captures this connect's generation, which lets the thread later tell
            // whether it has been replaced.
            pushThread.Start();
        }

        /// <summary>
        /// Thread entry point; any exception escaping the poll loop ends the thread, raises an
        /// error event and marks the push as not connected, unless a newer thread has replaced it.
        /// </summary>
        private void doStartPush(int generation)
        {
            try
            {
                doStart();
            }
            catch (Exception e)
            {
                if (generation != pushGeneration)
                {
                    return;
                }
                log4.Info("push connection stopped, waiting for reconnect");
                log4.InfoFormat("Source :{0} ",e.Source);
                log4.InfoFormat("Message :{0} ",e.Message);
                FireErrorEventAsync(this, new Exception("HTTP push broken"));
                isConnected = false;
            }
        }

        private void doStart()
        {
			/* change push state to connected */
			isConnected = true;

			// Counts consecutive failed rounds; a successful readResult resets it to 0.
			int errorCnt = 0;
			while(isPushEnabled)
            {
				// The wait doesn't clear errorCnt, so each round keeps sleeping first until one
				// round succeeds.
				if(errorCnt>=MAX_ERRORS_TILL_WAIT)
                {
					int waitTime = WAIT_AFTER_ERRORS;
					waitTime += new Random().Next(1, 10000);
					log4.InfoFormat("waiting for {0} msec, because of too many push errors", waitTime);
					Thread.Sleep(waitTime);
				}

				log4.InfoFormat("new push request to {0}", pcn.Url);

				/* add credentials to query */
				Dictionary<string, object> query = new Dictionary<string, object>();
				query.Add("customer", pcn.CustomerNr);
				try
                {
					// A credential failure skips the request entirely and counts as a failed
					// round.
					dispatcher.CredentialInterceptor.addCredentials(query);
				}
                catch (Exception e)
                {
                    log4.Error("push token error", e);
					errorCnt++;
					continue;
				}

				/* add heartbeats to query */
				query.Add("ids", getHeartbeats());

				// With ContainerId "c1" the path is "/2/push/c1". The customer, whatever
				// addCredentials added and the comma-joined ids follow as the query, so the Count
				// check below is always true.
				string url = NetworkTools.combineUrl(pcn.Url, String.Format(URL_FORMAT, pcn.ContainerId));
				if (query.Count > 0) {
					url += NetworkTools.dictionaryToQuery(query);
				}

                /* prepare http connection */
                HttpWebRequest req = currentRequest = (HttpWebRequest)WebRequest.Create(url);
                req.Proxy = NetworkTools.SelectedProxy;
                req.ContentType = "application/json";
                req.Accept = "application/json";
                req.Method = "GET";
                // HttpWebRequest.Timeout is in milliseconds and bounds how long this poll waits
                // for a response.
                req.Timeout = pcn.WaitTimeout;

                IRestResult res;
                try {
					res = dispatcher.executeRequest(req);
                    if (!res.IsOK)
                    {
                        if (res.HttpStatus == System.Net.HttpStatusCode.Unauthorized)
                        {
                            // A 401 turns push off for good: after this round the loop condition
                            // fails and the thread ends without raising an error event. The random
                            // wait of 30 to 149 s is passed on in minutes, 0.5 to about 2.48.
                            TimeSpan tstmRndWait = TimeSpan.FromSeconds((double)(new Random().Next(30, 150)));
                            ReviveFileWriter.Instance.setCustom(lastDecision: true, tstmRndWait.TotalMinutes);
                            log4.Error("Push is disabled due to Unauthorized status");
                            isPushEnabled = false;
                        }
                        // Any non-OK status is thrown so the catch below counts it as a failed
                        // round.
                        throw new Exception(res.HttpStatus.ToString());
                    }
                }
                catch (Exception e) {
					errorCnt++;
                    log4.Error("push error", e);
                    res = new RestResult(HttpStatusCode.InternalServerError, "push connection failed", null);
                    continue;
                }

                // An empty body also counts as a success, since readResult fails only when
                // queueing the event throws.
                if (readResult(res.Body))
                {
                    errorCnt = 0;
                }
                else
                {
                    errorCnt++;
                }
			}
        }

        public override void disconnect()
        {
            log4.Info("stop push connection");
            // Clearing the flag first keeps the loop from starting another poll.
            isPushEnabled = false;
            isConnected = false;

            // currentRequest is null before the first poll or after an earlier disconnect; the
            // resulting exception is only logged.
            try
            {
                log4.Info("Abort currentRequest from HTTPPush");
                currentRequest.Abort();
                currentRequest = null;
            }
            catch (Exception ex)
            {
                log4.Warn("Failed to abort currentRequest", ex);
            }
            try
            {
                log4.Info("Abort pushThread from HTTPPush");
                // Thread.Abort raises ThreadAbortException inside the poll thread, which
                // doStartPush catches and reports as an error event unless a newer thread has
                // replaced it.
                pushThread.Abort();
                pushThread = null;
            }
            catch (Exception ex)
            {
                log4.Warn("Failed to abort pushThread", ex);
            }
            try
            {
                // The sign-off is posted even if both aborts failed; a server error is logged and
                // not rethrown.
                dispatcher.post(pcn.Url, string.Format(URL_SIGNOFF_FORMAT, pcn.ContainerId), null, true);
            }
            catch (Exception e)
            {
                log4.Error("no connection to server", e);
            }
        }

        public override bool IsConnected()
        {
            return isConnected;
        }

        /**
		 * @brief heartbeat contains containerId and a periodic ping id
		 * 
		 * @param containerId
		 */
		public override void heartbeat(String containerId)
        {
			// Duplicates are dropped, so each id appears once in the next poll.
			if (!heartbeats.Contains(containerId))
            {
                heartbeats.Add(containerId);
			}
		}

		/**
		 * @brief acknowledge received push message
		 * 
		 * @param messageId
		 * @param senderId 
		 */
		public override void ack(String messageId, String senderId)
        {
			/* generate new server request */
			Dictionary<string, object> data = new Dictionary<string, object>();
			data.Add("senderId", senderId);
            try
            {
                // With container "c1" and message "m5" this posts senderId to "/2/push/c1/ack/m5";
                // errors are logged and never rethrown.
                dispatcher.post(pcn.Url, string.Format(URL_ACK_FORMAT, pcn.ContainerId, messageId), data, true);
            }
            catch (Exception e)
            {
                log4.Error("push ack error", e);
            }
        }

        /**
         * @brief return remote call result to server
         * 
		 * @param messageId
         * @param senderId
         * @param success
         * @param msg
         * @param data 
         */
        public override void remoteResult(String messageId, String senderId, bool success, String msg, String data)
        {
			/* generate new server request */
			Dictionary<string, object> d = new Dictionary<string, object>();
			d.Add("senderId", senderId);
			d.Add("success", success);
			d.Add("message", msg);
			d.Add("data", data);
            try
            {
                // Posts to "/2/push/{container}/result/{messageId}"; failures are only logged.
                dispatcher.post(pcn.Url, string.Format(URL_RESULT_FORMAT, pcn.ContainerId, messageId), d, true);
            }
            catch (Exception e)
            {
                log4.Error("push result error", e);
            }
        }

        /** returns the pending heartbeats and clears them */
        private String getHeartbeats()
        {
            // Replacing the list instead of clearing it hands the poll a snapshot, so ["c1","p7"]
            // becomes "c1,p7"; an empty list yields "".
            string[] jarr=heartbeats.ToArray();
            heartbeats = new List<string>();
            return String.Join(",", jarr);
        }

        private bool readResult(String result) {
			try {
				// Handlers run later on the thread pool, so their exceptions never reach this
				// catch; only the queueing itself can fail here.
				if (result != String.Empty) {
					FireMessageEventAsync(this, new Message(result, "push"));
				}
			} catch (Exception e) {
				log4.Info("read push result Exception raised!");
                log4.InfoFormat("Source:{0}",e.Source);
				log4.InfoFormat("Message:{0}",e.Message);
                return false;
			}
            return true;
		}
    }
}
