using System.Xml.Linq;

namespace Zendedex.Agent.Common.Events
{
    /// <summary>
    /// A resource of an <see cref="InventoryEvent"/>: its identity (<see cref="Resource"/>) and the
    /// data reported for it (<see cref="ResourceData"/>).
    /// </summary>
    public class ResourceInventory : XElementAttachable
    {
        internal ResourceInventory(XElement element, int resourceRef)
        {
            Element = element;
            ResourceRef = resourceRef;
            if (resourceRef != 0)
                element.SetAttributeValue("ref", resourceRef);
            Resource = new InventoryResource(ResourceElementIndex.GetOrAdd(element, "resource"));
            ResourceData = new ResourceData(ResourceElementIndex.GetOrAdd(element, "resourceData"));
        }

        /// <summary>The resource's number in its event; 0 for the event's own resource.</summary>
        public int ResourceRef { get; }

        /// <summary>The display name; null leaves it out.</summary>
        public string Name
        {
            get => (string)Element.Attribute("name");
            set => Element.SetAttributeValue("name", value);
        }

        public InventoryResource Resource { get; }

        public ResourceData ResourceData { get; }
    }
}
