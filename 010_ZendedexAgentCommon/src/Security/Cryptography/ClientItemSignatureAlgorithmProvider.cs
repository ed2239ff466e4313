/*
 * Supplies the signature algorithms allowed for client items: RSA-SHA1 and RSA-SHA256 XML
 * signatures, narrowed to the agent state's allowed ids. The default provider configuration and
 * the log are passed to the SignatureAlgorithmProvider base.
 */
using System.Linq;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Logging;
using Zendedex.Security.Cryptography.Algorithms;
using Zendedex.Security.Cryptography.Algorithms.Signatures;

namespace Zendedex.Agent.Common.Security.Cryptography
{
    [Export(typeof(IClientItemSignatureAlgorithmProvider))]
    public sealed class ClientItemSignatureAlgorithmProvider : SignatureAlgorithmProvider,
        IClientItemSignatureAlgorithmProvider
    {
        public ClientItemSignatureAlgorithmProvider(IApplicationLog log, IAgentState agentState) : base(
            () =>
            {
                var allEnabledClientItemSignatureAlgorithms = new ISignatureAlgorithm[]
                {
                    new RsaSha1XmlSignatureAlgorithm(),
                    new RsaSha256XmlSignatureAlgorithm()
                };

                // A null or empty allowed set means no filtering. A non-empty set that names
                // neither algorithm leaves the list empty.
                return agentState.AllowedClientItemSignatureAlgorithmIds?.Count > 0
                    ? allEnabledClientItemSignatureAlgorithms.Where(alg => agentState.AllowedClientItemSignatureAlgorithmIds.Contains(alg.Id))
                    : allEnabledClientItemSignatureAlgorithms;
            }, new DefaultSignatureAlgorithmProviderConfiguration(), log)
        {
        }
    }
}
