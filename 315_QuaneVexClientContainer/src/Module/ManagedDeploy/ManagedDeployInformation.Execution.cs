using System.IO;

namespace QuaneVex.Client.Container.Module.ManagedDeploy
{
    /// <summary>
    /// How the deployment helper is run: as a service of its own, installed with administrator
    /// rights, not waited for; its result is whether the helper is in place.
    /// </summary>
    partial class ManagedDeployInformation
    {
        public override bool AdministratorRequired { get => true; }

        public override bool ValidCredentialsRequired { get => false; }

        public override bool WaitForFinish { get => false; }

        public override bool initResult()
        {
            Result = new QuaneVex.Client.Container.RemoteExecution.Result(File.Exists(mdPath));
            return Result.Success;
        }
    }
}
