/*
 * Creates DirectoryImportEventWriter instances that share the injected application log. One Create
 * overload takes any completion callback. The other binds a policy id and sends each completed
 * chunk through the agent event transport, to the default directory-services target, tagged with
 * that policy. The max resource count is passed on unchanged, so null selects the writer's
 * default.
 */
using System;
using System.ComponentModel.Composition;
using Zendedex.Agent.Common.Events;
using Zendedex.Logging;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    using Export;

    [Export(typeof(IDirectoryImportEventWriterFactory))]
    public sealed class DirectoryImportEventWriterFactory : IDirectoryImportEventWriterFactory
    {
        private readonly IAgentEventTransport _transport;
        private readonly IApplicationLog _log;

        public DirectoryImportEventWriterFactory(IAgentEventTransport transport, IApplicationLog log)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        private void OnEventComplete(InventoryEvent evt, Guid policyId)
        {
            _transport.SendEvent(evt, AgentEventTransport.DefaultDirectoryServicesEventTargetId, policyId);
        }

        public IDirectoryImportEventWriter Create(Action<InventoryEvent> onEventComplete, int? maxEventResourceCount)
        {
            return new DirectoryImportEventWriter(_log, onEventComplete, maxEventResourceCount);
        }

        public IDirectoryImportEventWriter Create(Guid policyId, int? maxEventResourceCount)
        {
            // Each writer gets its own closure over policyId, so chunks from different writers
            // keep their own policy.
            return Create(evt => OnEventComplete(evt, policyId), maxEventResourceCount);
        }
    }
}
