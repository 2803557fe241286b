// Interop declarations of Windows' own Windows Update Agent API (wuapi.dll, type library WUApiLib,
// LIBID b596cc9f-56e5-419e-a622-e01bb457431e), for the members welraTo calls. No behaviour: COM
// serves them on Windows; under Mono creating UpdateSession throws, and
// WindowsUpdateAgentWrapper's caller turns that into a result.
// Dispatch interfaces without DispIds: the runtime looks each member up by name
// (IDispatch::GetIDsOfNames), so only the called members are declared and no vtable layout or
// DispId is copied by hand. IIDs and CLSIDs are those of wuapi.h.
using System.Runtime.InteropServices;

namespace WUApiLib
{
    [ComImport, Guid("68F1C6F9-7ECC-4666-A464-247FE12496C3"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateDownloader
    {
        UpdateCollection Updates { get; set; }
        IDownloadResult Download();
    }

    /// <summary>Coclass interface returned by IUpdateSession3.CreateUpdateDownloader.</summary>
    [ComImport, Guid("68F1C6F9-7ECC-4666-A464-247FE12496C3"), TypeIdentifier]
    [CoClass(typeof(UpdateDownloaderClass))]
    public interface UpdateDownloader : IUpdateDownloader
    {
    }

    [ComImport, Guid("5BAF654A-5A07-4264-A255-9FF54C7151E7"), ClassInterface(ClassInterfaceType.None)]
    public class UpdateDownloaderClass
    {
    }

    [ComImport, Guid("DAA4FDD0-4727-4DBE-A1E7-745DCA317144"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDownloadResult
    {
        int HResult { get; }
        OperationResultCode ResultCode { get; }
        IUpdateDownloadResult GetUpdateResult(int updateIndex);
    }

    [ComImport, Guid("BF99AF76-B575-42AD-8AA4-33CBB5477AF1"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateDownloadResult
    {
        int HResult { get; }
        OperationResultCode ResultCode { get; }
    }

    [ComImport, Guid("7B929C68-CCDC-4226-96B1-8724600B54C2"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateInstaller
    {
        bool ForceQuiet { get; set; }
        UpdateCollection Updates { get; set; }
        IInstallationResult Install();
    }

    [ComImport, Guid("3442D4FE-224D-4CEE-98CF-30E0C4D229E6"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateInstaller2 : IUpdateInstaller
    {
        bool IsForced { get; set; }
    }

    [ComImport, Guid("16D11C35-099A-48D0-8338-5FAE64047F8E"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateInstaller3 : IUpdateInstaller2
    {
        bool AttemptCloseAppsIfNecessary { get; set; }
    }

    [ComImport, Guid("EF8208EA-2304-492D-9109-23813B0958E1"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateInstaller4 : IUpdateInstaller3
    {
        /// <summary>Finishes a feature update that asked for a reboot (dwFlags 0).</summary>
        void Commit(int dwFlags);
    }

    [ComImport, Guid("A43C56D6-7451-48D4-AF96-B6CD2D0D9B7A"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IInstallationResult
    {
        int HResult { get; }
        bool RebootRequired { get; }
        OperationResultCode ResultCode { get; }
        IUpdateInstallationResult GetUpdateResult(int updateIndex);
    }

    [ComImport, Guid("D940F0F8-3CBB-4FD0-993F-471E7F2328AD"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateInstallationResult
    {
        int HResult { get; }
        bool RebootRequired { get; }
        OperationResultCode ResultCode { get; }
    }
}
