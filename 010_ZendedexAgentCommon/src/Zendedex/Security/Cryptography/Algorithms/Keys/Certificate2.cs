using System;
using System.Security.Cryptography.X509Certificates;

namespace Zendedex.Security.Cryptography.Algorithms.Keys
{
    /// <summary>
    /// A certificate whose public key may check signatures.
    /// </summary>
    public sealed class Certificate2
    {
        public Certificate2(X509Certificate2 certificate)
        {
            X509Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        }

        public X509Certificate2 X509Certificate { get; }
    }
}
