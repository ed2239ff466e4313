using System;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="IDirectoryEntry2" /> 
    /// </summary>
    public interface IDirectoryEntry2 : IDirectoryEntry, IDisposable
    {
        /// <summary>
        /// Gets the Minimum
        /// </summary>
        bool Minimum { get; }
    }
}
