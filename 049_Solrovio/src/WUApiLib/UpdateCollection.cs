// Interop declarations of Windows' own Windows Update Agent API (wuapi.dll, type library WUApiLib,
// LIBID b596cc9f-56e5-419e-a622-e01bb457431e), for the members welraTo calls. No behaviour: COM
// serves them on Windows; under Mono creating UpdateSession throws, and
// WindowsUpdateAgentWrapper's caller turns that into a result.
// Dispatch interfaces without DispIds: the runtime looks each member up by name
// (IDispatch::GetIDsOfNames), so only the called members are declared and no vtable layout or
// DispId is copied by hand. IIDs and CLSIDs are those of wuapi.h.
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WUApiLib
{
    [ComImport, Guid("07F7438C-7709-4CA5-B518-91279288134E"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdateCollection : IEnumerable
    {
        [DispId(0)]
        IUpdate this[int index] { get; }

        int Count { get; }

        int Add([MarshalAs(UnmanagedType.Interface)] IUpdate value);

        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    /// <summary>Coclass interface of CLSID_UpdateCollection (WUACollectionHelper creates it by CLSID).</summary>
    [ComImport, Guid("07F7438C-7709-4CA5-B518-91279288134E"), TypeIdentifier]
    [CoClass(typeof(UpdateCollectionClass))]
    public interface UpdateCollection : IUpdateCollection
    {
    }

    [ComImport, Guid("13639463-00DB-4646-803D-528026140D88"), ClassInterface(ClassInterfaceType.None)]
    public class UpdateCollectionClass
    {
    }

    [ComImport, Guid("EFF90582-2DDC-480F-A06D-60F3FBC362C3"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Item")]
    public interface IStringCollection : IEnumerable
    {
        int Count { get; }

        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [ComImport, Guid("EFF90582-2DDC-480F-A06D-60F3FBC362C3"), TypeIdentifier]
    [CoClass(typeof(StringCollectionClass))]
    public interface StringCollection : IStringCollection
    {
    }

    [ComImport, Guid("72C97D74-7C3B-40AE-B77D-ABDB22EBA6FB"), ClassInterface(ClassInterfaceType.None)]
    public class StringCollectionClass
    {
    }

    [ComImport, Guid("3A56BFB8-576C-43F7-9335-FE4838FD7E37"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Item")]
    public interface ICategoryCollection : IEnumerable
    {
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [ComImport, Guid("81DDC1B8-9D35-47A6-B471-5B80F519223B"), TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [DefaultMember("Name")]
    public interface ICategory
    {
        [DispId(0)]
        string Name { get; }
        string CategoryID { get; }
        string Description { get; }
        string Type { get; }
    }
}
