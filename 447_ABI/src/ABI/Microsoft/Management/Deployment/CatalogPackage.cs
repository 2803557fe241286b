/*
 * Marshals CatalogPackage objects to and from native WinRT interface pointers, singly and in
 * arrays. Managed objects are wrapped as references for ICatalogPackageMethods.IID or detached
 * into raw pointers. Native pointers are turned back into objects by the projected class's
 * FromAbi. Each array method passes its elements to MarshalInterfaceHelper with one of these
 * single-value converters. The Dispose methods at the end release the marshalers and native values
 * produced here.
 */
namespace ABI.Microsoft.Management.Deployment
{
  using global::System;
  using global::System.Collections;
  using global::System.Collections.Concurrent;
  using global::System.Collections.Generic;
  using global::System.Runtime.CompilerServices;

  [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
  public unsafe struct CatalogPackage
  {
    /// <summary>
    /// A null package gives a null reference without calling MarshalInspectable; otherwise it is
    /// wrapped for the interface IID.
    /// </summary>
    public static global::WinRT.IObjectReference CreateMarshaler(global::Microsoft.Management.Deployment.CatalogPackage obj) => obj is not null ? global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.CatalogPackage>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, ICatalogPackageMethods.IID, true) : null;

    public static global::WinRT.ObjectReferenceValue CreateMarshaler2(global::Microsoft.Management.Deployment.CatalogPackage obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2((object)obj, ICatalogPackageMethods.IID, true);

    /// <summary>
    /// Returns IntPtr.Zero for a null marshaler, so native code receives a null pointer rather than
    /// an error.
    /// </summary>
    public static nint GetAbi(global::WinRT.IObjectReference value) => value is not null ? global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value) : global::System.IntPtr.Zero;

    public static global::Microsoft.Management.Deployment.CatalogPackage FromAbi(nint thisPtr) => global::Microsoft.Management.Deployment.CatalogPackage.FromAbi(thisPtr);
    /// <summary>
    /// Null maps to IntPtr.Zero; otherwise the pointer is detached from a new CreateMarshaler2
    /// value so it outlives it, and is freed later with DisposeAbi.
    /// </summary>
    public static nint FromManaged(global::Microsoft.Management.Deployment.CatalogPackage obj) => obj is not null ? CreateMarshaler2(obj).Detach() : global::System.IntPtr.Zero;

    public static global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackage>.MarshalerArray CreateMarshalerArray(global::Microsoft.Management.Deployment.CatalogPackage[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackage>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));

    public static (int length, nint data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackage>.GetAbiArray(box);

    /// <summary>
    /// Builds a new managed array, converting each native element through FromAbi.
    /// </summary>
    public static global::Microsoft.Management.Deployment.CatalogPackage[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackage>.FromAbiArray(box, FromAbi);

    public static void CopyAbiArray(global::Microsoft.Management.Deployment.CatalogPackage[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackage>.CopyAbiArray(array, box, FromAbi);

    /// <summary>
    /// Each element goes through FromManaged, so null packages become zero pointers in the returned
    /// data.
    /// </summary>
    public static (int length, nint data) FromManagedArray(global::Microsoft.Management.Deployment.CatalogPackage[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackage>.FromManagedArray(array, (o) => FromManaged(o));

    public static void DisposeMarshaler(global::WinRT.IObjectReference value) => global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);

    public static void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackage>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.CatalogPackage>.DisposeMarshalerArray(array);

    public static void DisposeAbi(nint abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);

    public static void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
  }
}
