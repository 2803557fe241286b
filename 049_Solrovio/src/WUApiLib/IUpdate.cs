// Interop declarations of Windows' own Windows Update Agent API (wuapi.dll, type library WUApiLib,
// LIBID b596cc9f-56e5-419e-a622-e01bb457431e), for the members welraTo calls. No behaviour: COM
// serves them on Windows; under Mono creating UpdateSession throws, and
// WindowsUpdateAgentWrapper's caller turns that into a result.
// Dispatch interfaces without DispIds: the runtime looks each member up by name
// (IDispatch::GetIDsOfNames), so only the called members are declared and no vtable layout or
// DispId is copied by hand. IIDs and CLSIDs are those of wuapi.h.
using System;
using System.Runtime.InteropServices;

namespace WUApiLib
{
    [ComImport, Guid("6A92B07A-D821-4682-B423-5C805022CC4D"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdate
    {
        string Title { get; }
        ICategoryCollection Categories { get; }
        string Description { get; }
        bool EulaAccepted { get; }
        IUpdateIdentity Identity { get; }
        IInstallationBehavior InstallationBehavior { get; }
        bool IsHidden { get; }
        bool IsInstalled { get; }
        DateTime LastDeploymentChangeTime { get; }
        StringCollection MoreInfoUrls { get; }
        string MsrcSeverity { get; }
        StringCollection SecurityBulletinIDs { get; }
        StringCollection SupersededUpdateIDs { get; }
        string SupportUrl { get; }
        UpdateType Type { get; }
        StringCollection KBArticleIDs { get; }
        void AcceptEula();
    }

    [ComImport, Guid("144FE9B0-D23D-4A8B-8634-FB4457533B7A"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdate2 : IUpdate
    {
        bool RebootRequired { get; }
        StringCollection CveIDs { get; }
    }

    /// <summary>What a search returns per update (WUACollectionHelper casts each one to it).</summary>
    [ComImport, Guid("C1C2F21A-D2F4-4902-B5C6-8A081C19A890"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdate5 : IUpdate2
    {
    }

    [ComImport, Guid("46297823-9940-4C09-AED9-CD3EA6D05968"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateIdentity
    {
        int RevisionNumber { get; }
        string UpdateID { get; }
    }

    [ComImport, Guid("D9A59339-E245-4DBD-9686-4D5763E39624"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IInstallationBehavior
    {
        InstallationImpact Impact { get; }
    }
}
