using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Elderen.Data.Contracts.Agent;

namespace Elderen.Parameters
{
    /// <summary>
    /// Metadata values keyed by their XName; a name can occur once.
    /// </summary>
    [CollectionDataContract(Namespace = DataContractNamespaces.Agent, ItemName = "MetadataValue")]
    public class MetadataValueCollection : KeyedCollection<XName, MetadataValue>
    {
        public void Add(XName name, object value)
        {
            Add(new MetadataValue(name, value));
        }

        protected override XName GetKeyForItem(MetadataValue item)
        {
            return item.Name;
        }
    }
}
