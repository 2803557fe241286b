// stubs/WinGet: 327's OSUpdateHandler.cs imports the namespace WPMLib (by its name, a COM interop
// library of the Windows Package Manager) but uses no member of it. No registry serves it; the
// namespace is declared here, empty, so that the import resolves.
namespace WPMLib
{
}
