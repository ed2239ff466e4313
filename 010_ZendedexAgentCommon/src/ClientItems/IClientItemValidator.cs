using System;

namespace Zendedex.Agent.Common.ClientItems
{
    /// <summary>Checks a client item's contract XML from the server; throws when it must not be used.</summary>
    public interface IClientItemValidator
    {
        void ValidateContractXml(Guid itemId, string contractXml, string[] detachedSignatures = null);
    }
}
