/*
 * Creates event writers keyed either by a policy id or by a callback taking an InventoryEvent;
 * both accept a nullable maximum resource count.
 */
using System;
using Zendedex.Agent.Common.Events;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryImportEventWriterFactory
    {
        IDirectoryImportEventWriter Create(Guid policyId, int? maxEventResourceCount);

        IDirectoryImportEventWriter Create(Action<InventoryEvent> onEventComplete, int? maxEventResourceCount);
    }
}
