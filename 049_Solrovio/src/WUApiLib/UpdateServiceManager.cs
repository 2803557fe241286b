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
    [ComImport, Guid("23857E3C-02BA-44A3-9423-B1C900805F37"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateServiceManager
    {
        IUpdateServiceCollection Services { get; }
    }

    [ComImport, Guid("0BB8531D-7E8D-424F-986C-A0B8F60A3E7B"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateServiceManager2 : IUpdateServiceManager
    {
        /// <summary>flags: AddServiceFlag values or-ed together.</summary>
        IUpdateServiceRegistration AddService2([MarshalAs(UnmanagedType.BStr)] string serviceID, int flags, [MarshalAs(UnmanagedType.BStr)] string authorizationCabPath);
    }

    /// <summary>Coclass interface returned by IUpdateSession3.CreateUpdateServiceManager.</summary>
    [ComImport, Guid("0BB8531D-7E8D-424F-986C-A0B8F60A3E7B"), TypeIdentifier]
    [CoClass(typeof(UpdateServiceManagerClass))]
    public interface UpdateServiceManager : IUpdateServiceManager2
    {
    }

    [ComImport, Guid("F8D253D9-89A4-4DAA-87B6-1168369F0B21"), ClassInterface(ClassInterfaceType.None)]
    public class UpdateServiceManagerClass
    {
    }

    [TypeIdentifier("b596cc9f-56e5-419e-a622-e01bb457431e", "WUApiLib.AddServiceFlag")]
    public enum AddServiceFlag
    {
        asfAllowPendingRegistration = 1,
        asfAllowOnlineRegistration = 2,
        asfRegisterServiceWithAU = 4
    }
}
