// Stands in for Lextm.SharpSnmpLib (a replacement written for this project). The project imports
// Lextm.SharpSnmpLib.Pipeline (310 SNMP.cs) without using any of its types; this keeps the namespace defined.
namespace Lextm.SharpSnmpLib.Pipeline
{
    internal static class NamespaceMarker { }
}
