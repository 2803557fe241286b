/*
 * Tells software and driver updates apart. utSoftware is 1, utDriver is 2, and 0 has no name.
 */
using System.Runtime.InteropServices;

namespace WUApiLib;

[TypeIdentifier("b596cc9f-56e5-419e-a622-e01bb457431e", "WUApiLib.UpdateType")]
public enum UpdateType
{
	utSoftware = 1,
	utDriver
}
