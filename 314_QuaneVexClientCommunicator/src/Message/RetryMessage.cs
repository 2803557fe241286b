/*
 * Failure counter that starts at 0; errorOccured adds one and ErrorCnt reads it.
 */
namespace QuaneVex.Client.Communicator.Message
{
    public class RetryMessage
    {
        protected int errorCnt;
        public void errorOccured()
        {
            errorCnt++;
        }

        public int ErrorCnt { get { return errorCnt; } }
    }
}
