/*
 * Attribute whose CreateInstance wraps the object reference inside an incoming IInspectable in a
 * new managed AuthenticationInfo, yielding the projected wrapper for that native object.
 */
namespace ABI.Microsoft.Management.Deployment
{
  using global::System;

  [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
  internal sealed class AuthenticationInfoRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
  {
    /// <inheritdoc/>
    public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::Microsoft.Management.Deployment.AuthenticationInfo(inspectable.ObjRef);
  }
}
