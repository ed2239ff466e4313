/*
 * Data block scope opened by StartData; writes single or array name-value rows, or opens a row
 * scope for arbitrary columns.
 */
using System;
using System.Collections.Generic;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryImportEventResourceDataContext : IDisposable
    {
        IDirectoryImportEventResourceDataRowContext StartRow();

        void WriteNameValueRow(string name, object value);

        void WriteNameValueArrayRow(string name, IEnumerable<object> values);
    }
}
