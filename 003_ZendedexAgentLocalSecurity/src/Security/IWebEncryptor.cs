namespace Zendedex.Agent.LocalSecurity.Security;

/// <summary>
/// Used to web-encrypt data such as passwords.
/// </summary>
public interface IWebEncryptor
{
    /// <summary>
    /// Encrypts a string and returns a Base64 encoded string
    /// </summary>
    /// <param name="dataToEncrypt">Data to encrypt.</param>
    /// <returns></returns>
    string Encrypt(string dataToEncrypt);

    /// <summary>
    /// Decrypts the specified base64 encoded data string.
    /// </summary>
    /// <param name="base64EncodedDataToDecrypt">The base64 encoded data to decrypt.</param>
    /// <returns></returns>
    string Decrypt(string base64EncodedDataToDecrypt);
}
