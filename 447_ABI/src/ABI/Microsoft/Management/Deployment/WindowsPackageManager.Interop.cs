/*
 * Converts five deployment runtime objects (catalog-removal options and result, repair options and
 * result, source agreement) between their managed projections and the native interface pointers
 * passed across the WinRT boundary. Each ABI struct is a set of static helpers with no state.
 * Managed-to-native calls build a reference for the type's interface IID, native-to-managed calls
 * hand the pointer to the projected class's own FromAbi, and a matching Dispose method releases
 * what a Create or FromManaged call produced. Each companion attribute lets the runtime build the
 * concrete projected class when a native object of that type arrives. The five blocks follow the
 * same pattern and differ only in the type and IID they name.
 */
using System;

namespace ABI.Microsoft.Management.Deployment
{
    /// <summary>
    /// Marshaling helpers for RemovePackageCatalogOptions. The struct has no fields, so it serves
    /// only as a container for static members, and EditorBrowsable(Never) hides it from
    /// IntelliSense. Keep these ownership pairs together: CreateMarshaler with DisposeMarshaler,
    /// CreateMarshalerArray with DisposeMarshalerArray, FromManaged with DisposeAbi, and
    /// FromManagedArray with DisposeAbiArray.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public struct RemovePackageCatalogOptions
    {
        /// <summary>
        /// A null object yields a null marshaler instead of a reference, so callers passing an
        /// optional argument must tolerate null. Otherwise it builds a reference on the
        /// IRemovePackageCatalogOptions IID, typed over the IUnknown vtable.
        /// </summary>
        public static global::WinRT.IObjectReference CreateMarshaler(global::Microsoft.Management.Deployment.RemovePackageCatalogOptions obj) => obj is not null ? global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.RemovePackageCatalogOptions>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, Microsoft.Management.Deployment.IRemovePackageCatalogOptionsMethods.IID, true) : null;
        /// <summary>
        /// Returns an ObjectReferenceValue instead of an IObjectReference. Unlike CreateMarshaler
        /// it has no null check of its own; FromManaged screens out null before calling it.
        /// </summary>
        public static global::WinRT.ObjectReferenceValue CreateMarshaler2(global::Microsoft.Management.Deployment.RemovePackageCatalogOptions obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2(obj, Microsoft.Management.Deployment.IRemovePackageCatalogOptionsMethods.IID, true);
        /// <summary>
        /// Reads the raw pointer out of a marshaler from CreateMarshaler, and maps null to
        /// IntPtr.Zero so a missing argument reaches native code as a null pointer. The reference
        /// keeps ownership, so the pointer stays usable only until DisposeMarshaler releases it.
        /// </summary>
        public static IntPtr GetAbi(global::WinRT.IObjectReference value) => value is not null ? global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value) : global::System.IntPtr.Zero;

        /// <summary>
        /// For the native-to-managed direction, the pointer goes straight to the projected class's
        /// static FromAbi. This struct adds nothing of its own, and the array readers below call
        /// this method once per element.
        /// </summary>
        public static global::Microsoft.Management.Deployment.RemovePackageCatalogOptions FromAbi(IntPtr thisPtr) => global::Microsoft.Management.Deployment.RemovePackageCatalogOptions.FromAbi(thisPtr);

        /// <summary>
        /// Produces a pointer the receiver owns. Null becomes IntPtr.Zero; otherwise Detach takes
        /// the pointer out of the temporary ObjectReferenceValue so that value does not release it.
        /// The receiver must free it later, for example with DisposeAbi.
        /// </summary>
        public static IntPtr FromManaged(global::Microsoft.Management.Deployment.RemovePackageCatalogOptions obj) => obj is not null ? CreateMarshaler2(obj).Detach() : global::System.IntPtr.Zero;


