using System;
using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent;

namespace Elderen.Parameters
{
    /// <summary>
    /// A named value of a command's input or output, or of a configuration section.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    [KnownType(typeof(DateTimeOffset))]
    [KnownType(typeof(Guid[]))]
    [KnownType(typeof(string[]))]
    [KnownType(typeof(int[]))]
    [KnownType(typeof(long[]))]
    public class ParameterValue
    {
        public ParameterValue()
        {
        }

        public ParameterValue(string name, object value)
        {
            Name = name;
            Value = value;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public object Value { get; set; }
    }
}
