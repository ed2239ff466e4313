using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Elderen.Data.Contracts.Agent.FileInventory.Filters
{
    /// <summary>
    /// Matches files by folder (FilePath: a folder, "%" for any, or a regular expression starting
    /// with "(") and name patterns (FileSpec, ';'-separated DOS wildcards), then by the child
    /// filters: every mandatory one, any include one, no exclude one.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class FileSpecificationFilterContract : FileFilterBaseContract
    {
        [DataMember]
        public string FilePath { get; set; }

        [DataMember]
        public string FileSpec { get; set; }

        [DataMember]
        public bool IncludeSubdirectories { get; set; }

        [DataMember]
        public bool IncludeHidden { get; set; }

        [DataMember]
        public bool IncludeSystem { get; set; }

        [DataMember]
        public bool IncludeReparse { get; set; }

        [DataMember]
        public bool IncludeSystemReparse { get; set; }

        [DataMember]
        public List<Guid> ManditoryFilterIds { get; set; } = new List<Guid>();

        [DataMember]
        public List<Guid> IncludeFilterIds { get; set; } = new List<Guid>();

        [DataMember]
        public List<Guid> ExcludeFilterIds { get; set; } = new List<Guid>();
    }
}
