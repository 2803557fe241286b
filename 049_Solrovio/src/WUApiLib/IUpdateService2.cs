/*
 * Extends IUpdateService with a read-only ServiceID. Name is redeclared with new so that it keeps
 * DispId 0 on this interface too.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WUApiLib;

[ComImport]
[Guid("1518B460-6518-4172-940F-C75883B24CEB")]
[TypeIdentifier]
[DefaultMember("Name")]
public interface IUpdateService2 : IUpdateService
{
	[DispId(0)]
	new string Name
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		[DispId(0)]
		get;
	}

	[DispId(1610743816)]
	string ServiceID
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		[DispId(1610743816)]
		get;
	}
}
