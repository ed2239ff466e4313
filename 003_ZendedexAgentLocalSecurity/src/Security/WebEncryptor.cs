/*
 * Wraps secrets with the RSA public key of the server certificate from the agent certificate
 * store, and unwraps them with its private key. Encrypt writes a base64 block of one length byte,
 * the raw certificate thumbprint, then the OAEP ciphertext. Decrypt reads that layout back and
 * rejects any block whose thumbprint is not this certificate's before it touches the private key.
 * The static helpers build a fresh instance, and so resolve the store again, on each call.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Elderen.Extensions;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.LocalSecurity.Security
{
    /// <summary>
    /// Handler for secret encryption
    /// </summary>
    [Export(typeof(IWebEncryptor))]
    public class WebEncryptor : IWebEncryptor
    {
        /// <summary>
        /// Both directions must use the same padding as the peer. With OAEP-SHA1, a 2048-bit key
        /// accepts at most 256 - 42 = 214 plaintext bytes, which is 107 UTF-16 characters.
        /// </summary>
        private readonly RSAEncryptionPadding _padding = RSAEncryptionPadding.OaepSHA1;
        private readonly X509Certificate2 _serverCertificate;

        /// <summary>
        /// Constructor
        /// </summary>
        [Unity.InjectionConstructor]
        public WebEncryptor() : this(Elderen.ServiceLocation.Resolve<IAgentCertificateStore>())
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="certificateStore"></param>
        public WebEncryptor(IAgentCertificateStore certificateStore)
        {
            if (certificateStore == null)
                throw new ArgumentNullException(nameof(certificateStore));

            _serverCertificate = certificateStore.ServerCertificate ?? throw new ArgumentException("certificateStore.ServerCertificate is null", nameof(certificateStore));
        }

        /// <summary>
        /// Encrypt secret sent to service
        /// </summary>
        /// <param name="secret"></param>
        /// <returns></returns>
        public string Encrypt(string secret)
        {
            RSA publicKey = _serverCertificate.GetRSAPublicKey();
            // Thumbprint is a hex string of the certificate's SHA-1 hash, so this is normally 20
            // bytes.
            byte[] thumprintBytes = _serverCertificate.Thumbprint.FromHexString();
            byte[] encryptedBytes = publicKey.Encrypt(Encoding.Unicode.GetBytes(secret), _padding);

            // One leading byte records the thumbprint length. For a 2048-bit key the buffer is 1 +
            // 20 + 256 = 277 bytes before base64.
            byte[] buffer = new byte[thumprintBytes.Length + encryptedBytes.Length + 1];
            buffer[0] = (byte)thumprintBytes.Length;
            thumprintBytes.CopyTo(buffer, 1);
            encryptedBytes.CopyTo(buffer, 1 + thumprintBytes.Length);
            return Convert.ToBase64String(buffer);
        }

        /// <summary>
        /// Decrypt secret sent by web service
        /// </summary>
        /// <param name="encodedAndEncryptedSecret"></param>
        /// <returns></returns>
        public string Decrypt(string encodedAndEncryptedSecret)
        {
            byte[] secretBytes = Convert.FromBase64String(encodedAndEncryptedSecret);
            // The first byte says how many thumbprint bytes follow, and everything after them is
            // ciphertext.
            int thumprintLength = secretBytes[0];
            var thumprintBytes = new byte[thumprintLength];
            Array.Copy(secretBytes, 1, thumprintBytes, 0, thumprintLength);

            int encryptedBytesLength = secretBytes.Length - thumprintLength - 1;
            var encryptedBytes = new byte[encryptedBytesLength];
            Array.Copy(secretBytes, 1 + thumprintLength, encryptedBytes, 0, encryptedBytesLength);

            string hexedThumpint = _serverCertificate.Thumbprint;
            // Compared as hex ignoring case, so the letter case of the stored thumbprint does not
            // matter. A secret for another certificate fails here rather than at decryption.
            if (!hexedThumpint.Equals(thumprintBytes.ToHex(), StringComparison.OrdinalIgnoreCase))
                throw new Exception($"Unable to decrypt secret from server due to mismatched thumbprints. The server's thumbprint is '{hexedThumpint}' but the secret is encrypted with '{thumprintBytes.ToHex()}'.");

            RSA privateKey = _serverCertificate.GetRSAPrivateKey();
            byte[] decryptedBytes = privateKey.Decrypt(encryptedBytes, _padding);
            // Decoded as UTF-16 to mirror the Encoding.Unicode used in Encrypt.
            return Encoding.Unicode.GetString(decryptedBytes);
        }

        /// <summary>
        /// Encrypts the secret to be sent to the web service
        /// </summary>
        /// <param name="secret"></param>
        /// <returns></returns>
        public static string EncryptSecret(string secret)
        {
            var webEncryptor = new WebEncryptor();
            return webEncryptor.Encrypt(secret);
        }

        /// <summary>
        /// Decrypts the secret that comes from the web service as base64encoded string
        /// </summary>
        /// <param name="secret"></param>
        /// <returns></returns>
        public static string DecryptSecret(string secret)
        {
            var webEncryptor = new WebEncryptor();
            return webEncryptor.Decrypt(secret);
        }
    }
}
