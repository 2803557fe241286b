/*
 * Extends IUpdateSession2 with factory calls for searcher, downloader, installer and
 * service-manager objects. Each result is marshaled back as a COM interface pointer. Slot order
 * must stay as declared.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WUApiLib;

[ComImport]
[Guid("918EFD1E-B5D8-4C90-8540-AEB9BDC56F9D")]
[TypeIdentifier]
public interface IUpdateSession3 : IUpdateSession2
{
	[MethodImpl(MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Interface)]
	[DispId(1610743812)]
	IUpdateSearcher CreateUpdateSearcher();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Interface)]
	[DispId(1610743813)]
	UpdateDownloader CreateUpdateDownloader();

	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743814)]
	[return: MarshalAs(UnmanagedType.Interface)]
	IUpdateInstaller CreateUpdateInstaller();

	/// <summary>
	/// This DispId sits outside the range the other three factories use.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610874881)]
	[return: MarshalAs(UnmanagedType.Interface)]
	UpdateServiceManager CreateUpdateServiceManager();
}
