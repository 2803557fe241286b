/*
 * Encryption methods a volume may use, numbered from NO at zero to XTS_AES_256 at seven.
 */
namespace QuaneVex.Agents.BitlockerEncryptionAgent
{
    public enum EncryptionMethod
    {
        NO = 0,
        AES_128_MIT_DIFFUSER = 1,
        AES_256_MIT_DIFFUSER = 2,
        AES_128 = 3, 
        AES_256 = 4,
        HARDWARE_ENCRYPTION = 5,
        XTS_AES_128 = 6,
        XTS_AES_256 = 7
    }
}
