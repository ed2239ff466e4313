using System;
using System.Diagnostics;
using System.Security.Principal;
using Zendedex.DirectoryServices.Converters;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="IDirectoryEntry" /> 
    /// </summary>
    public interface IDirectoryEntry : IDisposable
    {
        /// <summary>
        /// The Guid
        /// </summary>
        [DirectoryObjectPropertyConverter(typeof(ObjectGuidConverter))]
        Guid Guid { get; }
        /// <summary>
        /// Gets the distinguished name formatted as LDAP://x/DN.
        /// </summary>
        string DistinguishedName { get; }

        /// <summary>
        /// The SchemaClassName
        /// </summary>
        string SchemaClassName { get; }

        /// <summary>
        /// The Parent
        /// </summary>
        IDirectoryEntry Parent { get; }

        /// <summary>
        /// The Name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The Path
        /// </summary>
        string Path { get; }
        /// <summary>
        /// Gets the underlying directory entry.
        /// </summary>
        object NativeObject { get; }

        /// <summary>
        /// The ObjectSid
        /// </summary>
        SecurityIdentifier ObjectSid { get; }

        /// <summary>
        /// The Properties
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        IPropertyCollection Properties { get; }
    }
}
