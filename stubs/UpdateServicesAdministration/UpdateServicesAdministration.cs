// Stand-in for Microsoft.UpdateServices.Administration, the WSUS administration API that is
// installed with a WSUS server and talks to that server. Only the members the WSUS agents call
// (455 WSUSCheckAgent, 456 WSUSComputerOverviewAgent), written from those callers. The WSUS server
// is a host program that this machine doesn't have: AdminProxy.GetUpdateServer() throws, as the
// callers expect where WSUS is not installed ("Is WSUS installed on this server?"), and nothing
// here pretends to be a server. The enums are compared by name only.
using System;
using System.Collections.ObjectModel;
using System.Net;

namespace Microsoft.UpdateServices.Administration
{
    public static class AdminProxy
    {
        /// <summary>The WSUS server of this machine; there is none here.</summary>
        public static IUpdateServer GetUpdateServer()
        {
            throw new InvalidOperationException("No WSUS server is installed on this machine.");
        }
    }

    public interface IUpdateServer
    {
        ISubscription GetSubscription();
        ComputerTargetCollection GetComputerTargets(ComputerTargetScope searchScope);
        IComputerTargetGroup GetComputerTargetGroup(Guid id);
        UpdateSummaryCollection GetSummariesPerComputerTarget(UpdateScope updateScope, ComputerTargetScope computersScope);
        UpdateClassificationCollection GetUpdateClassifications();
        UpdateCollection GetUpdates(UpdateScope searchScope);
    }

    public interface ISubscription
    {
        ISynchronizationInfo GetLastSynchronizationInfo();
    }

    public interface ISynchronizationInfo
    {
        DateTime EndTime { get; }
        SynchronizationResult Result { get; }
        string ErrorText { get; }
    }

    public interface IComputerTargetGroup
    {
        ComputerTargetCollection GetComputerTargets();
    }

    public interface IComputerTarget
    {
        string Id { get; }
        string FullDomainName { get; }
        IPAddress IPAddress { get; }
        ComputerRole ComputerRole { get; }
        DateTime LastSyncTime { get; }
        DateTime LastReportedStatusTime { get; }
        IUpdateSummary GetUpdateInstallationSummary();
    }

    public interface IUpdateSummary
    {
        string ComputerTargetId { get; }
        int InstalledCount { get; }
        int InstalledPendingRebootCount { get; }
        int FailedCount { get; }
        int NotInstalledCount { get; }
        int DownloadedCount { get; }
        int NotApplicableCount { get; }
        int UnknownCount { get; }
    }

    public interface IUpdate
    {
        string Title { get; }
        UpdateState State { get; }
        PublicationState PublicationState { get; }
    }

    public interface IUpdateClassification
    {
        string Title { get; }
    }

    public class ComputerTargetCollection : Collection<IComputerTarget> { }
    public class UpdateSummaryCollection : Collection<IUpdateSummary> { }
    public class UpdateClassificationCollection : Collection<IUpdateClassification> { }
    public class UpdateCollection : Collection<IUpdate> { }

    public class ComputerTargetScope
    {
        public UpdateInstallationStates IncludedInstallationStates { get; set; } = UpdateInstallationStates.All;
        public DateTime ToLastReportedStatusTime { get; set; } = DateTime.MaxValue;
    }

    public class UpdateScope
    {
        public ApprovedStates ApprovedStates { get; set; }
        public UpdateInstallationStates IncludedInstallationStates { get; set; } = UpdateInstallationStates.All;
        public bool ExcludeOptionalUpdates { get; set; }
        public UpdateClassificationCollection Classifications { get; } = new UpdateClassificationCollection();
    }

    /// <summary>Ids of the built-in computer groups (the stand-in's own value).</summary>
    public static class ComputerTargetGroupId
    {
        public static Guid UnassignedComputers { get; } = new Guid("00000000-0000-0000-0000-000000000001");
    }

    [Flags]
    public enum UpdateInstallationStates { NotInstalled = 1, InstalledPendingReboot = 2, Failed = 4, All = 7 }

    public enum ApprovedStates { NotApproved = 1 }

    public enum UpdateState { Installed = 1 }

    public enum PublicationState { Expired = 1 }

    public enum SynchronizationResult { Succeeded = 1 }

    public enum ComputerRole { Server = 1 }
}
