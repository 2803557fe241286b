// Gap filled for 049 (not in the first commit): BaseModule.cs imports the namespaces
// Solrovio.WELRATO.Module.Wrapper and Solrovio.WELRATO.Exceptions.FrameworkExceptions but uses no
// member of either. A namespace exists only through a type in it, so each gets this one empty,
// internal marker type, so the import compiles without changing BaseModule.cs.
namespace Solrovio.WELRATO.Module.Wrapper
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Solrovio.WELRATO.Exceptions.FrameworkExceptions
{
    internal static class NamespaceAnchor
    {
    }
}
