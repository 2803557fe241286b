/*
 * Chooses the update server source, with values 0 to 3 and ssDefault as 0.
 */
using System.Runtime.InteropServices;

namespace WUApiLib;

[TypeIdentifier("b596cc9f-56e5-419e-a622-e01bb457431e", "WUApiLib.ServerSelection")]
public enum ServerSelection
{
    ssDefault,
    ssManagedServer,
    ssWindowsUpdate,
    ssOthers
}
