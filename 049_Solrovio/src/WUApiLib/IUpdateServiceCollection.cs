/*
 * Wraps a COM service collection for foreach. DispId -4 is the standard new-enumerator id, and the
 * custom marshaler turns the returned IEnumVARIANT into a .NET IEnumerator.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WUApiLib;

[ComImport]
[Guid("9B0353AA-0E52-44FF-B8B0-1F7FA0437F88")]
[TypeIdentifier]
[DefaultMember("Item")]
public interface IUpdateServiceCollection : IEnumerable
{
	[MethodImpl(MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
	[DispId(-4)]
	new IEnumerator GetEnumerator();
}
