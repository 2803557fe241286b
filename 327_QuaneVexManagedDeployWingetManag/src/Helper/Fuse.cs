/*
 * Lets only one caller through: Check atomically returns true on its first call and false on every
 * later call.
 */
namespace QuaneVex.ManagedDeploy.WingetManagementService.Helper;

public sealed class Fuse
{
    private bool _isBlown;

    public Fuse()
    {
        _isBlown = false;
    }

    public bool Check()
    {
        return !Interlocked.Exchange(ref _isBlown, true);
    }
}
