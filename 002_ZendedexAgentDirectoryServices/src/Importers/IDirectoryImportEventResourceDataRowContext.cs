/*
 * Disposable row scope from StartRow, setting values keyed by short name.
 */
using System;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryImportEventResourceDataRowContext : IDisposable
    {
        void SetValue(string shortName, object value);
    }
}
