/*
 * Contract for SHA-1 hashing of bytes or text, with the digest returned as Base64.
 */
using System.Text;

namespace Zendedex.Agent.DirectoryServices
{
    public interface IHashProvider
    {
        string HashSha1Base64(byte[] data);

        string HashStringSha1Base64(string data, Encoding encoding = null);
    }
}
