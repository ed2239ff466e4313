/*
 * Supplies XML signature algorithms for events: RSA-SHA1 and RSA-SHA256, narrowed to the agent
 * state's EventSignatureAlgorithmId when one is set. It offers the first available algorithm as
 * the default.
 */
using System;
using System.Linq;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Logging;
using Zendedex.Security.Cryptography.Algorithms;
using Zendedex.Security.Cryptography.Algorithms.Signatures;

namespace Zendedex.Agent.Common.Security.Cryptography
{
    [Export(typeof(IXmlSignatureAlgorithmProvider))]
    public sealed class XmlSignatureAlgorithmProvider : SignatureAlgorithmProvider, IXmlSignatureAlgorithmProvider
    {
        public XmlSignatureAlgorithmProvider(IApplicationLog log, IAgentState agentState) : base(
            () =>
            {
                var allEnabledEventSignatureAlgorithms = new ISignatureAlgorithm[]
                {
                    new RsaSha1XmlSignatureAlgorithm(),
                    new RsaSha256XmlSignatureAlgorithm()
                };

                // An id that matches neither algorithm leaves the list empty, so
                // GetDefaultSignatureAlgorithm then throws.
                return agentState.EventSignatureAlgorithmId.HasValue
                    ? allEnabledEventSignatureAlgorithms.Where(alg => alg.Id.Equals(agentState.EventSignatureAlgorithmId.Value))
                    : allEnabledEventSignatureAlgorithms;
            }, new DefaultSignatureAlgorithmProviderConfiguration(), log)
        {
        }

        public IXmlSignatureAlgorithm GetDefaultSignatureAlgorithm()
        {
            var rsaKeyAlgorithm = _algorithms.Value.FirstOrDefault();
            if (rsaKeyAlgorithm == null)
            {
                throw new InvalidOperationException("Could not obtain a supported Algorithm");
            }

            // The cast throws InvalidCastException if the base holds an algorithm that is not an
            // IXmlSignatureAlgorithm.
            return (IXmlSignatureAlgorithm)rsaKeyAlgorithm;
        }
    }
}
