/*
 * Declares a factory that builds an X509CertificateValidator on each Create call.
 */
using System.IdentityModel.Selectors;

namespace Zendedex.Agent.Common.Configuration
{
    public interface IServerCertificateValidatorFactory
    {
        X509CertificateValidator Create();
    }
}
