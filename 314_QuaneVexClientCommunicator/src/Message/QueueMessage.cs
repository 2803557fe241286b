/*
 * Retry-counted message addressed by a queue name, with its payload as a string. Both are set at
 * construction and exposed read-only; subclasses may overwrite data afterwards, as NotifyMessage
 * does.
 */
using System.Collections.Generic;

namespace QuaneVex.Client.Communicator.Message
{
    public class QueueMessage : RetryMessage
    {
        protected string queue;
        protected string data;

        public static readonly string NOT_CONNECTED_EXCEPTION_STRING = "connection_not_possible";

        public QueueMessage(string queue, string data)
        {
            this.queue = queue;
            this.data = data;
        }

        public string Queue
        {
            get
            {
                return queue;
            }
        }

        public string Data
        {
            get
            {
                return data;
            }
        }
    }
}
