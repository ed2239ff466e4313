using System;
using System.Collections.Generic;
using System.IO;

namespace Zendedex.Agent.Common.Security.Cryptography
{
    /// <summary>
    /// Hashes content with every inventory hash algorithm. Results map the algorithm id to the
    /// Base64 hash.
    /// </summary>
    public interface IHashAlgorithmProvider
    {
        IDictionary<Guid, string> GetAllHashesForFile(string filePath);

        IDictionary<Guid, string> GetAllHashesForStream(Stream stream);

        /// <summary>
        /// Hashes the UTF-8 bytes of the string.
        /// </summary>
        IDictionary<Guid, string> GetAllHashesForString(string stringValue);
    }
}
