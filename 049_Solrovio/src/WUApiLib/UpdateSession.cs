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
    [ComImport, Guid("91CAF7B0-EB23-49ED-9937-C52D817F46F7"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateSession2
    {
    }

    /// <summary>Coclass interface: <c>new UpdateSession()</c> creates CLSID_UpdateSession.</summary>
    [ComImport, Guid("918EFD1E-B5D8-4C90-8540-AEB9BDC56F9D"), TypeIdentifier]
    [CoClass(typeof(UpdateSessionClass))]
    public interface UpdateSession : IUpdateSession3
    {
    }

    [ComImport, Guid("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE"), ClassInterface(ClassInterfaceType.None)]
    public class UpdateSessionClass
    {
    }

    /// <summary>Returned by IUpdateSession3.CreateUpdateSearcher; welraTo casts it to IUpdateSearcher3.</summary>
    [ComImport, Guid("8F45ABF1-F9AE-4B95-A933-F0F66E5056EA"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateSearcher
    {
    }

    [ComImport, Guid("4CBDCB2D-1589-4BEB-BD1C-3E582FF0ADD0"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateSearcher2 : IUpdateSearcher
    {
    }

    [ComImport, Guid("D40CFF62-E08C-4498-941A-01E25F0FD33C"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISearchResult
    {
        OperationResultCode ResultCode { get; }
        UpdateCollection Updates { get; }
    }
}
