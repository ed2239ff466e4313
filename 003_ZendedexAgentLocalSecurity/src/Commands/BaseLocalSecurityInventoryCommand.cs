/*
 * Serves as the base for inventory commands that build one InventoryEvent per instance and send it
 * through the local security event sender. Run picks the target id, calls the derived Execute, and
 * sends the event's Element as a string only when Execute returns true. Derived classes fill that
 * same event through the protected Inventory helpers and LocalComputerResource. Run always returns
 * null.
 */
using System;
using System.Threading;
using Elderen.Data.Contracts.Agent.Constants;
using Elderen.Diagnostics;
using Elderen.Parameters;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Commands;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.LocalSecurity.Accounts;
using Zendedex.Agent.LocalSecurity.Events;

namespace Zendedex.Agent.LocalSecurity.Commands
{
    public abstract class BaseLocalSecurityInventoryCommand : IClientCommand
    {
        private readonly IAgentState _agentState;
        protected readonly InventoryEvent _event;
        private readonly ILocalSecurityEventSender _eventSender;
        private readonly Guid _targetId;

        /// <summary>
        /// Falls back to DataLoading.Default as the target id when the caller gives none.
        /// </summary>
        protected BaseLocalSecurityInventoryCommand(ILocalSecurityEventSender eventSender, IAgentState state)
            : this(eventSender, state, DataLoading.Default)
        {
        }

        protected BaseLocalSecurityInventoryCommand(ILocalSecurityEventSender eventSender, IAgentState state, Guid targetId)
        {
            _eventSender = eventSender ?? throw new ArgumentNullException(nameof(eventSender));
            _agentState = state ?? throw new ArgumentNullException(nameof(state));
            // The event is created once per command instance, and every helper below writes into
            // it, so whatever Execute adds is exactly what Run sends.
            _event = new InventoryEvent();
            _targetId = targetId;
        }

        protected ResourceInventory LocalComputerResource => _event.ThisResource;

        public ParameterValueCollection Run(ParameterValueCollection inputParameters, CancellationToken cancellationToken)
        {
            Guid effectiveTargetId;
            // A missing parameter and a Guid.Empty value both count as absent, and either one
            // falls back to the constructor's target id.
            if (inputParameters.TryGetParameterValue("TargetId", out Guid inputTargetId) && inputTargetId != Guid.Empty)
            {
                Logger.Verbose($"Overridding default target id  {_targetId} with parameter-supplied target id: {inputTargetId}");
                effectiveTargetId = inputTargetId;
            }
            else
            {
                effectiveTargetId = _targetId;
                Logger.Verbose($"Using default target id for command: {_targetId}.");
            }

            if (Execute(inputParameters, cancellationToken))
            {
                // A null PlatformId is sent as Guid.Empty. Nothing is sent when Execute returns
                // false, and nothing is sent when it throws.
                _eventSender.SendEvent(_agentState.Id, _agentState.PlatformId ?? Guid.Empty, effectiveTargetId, _event.Element.ToString());
            }
            else
            {
                Logger.Verbose("Inventory doesn't need to be sent.");
            }
            return null;
        }

        protected abstract bool Execute(ParameterValueCollection inputParameters, CancellationToken cancellationToken);

        protected ResourceInventory InventoryLocalUser(ILocalUserAccount accountDetails)
        {
            // A null account yields null instead of a resource. The out flag reported by the event
            // is discarded.
            return accountDetails == null ? null : _event.AddLocalUserResource(_agentState.Id, accountDetails, out bool _);
        }

        protected ResourceInventory InventoryLocalGroup(ILocalGroupAccount accountDetails)
        {
            return _event.AddLocalGroupResource(_agentState.Id, accountDetails, out bool _);
        }

        protected ResourceInventory InventoryMacDaemon(string daemonName)
        {
            return _event.AddMacDaemonResource(daemonName);
        }
    }
}
