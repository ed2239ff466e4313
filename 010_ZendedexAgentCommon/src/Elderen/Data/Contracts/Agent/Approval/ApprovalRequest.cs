/*
 * Data contracts for a local user's approval request and its status, serialized by DataContract in
 * the agent namespace.
 */
using System;
using System.Runtime.Serialization;
using Elderen.Parameters;

namespace Elderen.Data.Contracts.Agent.Approval
{
    /// <summary>
    /// A request by a local user for an approval of type ApprovalTypeId, with what it is about in
    /// Metadata.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class ApprovalRequest
    {
        [DataMember]
        public Guid ApprovalRequestId { get; set; }

        [DataMember]
        public Guid ApprovalTypeId { get; set; }

        /// <summary>
        /// A new request starts as Requesting, because that is the enum's zero value.
        /// </summary>
        [DataMember]
        public ApprovalRequestStatusEnum Status { get; set; }

        [DataMember]
        public MetadataValueCollection Metadata { get; set; }

        [DataMember]
        public DateTimeOffset CreationTime { get; set; }

        [DataMember]
        public DateTimeOffset ExpiryTime { get; set; }

        [DataMember]
        public DateTimeOffset LastUpdateTime { get; set; }
    }

    /// <summary>
    /// With EnumMember on each value, DataContract serializes a status by its name.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public enum ApprovalRequestStatusEnum
    {
        [EnumMember]
        Requesting = 0,

        [EnumMember]
        Valid = 1,

        [EnumMember]
        Invalid = 2
    }
}
