/*
 * Base for outgoing messages: holds the target url and a failure count raised by errorOccured, and
 * leaves send, which returns the server's reply, to subclasses.
 */
namespace QuaneVex.Client.Communicator.Message
{
    public abstract class GuiMessage
    {
        protected string url;
        protected int errorCnt;

        public abstract string send();

        protected GuiMessage() { }

        public GuiMessage(string url)
        {
            this.url = url;
        }

        public void errorOccured()
        {
            errorCnt++;
        }

        public int ErrorCnt { get { return errorCnt; } }
    }
}
