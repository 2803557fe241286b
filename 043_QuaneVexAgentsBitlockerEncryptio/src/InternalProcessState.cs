/*
 * Stages of the encryption process. The numbers skip to 10 and 99 after FINISHED.
 */
namespace QuaneVex.Agents.BitlockerEncryptionAgent
{
    public enum InternalProcessState
    {
        BITLOCKER_INIT = 0,
        BITLOCKER_PROGESS = 1,
        BITLOCKER_FINISHED = 2,
        BITLOCKER_WAITING_FOR_RECOVERY = 10,
        BITLOCKER_UNKNOWN = 99
    }
}
