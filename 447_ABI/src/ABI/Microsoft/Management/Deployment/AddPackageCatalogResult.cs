/*
 * Converts managed AddPackageCatalogResult objects to and from native WinRT interface pointers,
 * one at a time or as arrays. Outgoing values become object references or raw pointers tied to
 * IAddPackageCatalogResultMethods.IID. Incoming pointers turn back into objects through the
 * projected class's own FromAbi. The array methods reuse these single-value helpers for each
 * element through MarshalInterfaceHelper. Marshalers and native values made here are released by
 * the Dispose methods at the end of the struct.
 */
namespace ABI.Microsoft.Management.Deployment
{
  using global::System;
  using global::System.Runtime.CompilerServices;

  [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
  public unsafe struct AddPackageCatalogResult
  {
    /// <summary>
    /// A null object yields a null reference without reaching MarshalInspectable; otherwise the
    /// object is wrapped as a reference for the interface IID.
    /// </summary>
    public static global::WinRT.IObjectReference CreateMarshaler(global::Microsoft.Management.Deployment.AddPackageCatalogResult obj) => obj is not null ? global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.AddPackageCatalogResult>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, IAddPackageCatalogResultMethods.IID, true) : null;

    public static global::WinRT.ObjectReferenceValue CreateMarshaler2(global::Microsoft.Management.Deployment.AddPackageCatalogResult obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2((object)obj, IAddPackageCatalogResultMethods.IID, true);

    public static nint GetAbi(global::WinRT.IObjectReference value) => value is not null ? global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value) : global::System.IntPtr.Zero;

    public static global::Microsoft.Management.Deployment.AddPackageCatalogResult FromAbi(nint thisPtr) => global::Microsoft.Management.Deployment.AddPackageCatalogResult.FromAbi(thisPtr);
    /// <summary>
    /// A null object becomes IntPtr.Zero with no marshaler created; otherwise the raw pointer is
    /// detached from a CreateMarshaler2 value, so it outlives that value and is later freed through
    /// DisposeAbi.
    /// </summary>
    public static nint FromManaged(global::Microsoft.Management.Deployment.AddPackageCatalogResult obj) => obj is not null ? CreateMarshaler2(obj).Detach() : global::System.IntPtr.Zero;

    /// <summary>
    /// Each element is wrapped through CreateMarshaler2; release the result with
    /// DisposeMarshalerArray.
    /// </summary>
    public static global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogResult>.MarshalerArray CreateMarshalerArray(global::Microsoft.Management.Deployment.AddPackageCatalogResult[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogResult>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));

    public static (int length, nint data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogResult>.GetAbiArray(box);

    public static global::Microsoft.Management.Deployment.AddPackageCatalogResult[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogResult>.FromAbiArray(box, FromAbi);

    /// <summary>
    /// Fills the caller's existing array in place, turning each native element back into an object
    /// with FromAbi.
    /// </summary>
    public static void CopyAbiArray(global::Microsoft.Management.Deployment.AddPackageCatalogResult[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogResult>.CopyAbiArray(array, box, FromAbi);

    /// <summary>
    /// Each element goes through FromManaged, so null entries become zero pointers in the returned
    /// data.
    /// </summary>
    public static (int length, nint data) FromManagedArray(global::Microsoft.Management.Deployment.AddPackageCatalogResult[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogResult>.FromManagedArray(array, (o) => FromManaged(o));

    public static void DisposeMarshaler(global::WinRT.IObjectReference value) => global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);

    public static void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogResult>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogResult>.DisposeMarshalerArray(array);

    public static void DisposeAbi(nint abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);

    public static void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
  }
}
