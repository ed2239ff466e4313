using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Elderen.Data.Contracts.Agent.ApplicationControl.Filters
{
    /// <summary>A filter on the parent process, with child filters like a file specification filter.</summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class ParentProcessFilterContract : FileFilterBaseContract
    {
        [DataMember]
        public List<Guid> ManditoryFilterIds { get; set; } = new List<Guid>();

        [DataMember]
        public List<Guid> IncludeFilterIds { get; set; } = new List<Guid>();

        [DataMember]
        public List<Guid> ExcludeFilterIds { get; set; } = new List<Guid>();
    }
}
