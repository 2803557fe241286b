// Interop declaration of Windows' own Windows Update Agent API (wuapi.dll, type library WUApiLib,
// LIBID b596cc9f-56e5-419e-a622-e01bb457431e): the coclass SystemInformation and its interface.
// Declared here because RebootRequiredChecker asks it, and 049 sees it through this assembly.
// No behaviour: the object is created by COM on Windows; elsewhere creating it throws, which
// RebootRequiredChecker.CheckPendingUpdateReboot catches and reads as "no reboot".
// Dispatch interface without DispIds: the runtime looks each member up by name
// (IDispatch::GetIDsOfNames), so no vtable layout or DispId has to be copied by hand.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WUApiLib
{
    [ComImport]
    [Guid("ADE87BF7-7B56-4275-8FAB-B9B0E591844B")]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISystemInformation
    {
        bool RebootRequired
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }

    [ComImport]
    [Guid("ADE87BF7-7B56-4275-8FAB-B9B0E591844B")]
    [CoClass(typeof(SystemInformationClass))]
    [TypeIdentifier]
    public interface SystemInformation : ISystemInformation
    {
    }

    /// <summary>The COM class (CLSID_SystemInformation).</summary>
    [ComImport]
    [Guid("C01B9BA0-BEA7-41BA-B604-D0A36F469133")]
    [ClassInterface(ClassInterfaceType.None)]
    public class SystemInformationClass
    {
    }
}
