/*
 * Names the kernel run-level codes so a numeric run level prints as a name.
 */
namespace QuaneVex.Agents.IPSymconHealthAgent
{
    public enum KernelRunLevel
    {
        KR_CREATE = 10101,
        KR_INIT = 10102,
        KR_READY = 10103,
        KR_UNINIT = 10104,
        KR_SHUTDOWN = 10105
    }
}
