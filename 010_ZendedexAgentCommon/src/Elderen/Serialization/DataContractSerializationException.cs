using System;

namespace Elderen.Serialization
{
    /// <summary>
    /// A contract could not be read from its data contract XML.
    /// </summary>
    public class DataContractSerializationException : Exception
    {
    }
}
