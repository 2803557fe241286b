/*
 * Names six categories of update and computer conditions, such as pending reboots.
 */
namespace QuaneVex.Agents.WSUSCheckAgent
{
    public enum Category
    {
        CRITICAL_UPDATES_NOT_APPROVED,
        MISSING_COMPUTERS,
        FAILED_COMPUTERS,
        REBOOT_PENDINGS,
        NOT_INSTALLED,
        UNASSIGNED_COMPUTERS,
    }
}
