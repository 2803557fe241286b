// ManagedSophos.cs imports QuaneVex.Agent.Manager, a namespace from which ManagedSophos calls
// nothing (ServiceControllerEx comes from QuaneVex.Utilities,
// IContainerLink from QuaneVex.Agent.ContainerLink). The empty declaration lets that using resolve.
namespace QuaneVex.Agent.Manager
{
}
