/*
 * Bridges PackageVersionInfo between managed objects and WinRT ABI pointers, tagging each pointer
 * with the IID from IPackageVersionInfoMethods. A caller sending a value out chooses between an
 * object reference (CreateMarshaler or CreateMarshaler2) and a detached pointer (FromManaged).
 * Incoming pointers are rebuilt by PackageVersionInfo.FromAbi. The array methods apply those
 * conversions to each element, and the Dispose methods accept exactly what the matching outbound
 * methods return. The RCW factory attribute creates the wrapper object for an incoming
 * IInspectable.
 */
namespace ABI.Microsoft.Management.Deployment
{
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public struct PackageVersionInfo
    {
        /// <summary>
        /// Null produces a null reference, so no marshaler exists to dispose. Otherwise the
        /// reference is typed on IUnknownVftbl under the PackageVersionInfo IID.
        /// </summary>
        public static global::WinRT.IObjectReference CreateMarshaler(global::Microsoft.Management.Deployment.PackageVersionInfo obj) => obj is not null ? global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.PackageVersionInfo>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, IPackageVersionInfoMethods.IID, true) : null;
        public static global::WinRT.ObjectReferenceValue CreateMarshaler2(global::Microsoft.Management.Deployment.PackageVersionInfo obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2(obj, IPackageVersionInfoMethods.IID, true);
        /// <summary>
        /// Gives IntPtr.Zero for the null reference that CreateMarshaler returns on null input.
        /// Otherwise the pointer is read through MarshalInterfaceHelper.
        /// </summary>
        public static nint GetAbi(global::WinRT.IObjectReference value) => value is null ? global::System.IntPtr.Zero : global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value);
        public static global::Microsoft.Management.Deployment.PackageVersionInfo FromAbi(nint thisPtr) => global::Microsoft.Management.Deployment.PackageVersionInfo.FromAbi(thisPtr);
        /// <summary>
        /// The null check here keeps null away from CreateMarshaler2. After Detach, the caller owns
        /// the pointer until DisposeAbi.
        /// </summary>
        public static nint FromManaged(global::Microsoft.Management.Deployment.PackageVersionInfo obj) => obj is not null ? CreateMarshaler2(obj).Detach() : global::System.IntPtr.Zero;
        /// <summary>
        /// Each element becomes a CreateMarshaler2 value inside the MarshalerArray, and
        /// DisposeMarshalerArray releases them together.
        /// </summary>
        public static global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.PackageVersionInfo>.MarshalerArray CreateMarshalerArray(global::Microsoft.Management.Deployment.PackageVersionInfo[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.PackageVersionInfo>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));
        public static (int length, nint data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.PackageVersionInfo>.GetAbiArray(box);
        public static global::Microsoft.Management.Deployment.PackageVersionInfo[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.PackageVersionInfo>.FromAbiArray(box, FromAbi);
        /// <summary>
        /// Converts each native pointer in the box with FromAbi and writes the result into the
        /// supplied managed array.
        /// </summary>
        public static void CopyAbiArray(global::Microsoft.Management.Deployment.PackageVersionInfo[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.PackageVersionInfo>.CopyAbiArray(array, box, FromAbi);
        public static (int length, nint data) FromManagedArray(global::Microsoft.Management.Deployment.PackageVersionInfo[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.PackageVersionInfo>.FromManagedArray(array, (o) => FromManaged(o));
        public static void DisposeMarshaler(global::WinRT.IObjectReference value) => global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);
        public static void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.PackageVersionInfo>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.PackageVersionInfo>.DisposeMarshalerArray(array);
        public static void DisposeAbi(nint abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);
        public static void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
    }
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class PackageVersionInfoRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
    {
        public override object CreateInstance(global::WinRT.IInspectable inspectable)
        {
            // Passes the IInspectable's object reference straight to the PackageVersionInfo
            // constructor.
            return new global::Microsoft.Management.Deployment.PackageVersionInfo(inspectable.ObjRef);
        }
    }
}
