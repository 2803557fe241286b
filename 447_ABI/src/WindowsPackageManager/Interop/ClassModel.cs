/*
 * Holds, for one class, its interface type, its projected managed type and a CLSID per
 * ClsidContext. GetClsid throws InvalidOperationException naming the class when a context has no
 * entry, and GetIid returns the interface type's GUID.
 */
using System;
using System.Collections.Generic;

namespace WindowsPackageManager.Interop
{
    internal sealed class ClassModel
    {
        public Type InterfaceType { get; init; }

        public Type ProjectedClassType { get; init; }

        public IReadOnlyDictionary<ClsidContext, Guid> Clsids { get; init; }

        public Guid GetClsid(ClsidContext context)
        {
            if (!Clsids.TryGetValue(context, out var result))
            {
                throw new InvalidOperationException($"{ProjectedClassType.FullName} is not implemented in context {context}");
            }

            return result;
        }

        public Guid GetIid()
        {
            return InterfaceType.GUID;
        }
    }
}
