/*
 * Builds the validator applied to server certificates, with chain checking switched on by a
 * "ValidateCertChain" entry in the local "agentpolicies" configuration. Create reads that setting
 * and hands it to CustomCertificateValidator. Validate reads the recorded server certificates from
 * the shared AgentState.Current. Certificates it does not accept outright get an X509Chain built
 * for them, and the static callback judges the result. A rejected certificate surfaces as an
 * AuthenticationException.
 */
using System;
using System.IdentityModel.Selectors;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Configuration
{
    [Export(typeof(IServerCertificateValidatorFactory))]
    public sealed class ServerCertificateValidatorFactory : IServerCertificateValidatorFactory
    {
        private ILocalConfigurationManager _localConfig;

        public ServerCertificateValidatorFactory(ILocalConfigurationManager localConfig)
        {
            _localConfig = localConfig ?? throw new ArgumentNullException(nameof(localConfig));
        }
        /// <summary>
        /// The policy is read on every call, so a validator keeps the setting in force when it was
        /// created. A missing configuration or a missing entry leaves chain checking off.
        /// </summary>
        public X509CertificateValidator Create()
        {
            var validateCertChain = false;
            var policies = _localConfig.GetConfiguration("agentpolicies");
            if (policies != null)
            {
                bool tmpValidateCertChain;
                if (policies.TryGetValue("ValidateCertChain", out tmpValidateCertChain))
                    validateCertChain = tmpValidateCertChain;
            }
            return new CustomCertificateValidator(validateCertChain);
        }
    }
    public class CustomCertificateValidator : X509CertificateValidator
    {
        private bool _validateCertChain;
        public CustomCertificateValidator(bool validateCertChain)
        {
            _validateCertChain = validateCertChain;
        }
        public override void Validate(X509Certificate2 certificate)
        {
            // A null certificate returns without any check.
            if (certificate == null) return;
            // Without the chain setting, a server certificate recorded at registration is taken, and
            // any certificate until one is recorded; another must pass the chain check.
            var certificates = AgentState.Current.AgentCertificates;
            // For example, with ValidateCertChain false and a presented thumbprint equal to one in
            // ServerCertificates, no chain is built. With it true, every certificate goes to the
            // chain check. The null test is on ServerCertificate while the match runs over
            // ServerCertificates.
            if (!_validateCertChain && (certificates.ServerCertificate == null
                || certificates.ServerCertificates.Any(c => c.Thumbprint == certificate.Thumbprint))) return;
            using (var chain = new X509Chain())
            {
                // The boolean from Build is mapped to the SslPolicyErrors form the callback
                // expects: failure sets only RemoteCertificateChainErrors.
                var sslPolicyErrors = chain.Build(certificate)
                    ? System.Net.Security.SslPolicyErrors.None
                    : System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors;
                // True is passed for the chain flag, so from here the callback always inspects
                // chain errors, whatever _validateCertChain holds.
                if (!ServerCertificateValidationCallback(certificate, chain, sslPolicyErrors, true))
                    throw new System.Security.Authentication.AuthenticationException("Certificate failed validation!");
            }
        }
        /// <summary>
        /// Chain errors reported with validateCertificateChain set lead to false whatever the chain
        /// statuses are, and the loop below only chooses which warning is logged. Every other
        /// combination returns true.
        /// </summary>
        private static bool ServerCertificateValidationCallback(X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors, bool validateCertificateChain)
        {
            if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
            {
                Elderen.Diagnostics.Logger.Verbose("Received SSL Policy error for {0} : {1}", certificate.Subject, sslPolicyErrors);

                if (sslPolicyErrors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) & validateCertificateChain)
                {
                    if (chain != null)
                    {
                        foreach (var status in chain.ChainStatus)
                        {
                            // A self-signed certificate's UntrustedRoot status is skipped, so it
                            // reaches the self-signed warning below instead of the per-status one.
                            if (certificate.Subject == certificate.Issuer
                                && status.Status == X509ChainStatusFlags.UntrustedRoot)
                            {
                                //we don't like untrusted roots but they are only being caught in self signed certs
                                continue;
                            }
                            if (status.Status != X509ChainStatusFlags.NoError)
                            {
                                // Stops at the first status other than NoError, so only that one
                                // is logged.
                                Elderen.Diagnostics.Logger.Warning("Server certificate {0} has chain error {1} - configuration set to ignore", certificate.Subject, status.Status);
                                return false;
                            }
                        }
                    }
                    Elderen.Diagnostics.Logger.Warning("Server certificate {0} is self signed Untrusted root - configuration set to ignore", certificate.Subject);
                    return false;
                }
            }
            return true;
        }
    }
}
