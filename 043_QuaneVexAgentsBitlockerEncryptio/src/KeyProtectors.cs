namespace QuaneVex.Agents.BitlockerEncryptionAgent
{
    /// <summary>
    /// Class of the available key protectors for algorithms on the volumes
    /// </summary>
    public enum KeyProtectors
    {
        /// <summary>
        /// Only these protector types are listed; values are not contiguous.
        /// </summary>
        NUMERIC_PW = 3,
        TPM_AND_PIN = 4,
        TPM_AND_PIN_STARTUP = 6
    }
}
