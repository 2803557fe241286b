/*
 * Delegate type of IPush's events: a sender plus a typed payload.
 */
namespace QuaneVex.Client.Communicator.Push
{
    public delegate void PushEventHandler<T>(object sender, T e);
}
