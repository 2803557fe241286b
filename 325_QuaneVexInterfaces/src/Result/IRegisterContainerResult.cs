/*
 * Declares a registration outcome with a success flag and the container id.
 */
namespace QuaneVex.Interfaces.Result
{
    public interface IRegisterContainerResult
    {
        bool Success { get; }
        string ContainerId { get; }
    }
}
