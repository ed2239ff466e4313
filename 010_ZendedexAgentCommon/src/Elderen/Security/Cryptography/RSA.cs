/*
 * Encrypt copies a SecureString through unmanaged memory into UTF-8 bytes, wraps them in a CMS
 * envelope for the certificate's RSA key and returns Base64. Decrypt reverses this with the
 * private key and rebuilds a read-only SecureString. The byte and char buffers these methods hold
 * are cleared in finally blocks once they are used. Text from Encrypt decodes with Decrypt given a
 * certificate that holds the matching private key.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Elderen.Security.Cryptography
{
    /// <summary>
    /// Encrypts secrets to a certificate's RSA key. The format is Base64 of a CMS EnvelopedData
    /// (RFC 5652) whose content is the UTF-8 text of the secret.
    /// </summary>
    public static class RSA
    {
        /// <summary>
        /// Encrypts to the certificate's public key (RSA-OAEP-SHA256 key transport, AES-256 content).
        /// </summary>
        public static string Encrypt(X509Certificate2 certificate, SecureString secret)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));
            if (secret == null)
                throw new ArgumentNullException(nameof(secret));

            var plain = ToUtf8(secret);
            try
            {
                var envelope = new EnvelopedCms(new ContentInfo(plain));
                // IssuerAndSerialNumber names the recipient by the certificate's issuer and serial
                // number, which the decrypting side uses to pick its key.
                envelope.Encrypt(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, certificate,
                    RSAEncryptionPadding.OaepSHA256));
                return Convert.ToBase64String(envelope.Encode());
            }
            finally
            {
                // Wipes this buffer even when encryption throws.
                Array.Clear(plain, 0, plain.Length);
            }
        }

        /// <summary>
        /// Decrypts with the certificate's private key; any key transport padding CMS allows is accepted.
        /// </summary>
        public static SecureString Decrypt(X509Certificate2 certificate, string encryptedBase64)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));
            if (string.IsNullOrEmpty(encryptedBase64))
                throw new ArgumentNullException(nameof(encryptedBase64));

            var envelope = new EnvelopedCms();
            envelope.Decode(Convert.FromBase64String(encryptedBase64));
            // Needs the certificate's private key; a certificate without one, or an envelope made
            // for another recipient, makes this throw a CryptographicException.
            envelope.Decrypt(new X509Certificate2Collection(certificate));

            var plain = envelope.ContentInfo.Content;
            var chars = Encoding.UTF8.GetChars(plain);
            try
            {
                var secret = new SecureString();
                foreach (var c in chars)
                {
                    secret.AppendChar(c);
                }

                secret.MakeReadOnly();
                return secret;
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                Array.Clear(chars, 0, chars.Length);
            }
        }

        private static byte[] ToUtf8(SecureString secret)
        {
            // The secret is decrypted into unmanaged UTF-16 memory, then secret.Length characters
            // are copied out, so the char array exactly fits the secret before it is encoded.
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(secret);
            var chars = new char[secret.Length];
            try
            {
                Marshal.Copy(pointer, chars, 0, chars.Length);
                return Encoding.UTF8.GetBytes(chars);
            }
            finally
            {
                Array.Clear(chars, 0, chars.Length);
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
