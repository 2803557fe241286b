/*
 * Moves AuthenticationInfo objects between managed code and native WinRT pointers, one value or a
 * whole array at a time. Going out, objects are wrapped as references for
 * IAuthenticationInfoMethods.IID or detached into raw pointers. Coming in, pointers are handed to
 * the projected class's FromAbi. The array helpers apply these same per-element conversions
 * through MarshalInterfaceHelper. Values produced here are released by the matching Dispose
 * methods near the end.
 */
namespace ABI.Microsoft.Management.Deployment
{
  using global::System;

  [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
  public unsafe struct AuthenticationInfo
  {
    /// <summary>
    /// Returns null for a null object instead of asking MarshalInspectable to wrap it; otherwise
    /// wraps it for the IID.
    /// </summary>
    public static global::WinRT.IObjectReference CreateMarshaler(global::Microsoft.Management.Deployment.AuthenticationInfo obj) => obj is not null ? global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.AuthenticationInfo>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, IAuthenticationInfoMethods.IID, true) : null;

    public static global::WinRT.ObjectReferenceValue CreateMarshaler2(global::Microsoft.Management.Deployment.AuthenticationInfo obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2((object)obj, IAuthenticationInfoMethods.IID, true);

    public static nint GetAbi(global::WinRT.IObjectReference value) => value is not null ? global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value) : global::System.IntPtr.Zero;

    /// <summary>
    /// Defers to the projected AuthenticationInfo type, which builds the managed object for the
    /// native pointer.
    /// </summary>
    public static global::Microsoft.Management.Deployment.AuthenticationInfo FromAbi(nint thisPtr) => global::Microsoft.Management.Deployment.AuthenticationInfo.FromAbi(thisPtr);
    /// <summary>
    /// Null becomes IntPtr.Zero; otherwise the pointer is detached from a CreateMarshaler2 value so
    /// it outlives it, to be freed later through DisposeAbi.
    /// </summary>
    public static nint FromManaged(global::Microsoft.Management.Deployment.AuthenticationInfo obj) => obj is not null ? CreateMarshaler2(obj).Detach() : global::System.IntPtr.Zero;

    /// <summary>
    /// Every element is wrapped by CreateMarshaler2; release with DisposeMarshalerArray.
    /// </summary>
    public static global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationInfo>.MarshalerArray CreateMarshalerArray(global::Microsoft.Management.Deployment.AuthenticationInfo[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationInfo>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));

    public static (int length, nint data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationInfo>.GetAbiArray(box);

    public static global::Microsoft.Management.Deployment.AuthenticationInfo[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationInfo>.FromAbiArray(box, FromAbi);

    public static void CopyAbiArray(global::Microsoft.Management.Deployment.AuthenticationInfo[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationInfo>.CopyAbiArray(array, box, FromAbi);

    /// <summary>
    /// Uses FromManaged per element, so null array entries become zero pointers.
    /// </summary>
    public static (int length, nint data) FromManagedArray(global::Microsoft.Management.Deployment.AuthenticationInfo[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationInfo>.FromManagedArray(array, (o) => FromManaged(o));

    public static void DisposeMarshaler(global::WinRT.IObjectReference value) => global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);

    public static void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationInfo>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationInfo>.DisposeMarshalerArray(array);

    public static void DisposeAbi(nint abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);

    public static void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
  }
}
