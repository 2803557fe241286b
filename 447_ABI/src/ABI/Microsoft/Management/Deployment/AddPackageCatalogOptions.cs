/*
 * Converts AddPackageCatalogOptions runtime-class instances between their managed projection and
 * raw COM interface pointers, for single values and for arrays. Single-object marshalers are built
 * through MarshalInspectable, keyed by the IAddPackageCatalogOptions interface IID. The array
 * helpers delegate to MarshalInterfaceHelper and pass CreateMarshaler2, FromManaged or FromAbi in
 * as per-element converters. Each Create or From method that produces a reference has a matching
 * Dispose method that releases it. The nested attribute supplies the factory that wraps an
 * inspectable object reference in the managed class.
 */
using System;

namespace ABI.Microsoft.Management.Deployment
{
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public struct AddPackageCatalogOptions
    {
        /// <summary>
        /// A null object yields a null reference instead of a marshaler, so callers must null-check
        /// before disposing or reading the pointer.
        /// </summary>
        public static global::WinRT.IObjectReference CreateMarshaler(global::Microsoft.Management.Deployment.AddPackageCatalogOptions obj) => obj is not null ? global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.AddPackageCatalogOptions>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, global::ABI.Microsoft.Management.Deployment.IAddPackageCatalogOptionsMethods.IID, true) : null;

        /// <summary>
        /// Unlike CreateMarshaler, this returns a value-type reference and has no local null check,
        /// so a null object is handed straight to the library.
        /// </summary>
        public static global::WinRT.ObjectReferenceValue CreateMarshaler2(global::Microsoft.Management.Deployment.AddPackageCatalogOptions obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2(obj, global::ABI.Microsoft.Management.Deployment.IAddPackageCatalogOptionsMethods.IID, true);

        /// <summary>
        /// A null reference maps to IntPtr.Zero, so an absent object reaches native code as a null
        /// pointer.
        /// </summary>
        public static global::System.IntPtr GetAbi(global::WinRT.IObjectReference value) => value is null ? global::System.IntPtr.Zero :  global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value);

        /// <summary>
        /// Delegates to the projected class's own FromAbi, so wrapping a pointer follows a single
        /// set of rules.
        /// </summary>
        public static global::Microsoft.Management.Deployment.AddPackageCatalogOptions FromAbi(global::System.IntPtr thisPtr) => global::Microsoft.Management.Deployment.AddPackageCatalogOptions.FromAbi(thisPtr);

        /// <summary>
        /// Detach hands ownership of the pointer to the caller, who must release it later, for
        /// example through DisposeAbi; a null object gives IntPtr.Zero with nothing to release.
        /// </summary>
        public static IntPtr FromManaged(global::Microsoft.Management.Deployment.AddPackageCatalogOptions obj) => obj is not null ? CreateMarshaler2(obj).Detach() : IntPtr.Zero;

        /// <summary>
        /// Each element passes through CreateMarshaler2; release the result with
        /// DisposeMarshalerArray once the native call returns.
        /// </summary>
        public static global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogOptions>.MarshalerArray CreateMarshalerArray(global::Microsoft.Management.Deployment.AddPackageCatalogOptions[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogOptions>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));

        public static (int length, IntPtr data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogOptions>.GetAbiArray(box);

        /// <summary>
        /// Each native element is wrapped through FromAbi, the same path used for single values.
        /// </summary>
        public static global::Microsoft.Management.Deployment.AddPackageCatalogOptions[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogOptions>.FromAbiArray(box, FromAbi);

        /// <summary>
        /// Fills the existing managed array instead of allocating a new one, converting each
        /// element with FromAbi.
        /// </summary>
        public static void CopyAbiArray(global::Microsoft.Management.Deployment.AddPackageCatalogOptions[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogOptions>.CopyAbiArray(array, box, FromAbi);

        /// <summary>
        /// Each element goes through FromManaged, so every non-null entry is a detached pointer;
        /// release the returned block with DisposeAbiArray.
        /// </summary>
        public static (int length, IntPtr data) FromManagedArray(global::Microsoft.Management.Deployment.AddPackageCatalogOptions[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogOptions>.FromManagedArray(array, (o) => FromManaged(o));

        /// <summary>
        /// These Dispose methods undo the matching Create and From methods above and must be paired
        /// with them.
        /// </summary>
        public static void DisposeMarshaler(global::WinRT.IObjectReference value) => global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);

        public static void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogOptions>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.AddPackageCatalogOptions>.DisposeMarshalerArray(array);

        public static void DisposeAbi(global::System.IntPtr abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);

        public static unsafe void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
    }
}


namespace ABI.Microsoft.Management.Deployment
{
    using global::Microsoft.Management.Deployment;

    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class AddPackageCatalogOptionsRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
    {
        /// <summary>
        /// Wraps the inspectable's existing object reference directly in the managed class.
        /// </summary>
        public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::Microsoft.Management.Deployment.AddPackageCatalogOptions(inspectable.ObjRef);
    }
}
