/*
 * Disposable scope returned by StartAssociation, collecting integer references and typed values
 * for one association.
 */
using System;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryImportAssociationContext : IDisposable
    {
        void AddReference(int id);

        void Add(string type, object value);
    }
}
