/*
 * A serializable description of how one directory schema class is handled: whether it is a
 * container, which relationship and property mappings apply, and which minimum property set
 * applies. Instances are keyed by schema class name.
 */
namespace Zendedex.Data.Contracts.Agent.DirectoryServices.DirectoryClasses {
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;

    using Elderen.Collections.ObjectModel;

    [Guid("b47b0f0f-fd43-41a4-97a8-36ff23e9e0b6")]
    [DataContract(Namespace = "http://schemas.example/dc/Agent/DirectoryServices/DirectoryClasses/")]
    public class DirectoryClassMapping : IKeyedByString {
        /// <summary>
        /// Constant schema class name; this class applies no special handling to it.
        /// </summary>
        public const string DefaultSchemaClassName = "_default";

        [DataMember]
        public string SchemaClassName { get; set; }

        [DataMember]
        public bool IsContainer { get; set; }

        [DataMember]
        public DirectoryClassRelationshipMapping[] RelationshipMappings { get; set; }

        [DataMember]
        public DirectoryClassPropertyMapping[] MinimumPropertyMappings { get; set; }

        [DataMember]
        public DirectoryClassPropertyMapping[] PropertyMappings { get; set; }

        #region IKeyedByString Members

        /// <summary>
        /// The explicit implementation keys the mapping by SchemaClassName, so a string-keyed
        /// collection can find it by class name; null or duplicate names are left to that
        /// collection.
        /// </summary>
        string IKeyedByString.Key {
            get { return this.SchemaClassName; }
        }

        #endregion
    }
}
