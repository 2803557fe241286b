namespace Solrovio.WELRATO.Module.Wrapper
{
    /// <summary>BaseModule.cs imports this namespace; the type only declares it.</summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace Solrovio.WELRATO.Exceptions.FrameworkExceptions
{
    /// <summary>BaseModule.cs imports this namespace; the type only declares it.</summary>
    internal static class NamespaceAnchor
    {
    }
}
