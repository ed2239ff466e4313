/*
 * Disposable scope for one resource opened by StartResource; it carries a ReferenceId and opens
 * nested association and data scopes alongside parent, domain and minimum flags.
 */
using System;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryImportEventResourceContext : IDisposable
    {
        int ReferenceId { get; }

        void WriteParentReference(int id);

        IDirectoryImportAssociationContext StartAssociation(Guid associationTypeId, bool parent);

        IDirectoryImportEventResourceDataContext StartData(Guid id);

        void SetMinimum(bool minimum);

        void WriteIsDomain(bool isDomain);
    }
}
