/*
 * Attribute whose CreateInstance builds a managed CatalogPackage around the object reference of an
 * incoming IInspectable, producing the projected wrapper for a native object.
 */
namespace ABI.Microsoft.Management.Deployment
{
  using global::System;

  [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
  internal sealed class CatalogPackageRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
  {
    /// <inheritdoc/>
    public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::Microsoft.Management.Deployment.CatalogPackage(inspectable.ObjRef);
  }
}
