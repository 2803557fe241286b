/*
 * Event delegate whose payload is an untyped object passed alongside the sender.
 */
namespace QuaneVex.Client.Communicator.Push
{
    public delegate void AsyncEventHandler(object sender, object e);
}