        /// <summary>
        /// Marshals each element through CreateMarshaler2 and gathers the results in one
        /// MarshalerArray. That array holds the per-element references until DisposeMarshalerArray
        /// is called.
        /// </summary>
        public static global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogOptions>.MarshalerArray CreateMarshalerArray(global::Microsoft.Management.Deployment.RemovePackageCatalogOptions[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogOptions>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));
        /// <summary>
        /// Reads the length and data pointer out of a marshaler box such as the MarshalerArray
        /// returned by CreateMarshalerArray.
        /// </summary>
        public static (int length, IntPtr data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogOptions>.GetAbiArray(box);
        /// <summary>
        /// Builds a new managed array from a native (length, data) box, converting each element
        /// pointer with FromAbi above.
        /// </summary>
        public static global::Microsoft.Management.Deployment.RemovePackageCatalogOptions[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogOptions>.FromAbiArray(box, FromAbi);
        /// <summary>
        /// Uses the same per-element FromAbi conversion as FromAbiArray, but writes into the
        /// caller's existing array instead of allocating a new one.
        /// </summary>
        public static void CopyAbiArray(global::Microsoft.Management.Deployment.RemovePackageCatalogOptions[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogOptions>.CopyAbiArray(array, box, FromAbi);
        /// <summary>
        /// Converts each element with FromManaged, so each non-null element gets its own owned
        /// pointer and a null element gets IntPtr.Zero. For example, a three-element array with a
        /// null middle entry gets IntPtr.Zero in that slot and two owned references around it.
        /// Release the result with DisposeAbiArray.
        /// </summary>
        public static (int length, IntPtr data) FromManagedArray(global::Microsoft.Management.Deployment.RemovePackageCatalogOptions[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogOptions>.FromManagedArray(array, (o) => FromManaged(o));

        /// <summary>
        /// Releases the reference built by CreateMarshaler. It uses the untyped
        /// MarshalInspectable&lt;object&gt; call, the same one every type in this document uses for
        /// disposal.
        /// </summary>
        public static unsafe void DisposeMarshaler(global::WinRT.IObjectReference value)
        {
            global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);
        }
        /// <summary>
        /// Releases the per-element references held by a MarshalerArray from CreateMarshalerArray.
        /// Call it only after the native side has finished reading the data.
        /// </summary>
        public static void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogOptions>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogOptions>.DisposeMarshalerArray(array);
        /// <summary>
        /// Frees a pointer handed out by FromManaged. Skipping this leaves the native reference
        /// that Detach gave the caller unreleased.
        /// </summary>
        public static void DisposeAbi(global::System.IntPtr abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);
        /// <summary>
        /// Counterpart to FromManagedArray; it releases the per-element pointers carried in the
        /// box.
        /// </summary>
        public static void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
    }
    /// <summary>
    /// When a native RemovePackageCatalogOptions object arrives, CreateInstance passes the
    /// inspectable's underlying object reference to the projected class constructor. The caller
    /// therefore receives the concrete class rather than a generic wrapper.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class RemovePackageCatalogOptionsRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
    {
        public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::Microsoft.Management.Deployment.RemovePackageCatalogOptions(inspectable.ObjRef);
    }
}

namespace ABI.Microsoft.Management.Deployment
{
    /// <summary>
    /// Same helper set as above, here for RemovePackageCatalogResult and keyed to the
    /// IRemovePackageCatalogResult IID. The ownership pairs are identical: each Create or
    /// FromManaged call needs its matching Dispose call.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public struct RemovePackageCatalogResult
    {
        /// <summary>
        /// As with the options type, null maps to a null marshaler, so GetAbi below turns it into
        /// IntPtr.Zero rather than failing.
        /// </summary>
        public static global::WinRT.IObjectReference CreateMarshaler(global::Microsoft.Management.Deployment.RemovePackageCatalogResult obj) => obj is not null ? global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.RemovePackageCatalogResult>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, Microsoft.Management.Deployment.IRemovePackageCatalogResultMethods.IID, true) : null;
        public static global::WinRT.ObjectReferenceValue CreateMarshaler2(global::Microsoft.Management.Deployment.RemovePackageCatalogResult obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2(obj, Microsoft.Management.Deployment.IRemovePackageCatalogResultMethods.IID, true);
        public static IntPtr GetAbi(global::WinRT.IObjectReference value) => value is not null ? global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value) : global::System.IntPtr.Zero;

        public static global::Microsoft.Management.Deployment.RemovePackageCatalogResult FromAbi(IntPtr thisPtr) => global::Microsoft.Management.Deployment.RemovePackageCatalogResult.FromAbi(thisPtr);

        /// <summary>
        /// Null maps to IntPtr.Zero; otherwise the detached pointer belongs to the receiver until
        /// it is passed to DisposeAbi.
        /// </summary>
        public static IntPtr FromManaged(global::Microsoft.Management.Deployment.RemovePackageCatalogResult obj) => obj is not null ? CreateMarshaler2(obj).Detach() : global::System.IntPtr.Zero;


        public static global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogResult>.MarshalerArray CreateMarshalerArray(global::Microsoft.Management.Deployment.RemovePackageCatalogResult[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogResult>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));
        public static (int length, IntPtr data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogResult>.GetAbiArray(box);
        public static global::Microsoft.Management.Deployment.RemovePackageCatalogResult[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogResult>.FromAbiArray(box, FromAbi);
        public static void CopyAbiArray(global::Microsoft.Management.Deployment.RemovePackageCatalogResult[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogResult>.CopyAbiArray(array, box, FromAbi);
        public static (int length, IntPtr data) FromManagedArray(global::Microsoft.Management.Deployment.RemovePackageCatalogResult[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogResult>.FromManagedArray(array, (o) => FromManaged(o));

        public static unsafe void DisposeMarshaler(global::WinRT.IObjectReference value)
        {
            global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);
        }
        public static void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogResult>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RemovePackageCatalogResult>.DisposeMarshalerArray(array);
        public static void DisposeAbi(global::System.IntPtr abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);
        public static void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
    }
    /// <summary>
    /// Lets the runtime wrap a native result object in the concrete RemovePackageCatalogResult
    /// class by building it from the inspectable's ObjRef.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class RemovePackageCatalogResultRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
    {
        public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::Microsoft.Management.Deployment.RemovePackageCatalogResult(inspectable.ObjRef);
    }
}

namespace ABI.Microsoft.Management.Deployment
{
    /// <summary>
    /// Marshaling helpers for RepairOptions, keyed to the IRepairOptions IID. A maintainer changing
    /// any one block should change the matching members in the other four blocks the same way.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public struct RepairOptions
    {
        public static global::WinRT.IObjectReference CreateMarshaler(global::Microsoft.Management.Deployment.RepairOptions obj) => obj is not null ? global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.RepairOptions>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, Microsoft.Management.Deployment.IRepairOptionsMethods.IID, true) : null;
        public static global::WinRT.ObjectReferenceValue CreateMarshaler2(global::Microsoft.Management.Deployment.RepairOptions obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2(obj, Microsoft.Management.Deployment.IRepairOptionsMethods.IID, true);
        public static IntPtr GetAbi(global::WinRT.IObjectReference value) => value is not null ? global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value) : global::System.IntPtr.Zero;

        public static global::Microsoft.Management.Deployment.RepairOptions FromAbi(IntPtr thisPtr) => global::Microsoft.Management.Deployment.RepairOptions.FromAbi(thisPtr);

        /// <summary>
        /// Same owned-pointer conversion as the other types. The object reference is marshaled
        /// against the IRepairOptions IID, and only a null input gives IntPtr.Zero.
        /// </summary>
        public static IntPtr FromManaged(global::Microsoft.Management.Deployment.RepairOptions obj) => obj is not null ? CreateMarshaler2(obj).Detach() : global::System.IntPtr.Zero;


        public static global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairOptions>.MarshalerArray CreateMarshalerArray(global::Microsoft.Management.Deployment.RepairOptions[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairOptions>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));
        public static (int length, IntPtr data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairOptions>.GetAbiArray(box);
        public static global::Microsoft.Management.Deployment.RepairOptions[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairOptions>.FromAbiArray(box, FromAbi);
        public static void CopyAbiArray(global::Microsoft.Management.Deployment.RepairOptions[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairOptions>.CopyAbiArray(array, box, FromAbi);
        /// <summary>
        /// Each element goes through FromManaged, so an empty input array produces no per-element
        /// references, and a null element contributes IntPtr.Zero.
        /// </summary>
        public static (int length, IntPtr data) FromManagedArray(global::Microsoft.Management.Deployment.RepairOptions[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairOptions>.FromManagedArray(array, (o) => FromManaged(o));

        public static unsafe void DisposeMarshaler(global::WinRT.IObjectReference value)
        {
            global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);
        }
        public static void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairOptions>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairOptions>.DisposeMarshalerArray(array);
        public static void DisposeAbi(global::System.IntPtr abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);
        public static void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
    }
    /// <summary>
    /// Factory that builds the concrete RepairOptions wrapper from the inspectable's ObjRef when
    /// the runtime receives a native object of that type.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class RepairOptionsRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
    {
        public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::Microsoft.Management.Deployment.RepairOptions(inspectable.ObjRef);
    }
}

namespace ABI.Microsoft.Management.Deployment
{
    /// <summary>
    /// Marshaling helpers for RepairResult, keyed to the IRepairResult IID. The structure and
    /// ownership rules match the earlier blocks.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public struct RepairResult
    {
        public static global::WinRT.IObjectReference CreateMarshaler(global::Microsoft.Management.Deployment.RepairResult obj) => obj is not null ? global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.RepairResult>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, Microsoft.Management.Deployment.IRepairResultMethods.IID, true) : null;
        public static global::WinRT.ObjectReferenceValue CreateMarshaler2(global::Microsoft.Management.Deployment.RepairResult obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2(obj, Microsoft.Management.Deployment.IRepairResultMethods.IID, true);
        public static IntPtr GetAbi(global::WinRT.IObjectReference value) => value is not null ? global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value) : global::System.IntPtr.Zero;

        /// <summary>
        /// Native-to-managed conversion is delegated entirely to RepairResult.FromAbi; FromAbiArray
        /// and CopyAbiArray reuse it for each element.
        /// </summary>
        public static global::Microsoft.Management.Deployment.RepairResult FromAbi(IntPtr thisPtr) => global::Microsoft.Management.Deployment.RepairResult.FromAbi(thisPtr);

        public static IntPtr FromManaged(global::Microsoft.Management.Deployment.RepairResult obj) => obj is not null ? CreateMarshaler2(obj).Detach() : global::System.IntPtr.Zero;


        public static global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairResult>.MarshalerArray CreateMarshalerArray(global::Microsoft.Management.Deployment.RepairResult[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairResult>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));
        public static (int length, IntPtr data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairResult>.GetAbiArray(box);
        public static global::Microsoft.Management.Deployment.RepairResult[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairResult>.FromAbiArray(box, FromAbi);
        public static void CopyAbiArray(global::Microsoft.Management.Deployment.RepairResult[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairResult>.CopyAbiArray(array, box, FromAbi);
        public static (int length, IntPtr data) FromManagedArray(global::Microsoft.Management.Deployment.RepairResult[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairResult>.FromManagedArray(array, (o) => FromManaged(o));

        /// <summary>
        /// Releases a marshaler from CreateMarshaler; pass the same reference that GetAbi read
        /// from, after the native call has returned.
        /// </summary>
        public static unsafe void DisposeMarshaler(global::WinRT.IObjectReference value)
        {
            global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);
        }
        public static void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairResult>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.RepairResult>.DisposeMarshalerArray(array);
        public static void DisposeAbi(global::System.IntPtr abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);
        public static void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
    }
    /// <summary>
    /// Builds the concrete RepairResult wrapper from the inspectable's ObjRef for native objects of
    /// this type.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class RepairResultRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
    {
        public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::Microsoft.Management.Deployment.RepairResult(inspectable.ObjRef);
    }
}

namespace ABI.Microsoft.Management.Deployment
{
    /// <summary>
    /// Marshaling helpers for SourceAgreement, keyed to the ISourceAgreement IID. They follow the
    /// same pattern and ownership pairs as the four blocks above.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public struct SourceAgreement
    {
        /// <summary>
        /// Null yields a null marshaler; otherwise it builds a reference on the ISourceAgreement
        /// IID typed over the IUnknown vtable.
        /// </summary>
        public static global::WinRT.IObjectReference CreateMarshaler(global::Microsoft.Management.Deployment.SourceAgreement obj) => obj is not null ? global::WinRT.MarshalInspectable<global::Microsoft.Management.Deployment.SourceAgreement>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, Microsoft.Management.Deployment.ISourceAgreementMethods.IID, true) : null;
        public static global::WinRT.ObjectReferenceValue CreateMarshaler2(global::Microsoft.Management.Deployment.SourceAgreement obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2(obj, Microsoft.Management.Deployment.ISourceAgreementMethods.IID, true);
        public static IntPtr GetAbi(global::WinRT.IObjectReference value) => value is not null ? global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value) : global::System.IntPtr.Zero;

        public static global::Microsoft.Management.Deployment.SourceAgreement FromAbi(IntPtr thisPtr) => global::Microsoft.Management.Deployment.SourceAgreement.FromAbi(thisPtr);

        /// <summary>
        /// Returns IntPtr.Zero for null, or a detached pointer that the receiver must free with
        /// DisposeAbi.
        /// </summary>
        public static IntPtr FromManaged(global::Microsoft.Management.Deployment.SourceAgreement obj) => obj is not null ? CreateMarshaler2(obj).Detach() : global::System.IntPtr.Zero;


        public static global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.SourceAgreement>.MarshalerArray CreateMarshalerArray(global::Microsoft.Management.Deployment.SourceAgreement[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.SourceAgreement>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));
        public static (int length, IntPtr data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.SourceAgreement>.GetAbiArray(box);
        public static global::Microsoft.Management.Deployment.SourceAgreement[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.SourceAgreement>.FromAbiArray(box, FromAbi);
        public static void CopyAbiArray(global::Microsoft.Management.Deployment.SourceAgreement[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.SourceAgreement>.CopyAbiArray(array, box, FromAbi);
        /// <summary>
        /// Converts element by element with FromManaged, so each non-null agreement becomes its own
        /// owned pointer that DisposeAbiArray must later release.
        /// </summary>
        public static (int length, IntPtr data) FromManagedArray(global::Microsoft.Management.Deployment.SourceAgreement[] array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.SourceAgreement>.FromManagedArray(array, (o) => FromManaged(o));

        public static unsafe void DisposeMarshaler(global::WinRT.IObjectReference value)
        {
            global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);
        }
        public static void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.SourceAgreement>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::Microsoft.Management.Deployment.SourceAgreement>.DisposeMarshalerArray(array);
        public static void DisposeAbi(global::System.IntPtr abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);
        public static void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
    }
    /// <summary>
    /// Factory that lets the runtime surface a native SourceAgreement as the concrete projected
    /// class.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class SourceAgreementRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
    {
        /// <summary>
        /// Wraps the inspectable's ObjRef, not the inspectable itself, because the SourceAgreement
        /// constructor takes an object reference.
        /// </summary>
        public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::Microsoft.Management.Deployment.SourceAgreement(inspectable.ObjRef);
    }
}
