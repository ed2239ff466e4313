/*
 * Describes one relationship of a directory class: the association type Guid, whether the mapped
 * object is the parent side, and the property mapping tied to it.
 */
namespace Zendedex.Data.Contracts.Agent.DirectoryServices.DirectoryClasses {
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;

    [Guid("88254b1c-56dd-4101-aa33-05046f40be74")]
    [DataContract(Namespace = "http://schemas.example/dc/Agent/DirectoryServices/DirectoryClasses/")]
    public class DirectoryClassRelationshipMapping {
        [DataMember]
        public bool IsParent { get; set; }

        [DataMember]
        public Guid ResourceAssociationId { get; set; }

        [DataMember]
        public DirectoryClassPropertyMapping PropertyMapping { get; set; }
    }
}
