/*
 * Attribute whose CreateInstance builds a managed AuthenticationArguments around the object
 * reference of a given IInspectable, so native objects surface as projected instances.
 */
namespace ABI.Microsoft.Management.Deployment
{

  [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
  internal sealed class AuthenticationArgumentsRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
  {
    /// <inheritdoc/>
    public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::Microsoft.Management.Deployment.AuthenticationArguments(inspectable.ObjRef);
  }
}
