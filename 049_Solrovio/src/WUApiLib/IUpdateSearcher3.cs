/*
 * Declares a COM interface that the runtime forwards to a Windows Update Agent searcher object. It
 * adds read-write settings and a Search call on top of IUpdateSearcher2. Each accessor is
 * InternalCall, so the runtime supplies its body. Declaration order must stay as shown, because
 * COM calls are bound by slot position as well as DispId.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WUApiLib;

[Guid("04C6895D-EAF2-4034-97F3-311DE9BE413A")]
[TypeIdentifier]
[ComImport]
public interface IUpdateSearcher3 : IUpdateSearcher2
{
	[DispId(1610743812)]
	bool IncludePotentiallySupersededUpdates
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743812)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743812)]
		[param: In]
		set;
	}

	[DispId(1610743815)]
	ServerSelection ServerSelection
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743815)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743815)]
		[param: In]
		set;
	}

	/// <summary>
	/// The criteria string is passed as a BSTR, and the result comes back as a COM interface
	/// pointer wrapped as ISearchResult.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Interface)]
	[DispId(1610743820)]
	ISearchResult Search([In] [MarshalAs(UnmanagedType.BStr)] string criteria);

	[DispId(1610743821)]
	bool Online
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743821)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743821)]
		[param: In]
		set;
	}

	/// <summary>
	/// ServiceID crosses as a BSTR in both directions.
	/// </summary>
	[DispId(1610743823)]
	string ServiceID
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		[DispId(1610743823)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610743823)]
		[param: In]
		[param: MarshalAs(UnmanagedType.BStr)]
		set;
	}
}
