using System;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Elderen.Data.Contracts.Agent;

namespace Elderen.Parameters
{
    /// <summary>
    /// A metadata value named by an XName; the name travels as its "{namespace}local" text.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    [KnownType(typeof(DateTimeOffset))]
    public class MetadataValue
    {
        public MetadataValue(XName name, object value)
        {
            Name = name;
            Value = value;
        }

        [IgnoreDataMember]
        public XName Name { get; set; }

        [DataMember]
        public object Value { get; set; }

        [DataMember(Name = "Name")]
        private string NameText
        {
            get => Name?.ToString();
            set => Name = string.IsNullOrEmpty(value) ? null : XName.Get(value);
        }
    }
}
