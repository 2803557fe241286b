/*
 * Attribute whose CreateInstance wraps the object reference of an incoming IInspectable in a new
 * managed AddPackageCatalogResult, giving the runtime a projected wrapper for a native object.
 */
namespace ABI.Microsoft.Management.Deployment
{
  using global::System;

  [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
  internal sealed class AddPackageCatalogResultRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
  {
    /// <inheritdoc/>
    public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::Microsoft.Management.Deployment.AddPackageCatalogResult(inspectable.ObjRef);
  }
}
