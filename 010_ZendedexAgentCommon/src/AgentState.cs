/*
 * Exposes the agent's identity and security settings as static properties, each reading the
 * same-named member of Current, the IAgentState held by ResolvedBase, so callers need no instance
 * of their own.
 */
using System;
using System.Collections.Immutable;
using Zendedex.Logging;

namespace Zendedex.Agent.Common
{
    public sealed class AgentState : ResolvedBase<IAgentState>
    {
        public static Guid Id => Current.Id;

        public static Guid? PlatformId => Current.PlatformId;

        public static string TmsBaseUrl => Current.TmsBaseUrl;

        public static IImmutableSet<Guid> AllowedClientItemSignatureAlgorithmIds
            => Current.AllowedClientItemSignatureAlgorithmIds;

        public static Guid? EventSignatureAlgorithmId => Current.EventSignatureAlgorithmId;

        public static IImmutableList<Guid> InventoryHashAlgorithmIds => Current.InventoryHashAlgorithmIds;
    }
}
