/*
 * Hashes bytes or a string with SHA-1 and returns the 20-byte digest as base64, always 28
 * characters.
 */
using System;
using System.ComponentModel.Composition;
using System.Security.Cryptography;
using System.Text;

namespace Zendedex.Agent.DirectoryServices
{
    [Export(typeof(IHashProvider))]
    public sealed class HashProvider : IHashProvider
    {
        public string HashSha1Base64(byte[] data) => Convert.ToBase64String(SHA1.HashData(data));

        /// <summary>UTF-8 when no encoding is given.</summary>
        public string HashStringSha1Base64(string data, Encoding encoding = null) => HashSha1Base64((encoding ?? Encoding.UTF8).GetBytes(data));
    }
}
