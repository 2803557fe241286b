/*
 * Conversion states of a volume, from fully decrypted through paused, plus 999 for unknown.
 */
namespace QuaneVex.Agents.BitlockerEncryptionAgent
{
    public enum ConversionStatus
    {
        FULLY_DECRYPTED = 0,
        FULLY_ENCRYPTED = 1,
        ENCRYPTION_IN_PROGRESS = 2,
        DECRYPTION_IN_PROGRESS = 3,
        ENCRYPTION_PAUSED = 4,
        DECRYPTION_PAUSED = 5,
        DECRYPTION_UNKNOWN = 999
    }
}
