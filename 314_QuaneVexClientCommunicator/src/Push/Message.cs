/*
 * Immutable push payload: the raw message text plus a tag naming the push channel that delivered
 * it, such as "push" from HTTPPush.
 */
namespace QuaneVex.Client.Communicator.Push
{
    public class Message
    {
        private string message;
        private string from;

        public Message(string message, string from)
        {
            this.message = message;
            this.from = from;
        }

        /**
         * @return The message content
         */
        public string Msg
        {
            get
            {
                return message;
            }
        }

        /**
         * @return From (Type of Push)
         */
        public string From
        {
            get
            {
                return from;
            }
        }
    }
}
