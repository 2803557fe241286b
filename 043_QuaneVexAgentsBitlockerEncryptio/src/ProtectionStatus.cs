/*
 * Whether a volume is unprotected or protected, or its protection is unknown.
 */
namespace QuaneVex.Agents.BitlockerEncryptionAgent
{
    public enum ProtectionStatus
    {
        NO_PROTECTION = 0,
        PROTECTED = 1,
        UNKNOWN_PROTECTION = 2
    }
}
