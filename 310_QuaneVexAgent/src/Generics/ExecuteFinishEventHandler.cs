
namespace QuaneVex.Agent.Generics
{
    /// <summary>
    /// Generic event handler
    /// </summary>
    /// <typeparam name="T">Sender object</typeparam>
    /// <param name="sender">who sent the event</param>
    /// <param name="e">result of the event</param>
    public delegate void ExecuteFinishEventHandler<T>(object sender, T e);
}
