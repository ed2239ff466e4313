/*
 * Pairs a directory property name with the converter name for its value; both are plain strings,
 * so unknown names pass unchecked here.
 */
namespace Zendedex.Data.Contracts.Agent.DirectoryServices.DirectoryClasses {
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;

    [Guid("35d18762-5e4b-4862-89af-c65802d3a705")]
    [DataContract(Namespace = "http://schemas.example/dc/Agent/DirectoryServices/DirectoryClasses/")]
    public sealed class DirectoryClassPropertyMapping {
        [DataMember]
        public string PropertyName { get; set; }

        [DataMember]
        public string ConverterName { get; set; }
    }
}
