// Stands in for the XenServer .NET SDK (XenAPI), a replacement written for this project: a reference
// to a server object ("OpaqueRef:..."). "OpaqueRef:NULL" (no object) reads as null.
namespace XenAPI
{
    public class XenRef<T>
    {
        private XenRef(string opaqueRef) { opaque_ref = opaqueRef; }

        public string opaque_ref { get; }

        internal static XenRef<T> of(string opaqueRef) =>
            string.IsNullOrEmpty(opaqueRef) || opaqueRef == "OpaqueRef:NULL" ? null : new XenRef<T>(opaqueRef);

        public override string ToString() => opaque_ref;
    }
}
