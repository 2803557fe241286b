/*
 * Converts CatalogPackageMetadata objects to and from native WinRT pointers, both as single values
 * and as arrays. Outgoing objects become references for ICatalogPackageMetadataMethods.IID or
 * detached raw pointers. Incoming pointers are rebuilt into objects by the projected class's
 * FromAbi. The array helpers run these per-element conversions through MarshalInterfaceHelper.
 * Whatever marshalers or native values are produced are released by the matching Dispose methods
 * at the end.
 */
namespace ABI.Microsoft.Management.Deployment
{

  [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
  public unsafe struct CatalogPackageMetadata
  {
    /// <summary>
    /// Null short-circuits to a null reference; a non-null object is wrapped by MarshalInspectable
    /// for the IID.
    /// </summary>
    public static global::WinRT.IObjectReference CreateMarshaler(global::Microsoft.Management.Deployment.CatalogPackageMetadata obj) => obj is not null ? global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.CatalogPackageMetadata>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, ICatalogPackageMetadataMethods.IID, true) : null;

    public static global::WinRT.ObjectReferenceValue CreateMarshaler2(global::Microsoft.Management.Deployment.CatalogPackageMetadata obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2((object)obj, ICatalogPackageMetadataMethods.IID, true);

    public static nint GetAbi(global::WinRT.IObjectReference value) => value is not null ? global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value) : global::System.IntPtr.Zero;

    public static global::Microsoft.Management.Deployment.CatalogPackageMetadata FromAbi(nint thisPtr) => global::Microsoft.Management.Deployment.CatalogPackageMetadata.FromAbi(thisPtr);
    /// <summary>
    /// Null becomes IntPtr.Zero; otherwise the pointer is detached from a CreateMarshaler2 value so
    /// it outlives it, and is later freed through DisposeAbi.
    /// </summary>
    public static nint FromManaged(global::Microsoft.Management.Deployment.CatalogPackageMetadata obj) => obj is not null ? CreateMarshaler2(obj).Detach() : global::System.IntPtr.Zero;

    /// <summary>
    /// Wraps each element with CreateMarshaler2; free the result with DisposeMarshalerArray.
    /// </summary>
    public static global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackageMetadata>.MarshalerArray CreateMarshalerArray(global::Microsoft.Management.Deployment.CatalogPackageMetadata[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackageMetadata>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));

    public static (int length, nint data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackageMetadata>.GetAbiArray(box);

    public static global::Microsoft.Management.Deployment.CatalogPackageMetadata[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackageMetadata>.FromAbiArray(box, FromAbi);

    /// <summary>
    /// Fills the existing managed array in place, converting each native element with FromAbi.
    /// </summary>
    public static void CopyAbiArray(global::Microsoft.Management.Deployment.CatalogPackageMetadata[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackageMetadata>.CopyAbiArray(array, box, FromAbi);

    /// <summary>
    /// FromManaged is applied per element, so null entries turn into zero pointers.
    /// </summary>
    public static (int length, nint data) FromManagedArray(global::Microsoft.Management.Deployment.CatalogPackageMetadata[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackageMetadata>.FromManagedArray(array, (o) => FromManaged(o));

    public static void DisposeMarshaler(global::WinRT.IObjectReference value) => global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);

    public static void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackageMetadata>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackageMetadata>.DisposeMarshalerArray(array);

    public static void DisposeAbi(nint abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);

    public static void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
  }
}
