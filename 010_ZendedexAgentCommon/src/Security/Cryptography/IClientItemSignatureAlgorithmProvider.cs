using System.Collections.Generic;
using Zendedex.Security.Cryptography.Algorithms;

namespace Zendedex.Agent.Common.Security.Cryptography
{
    /// <summary>
    /// The signature algorithms a client item may be signed with.
    /// </summary>
    public interface IClientItemSignatureAlgorithmProvider
    {
        IEnumerable<ISignatureAlgorithm> GetAllAlgorithms();
    }
}
