/*
 * Tells the server which operating system the agent runs on; the enum values travel as their
 * EnumMember names.
 */
using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent
{
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class OSInformation
    {
        [DataMember]
        public OSType OSType { get; set; }
    }

    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public enum OSType
    {
        [EnumMember]
        Windows = 0,

        [EnumMember]
        Mac = 1
    }
}
