/*
 * Plain data holder for a service's name, running flag and start type. getRemoteData reads only
 * IsRunning.
 */
namespace QuaneVex.Agents.KerioConnectHealthAgent
{
    public class KerioService
    {
        private string name;
        private bool isRunning;
        private string startType;

        public string Name { get => name; set => name = value; }
        public bool IsRunning { get => isRunning; set => isRunning = value; }
        public string StartType { get => startType; set => startType = value; }
    }
}
