using System.Collections.Generic;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="IDirectoryEntryPagedPropertyReader" /> 
    /// </summary>
    public interface IDirectoryEntryPagedPropertyReader
    {
        /// <summary>
        /// Gets the Values
        /// </summary>
        IEnumerable<object> Values { get; }
    }
}
