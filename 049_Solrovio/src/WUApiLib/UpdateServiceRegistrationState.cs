/*
 * The values start at 1, so 0 has no name. usrsRegistrationPending is 2 and usrsRegistered is 3.
 */
using System.Runtime.InteropServices;

namespace WUApiLib;

[TypeIdentifier("b596cc9f-56e5-419e-a622-e01bb457431e", "WUApiLib.UpdateServiceRegistrationState")]
public enum UpdateServiceRegistrationState
{
    usrsNotRegistered = 1,
    usrsRegistrationPending,
    usrsRegistered
}
