/*
 * Declares the agent's own certificate, which callers may replace, beside a single server
 * certificate, a read-only collection of them and a method that records one more.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Zendedex.Agent.Common.Configuration
{
    /// <summary>The agent's own certificate and the management server's certificates.</summary>
    public interface IAgentCertificateStore
    {
        X509Certificate2 Certificate { get; set; }

        X509Certificate2 ServerCertificate { get; }

        IReadOnlyCollection<X509Certificate2> ServerCertificates { get; }

        void RecordServerCertificate(X509Certificate2 certificate);
    }
}
