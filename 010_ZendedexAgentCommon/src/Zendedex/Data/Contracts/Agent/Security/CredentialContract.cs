using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent;

namespace Zendedex.Data.Contracts.Agent.Security
{
    /// <summary>
    /// An account credential the server hands to the agent; the password is CMS-encrypted to the
    /// agent certificate, base64.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class CredentialContract
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string PasswordBase64Cms { get; set; }
    }
}
