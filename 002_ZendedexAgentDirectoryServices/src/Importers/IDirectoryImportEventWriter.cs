/*
 * Disposable top-level writer: resources start here, the domain id and DNS name are recorded here,
 * and GetCurrentPageEntry returns a nullable integer per object id.
 */
using System;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryImportEventWriter : IDisposable
    {
        IDirectoryImportEventResourceContext StartResource(Guid id, string displayName);

        int? GetCurrentPageEntry(Guid objectId);

        void WriteDomainId(Guid domainId, string dnsName);

        int SendIfFull();
    }
}
