/*
 * Declares start, stop and restart operations, each returning a boolean.
 */
namespace QuaneVex.Interfaces
{
    public interface IContainerController
    {
        bool start();
        bool stop();
        bool restart();
    }
}
