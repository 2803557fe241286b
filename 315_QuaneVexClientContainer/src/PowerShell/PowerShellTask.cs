/*
 * Hands run, which calls PowerShellManager.Instance.checkDeamons_Elapsed, to GenericTask.doStart
 * with null state and Constants.GetMSecByMin(1) for both timing arguments.
 */
using QuaneVex.Interfaces.Task;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.PowerShell
{
    class PowerShellTask : GenericTask
    {
        public PowerShellTask()
        {

        }

        public override ITask start()
        {
            return this.doStart(this.run, null, Constants.GetMSecByMin(1), Constants.GetMSecByMin(1));
        }

        private void run(object state)
        {
            PowerShellManager.Instance.checkDeamons_Elapsed(state);
        }
    }
}
