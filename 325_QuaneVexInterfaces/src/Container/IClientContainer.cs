namespace QuaneVex.Interfaces.Container
{
    /// <summary>
    /// A client container as the commands sent to it see it.
    /// </summary>
    public interface IClientContainer
    {
    }
}
