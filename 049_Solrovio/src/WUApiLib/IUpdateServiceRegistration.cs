/*
 * Exposes a service registration's state as a read-only default member at DispId 0. Its values
 * start at 1 in UpdateServiceRegistrationState.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WUApiLib;

[Guid("DDE02280-12B3-4E0B-937B-6747F6ACB286")]
[ComImport]
[TypeIdentifier]
[DefaultMember("RegistrationState")]
public interface IUpdateServiceRegistration
{
	[DispId(0)]
	UpdateServiceRegistrationState RegistrationState
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(0)]
		get;
	}
}
