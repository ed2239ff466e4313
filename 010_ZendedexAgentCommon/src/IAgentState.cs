/*
 * Contract for the agent's id, its registration with the management server, its certificates and
 * the algorithm ids it keeps for signing and hashing.
 */
using System;
using System.Collections.Immutable;
using Zendedex.Agent.Common.Configuration;

namespace Zendedex.Agent.Common
{
    public interface IAgentState
    {
        Guid Id { get; }

        Guid? PlatformId { get; set; }

        string TmsBaseUrl { get; }

        IImmutableSet<Guid> AllowedClientItemSignatureAlgorithmIds { get; set; }

        Guid? EventSignatureAlgorithmId { get; set; }

        IImmutableList<Guid> InventoryHashAlgorithmIds { get; set; }

        IAgentCertificateStore AgentCertificates { get; }

        string CurrentServerCertificateThumbprint { get; set; }
    }
}
