namespace QuaneVex.ManagedDeploy.WingetManagementService.Interfaces;

/// <summary>
/// Provides encryption and decryption methods.
/// </summary>
public interface ICryptoService
{
    /// <summary>
    /// Encrypts a value.
    /// </summary>
    /// <param name="value">The value to encrypt</param>
    /// <returns></returns>
    string EncryptValue(string value);

    /// <summary>
    /// Decrypts a value.
    /// </summary>
    /// <param name="value">The value to decrypt</param>
    /// <returns></returns>
    string DecryptValue(string value);
}
