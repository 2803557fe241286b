/*
 * Marshals AuthenticationArguments objects across the WinRT boundary in both directions, singly
 * and in arrays. Managed objects are turned into object references or detached native pointers
 * keyed to IAuthenticationArgumentsMethods.IID. Native pointers are turned back into objects by
 * the projected class's FromAbi. Each array method hands its elements to MarshalInterfaceHelper
 * together with one of these single-value converters. The trailing Dispose methods free the
 * marshalers and native values this struct hands out.
 */
namespace ABI.Microsoft.Management.Deployment
{

  [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
  public unsafe struct AuthenticationArguments
  {
    /// <summary>
    /// Null short-circuits to a null reference; a non-null object is wrapped by MarshalInspectable
    /// for the interface IID.
    /// </summary>
    public static global::WinRT.IObjectReference CreateMarshaler(global::Microsoft.Management.Deployment.AuthenticationArguments obj) => obj is not null ? global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.AuthenticationArguments>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, IAuthenticationArgumentsMethods.IID, true) : null;

    public static global::WinRT.ObjectReferenceValue CreateMarshaler2(global::Microsoft.Management.Deployment.AuthenticationArguments obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2((object)obj, IAuthenticationArgumentsMethods.IID, true);

    /// <summary>
    /// A null marshaler maps to IntPtr.Zero, so a missing argument reaches native code as a null
    /// pointer.
    /// </summary>
    public static nint GetAbi(global::WinRT.IObjectReference value) => value is not null ? global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value) : global::System.IntPtr.Zero;

    public static global::Microsoft.Management.Deployment.AuthenticationArguments FromAbi(nint thisPtr) => global::Microsoft.Management.Deployment.AuthenticationArguments.FromAbi(thisPtr);
    /// <summary>
    /// Null maps to IntPtr.Zero; otherwise the pointer is detached from a fresh CreateMarshaler2
    /// value so it outlives it, and is freed later with DisposeAbi.
    /// </summary>
    public static nint FromManaged(global::Microsoft.Management.Deployment.AuthenticationArguments obj) => obj is not null ? CreateMarshaler2(obj).Detach() : global::System.IntPtr.Zero;

    /// <summary>
    /// Wraps every element through CreateMarshaler2; pair the result with DisposeMarshalerArray.
    /// </summary>
    public static global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationArguments>.MarshalerArray CreateMarshalerArray(global::Microsoft.Management.Deployment.AuthenticationArguments[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationArguments>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));

    public static (int length, nint data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationArguments>.GetAbiArray(box);

    public static global::Microsoft.Management.Deployment.AuthenticationArguments[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationArguments>.FromAbiArray(box, FromAbi);

    /// <summary>
    /// Writes converted elements into the supplied array rather than allocating a new one, using
    /// FromAbi for each.
    /// </summary>
    public static void CopyAbiArray(global::Microsoft.Management.Deployment.AuthenticationArguments[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationArguments>.CopyAbiArray(array, box, FromAbi);

    /// <summary>
    /// Converts elements one by one with FromManaged, so null entries come out as zero pointers.
    /// </summary>
    public static (int length, nint data) FromManagedArray(global::Microsoft.Management.Deployment.AuthenticationArguments[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationArguments>.FromManagedArray(array, (o) => FromManaged(o));

    public static void DisposeMarshaler(global::WinRT.IObjectReference value) => global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);

    public static void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationArguments>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AuthenticationArguments>.DisposeMarshalerArray(array);

    public static void DisposeAbi(nint abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);

    public static void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
  }
}
