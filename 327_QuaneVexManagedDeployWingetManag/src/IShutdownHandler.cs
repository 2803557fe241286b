/*
 * Abstracts ending the running environment with a given exit code.
 */
namespace QuaneVex.ManagedDeploy.WingetManagementService;

public interface IShutdownHandler
{
    int ShutdownEnvironment(int exitCode);
}
