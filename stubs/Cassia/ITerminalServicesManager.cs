// Stand-in for Cassia.ITerminalServicesManager and Cassia.TerminalServicesManager (Cassia 2.x):
// only GetLocalServer, the one member the tree calls (013, 201, 267, 282, 361).
namespace Cassia
{
    public interface ITerminalServicesManager
    {
        ITerminalServer GetLocalServer();
    }

    public class TerminalServicesManager : ITerminalServicesManager
    {
        public ITerminalServer GetLocalServer()
        {
            return new TerminalServer();
        }
    }
}
