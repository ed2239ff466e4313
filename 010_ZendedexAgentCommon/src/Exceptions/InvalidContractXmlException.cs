using System;

namespace Zendedex.Agent.Common.Exceptions
{
    /// <summary>
    /// Thrown when a client item's contract XML fails validation, for example its signature check.
    /// </summary>
    public class InvalidContractXmlException : Exception
    {
        public Guid ItemId { get; set; }

        public string ContractXml { get; set; }

        public InvalidContractXmlException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
