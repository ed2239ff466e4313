using System.DirectoryServices;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="IDirectorySearcherResult" /> 
    /// </summary>
    public interface IDirectorySearcherResult
    {
        /// <summary>
        /// The Path
        /// </summary>
        string Path { get; }
        /// <summary>
        /// The SchemaClassName
        /// </summary>
        string SchemaClassName { get; }

        /// <summary>
        /// The GetDirectoryEntry
        /// </summary>
        /// <returns>The <see cref="IDirectoryEntry"/></returns>
        IDirectoryEntry GetDirectoryEntry();

        /// <summary>
        /// The Properties
        /// </summary>
        IPropertyCollection Properties { get; }

        /// <summary>
        /// The DistinguishedName
        /// </summary>
        string DistinguishedName { get; }
    }
}
