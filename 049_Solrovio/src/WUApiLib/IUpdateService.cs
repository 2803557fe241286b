/*
 * Declares a read-only COM update service whose Name is the default member, because Name has
 * DispId 0.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WUApiLib;

[TypeIdentifier]
[ComImport]
[Guid("76B3B17E-AED6-4DA5-85F0-83587F81ABE3")]
[DefaultMember("Name")]
public interface IUpdateService
{
	[DispId(0)]
	string Name
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		[DispId(0)]
		get;
	}
}
