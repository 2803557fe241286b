/*
 * Rates an update's install impact. The values are implicit: 0, 1 and 2.
 */
using System.Runtime.InteropServices;

namespace WUApiLib;

[TypeIdentifier("b596cc9f-56e5-419e-a622-e01bb457431e", "WUApiLib.InstallationImpact")]
public enum InstallationImpact
{
	iiNormal,
	iiMinor,
	iiRequiresExclusiveHandling
}
