using System;
using System.Collections.Generic;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="IDirectorySearcher" /> 
    /// </summary>
    public interface IDirectorySearcher : IDisposable
    { 
        /// <summary>
        /// Gets the Domain
        /// </summary>
        IDirectoryEntry Domain { get; }
        /// <summary>
        /// Gets the UsnAtCreation
        /// </summary>
        long? UsnAtCreation { get; }
        /// <summary>
        /// Gets the InvocationIdAtCreation
        /// </summary>
        Guid? InvocationIdAtCreation { get; }
        /// <summary>
        /// Gets the Filter
        /// </summary>
        string Filter { get; }

        /// <summary>
        /// The FindAll
        /// </summary>
        /// <returns>The <see cref="IEnumerable{IDirectorySearcherResult}"/></returns>
        IEnumerable<IDirectorySearcherResult> FindAll();
    }
}
