/*
 * Attribute whose CreateInstance wraps the object reference of a given IInspectable in a new
 * managed CatalogPackageMetadata, so native objects appear as projected instances.
 */
namespace ABI.Microsoft.Management.Deployment
{
  using global::System;

  [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
  internal sealed class CatalogPackageMetadataRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
  {
    /// <inheritdoc/>
    public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::Microsoft.Management.Deployment.CatalogPackageMetadata(inspectable.ObjRef);
  }
}
