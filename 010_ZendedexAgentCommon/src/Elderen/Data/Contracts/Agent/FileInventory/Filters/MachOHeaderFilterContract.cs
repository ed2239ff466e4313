using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.FlagEnum;

namespace Elderen.Data.Contracts.Agent.FileInventory.Filters
{
    /// <summary>Matches Mach-O files by header fields; a test value of 0 leaves a field untested.</summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class MachOHeaderFilterContract : FileFilterBaseContract
    {
        [DataMember]
        public FlagEnumTest CpuType { get; set; } = new FlagEnumTest();

        [DataMember]
        public FlagEnumTest FileType { get; set; } = new FlagEnumTest();

        [DataMember]
        public FlagEnumCompare Flags { get; set; } = new FlagEnumCompare();
    }
}
