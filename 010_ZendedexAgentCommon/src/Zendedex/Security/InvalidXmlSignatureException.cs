using System.Security.Cryptography;

namespace Zendedex.Security
{
    /// <summary>
    /// An XML document carries no signature that verifies with an allowed algorithm and a trusted
    /// certificate.
    /// </summary>
    public class InvalidXmlSignatureException : CryptographicException
    {
        public InvalidXmlSignatureException() : base("The XML signature is missing or not valid.")
        {
        }
    }
}
