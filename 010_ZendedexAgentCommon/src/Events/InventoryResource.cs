using System;
using System.Xml.Linq;

namespace Zendedex.Agent.Common.Events
{
    /// <summary>
    /// The identity of an inventoried resource: its type and the type keys
    /// (<c>&lt;resourceTypeKeys&gt;&lt;resourceTypeKey guid="…" …/&gt;&lt;/resourceTypeKeys&gt;</c>)
    /// the receiver finds or creates it by.
    /// </summary>
    public class InventoryResource : XElementAttachable
    {
        internal InventoryResource(XElement element)
        {
            Element = element;
            ResourceTypeKeys = new ResourceElementIndex<ResourceTypeKey>(ResourceElementIndex.GetOrAdd(element, "resourceTypeKeys"), "resourceTypeKey");
        }

        public Guid ResourceTypeId
        {
            set => Element.SetAttributeValue("resourceTypeGuid", value.ToString("B"));
        }

        /// <summary>The type key of the given id, added on first use.</summary>
        public ResourceElementIndex<ResourceTypeKey> ResourceTypeKeys { get; }
    }
}
