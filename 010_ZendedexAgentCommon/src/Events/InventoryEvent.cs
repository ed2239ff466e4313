using System;
using System.Linq;
using System.Xml.Linq;

namespace Zendedex.Agent.Common.Events
{
    /// <summary>
    /// Builds the XML of an inventory event:
    /// <c>&lt;inventoryEvent&gt;&lt;params/&gt;&lt;thisResource&gt;…&lt;/thisResource&gt;&lt;resourceInventory ref="1" key="…" name="…"&gt;…&lt;/resourceInventory&gt;…&lt;/inventoryEvent&gt;</c>.
    /// Resources are numbered from 1 in the order they are added; rows and associations refer to
    /// them by that number (0 means none).
    /// </summary>
    public class InventoryEvent : XElementAttachable
    {
        private int _lastResourceRef;

        public InventoryEvent()
        {
            Params = new XElement("params");
            var thisResource = new XElement("thisResource");
            Element = new XElement("inventoryEvent", Params, thisResource);
            ThisResource = new ResourceInventory(thisResource, 0);
        }

        /// <summary>Attributes that tell the receiver how to read the event (e.g. the discoverer id).</summary>
        public XElement Params { get; }

        /// <summary>The computer the agent runs on.</summary>
        public ResourceInventory ThisResource { get; }

        /// <summary>Adds a resource known by <paramref name="key"/> in this event.</summary>
        public ResourceInventory AddResource(string key, Guid? resourceTypeId = null, string displayName = null)
        {
            var element = new XElement("resourceInventory");
            Element.Add(element);
            var resource = new ResourceInventory(element, ++_lastResourceRef);
            element.SetAttributeValue("key", key);
            resource.Name = displayName;
            if (resourceTypeId.HasValue)
                resource.Resource.ResourceTypeId = resourceTypeId.Value;
            return resource;
        }

        /// <summary>
        /// The first resource added with this key, and with this type and name where they are given;
        /// null if there is none.
        /// </summary>
        public ResourceInventory GetResource(string key, Guid? resourceTypeId = null, string displayName = null)
        {
            var element = Element.Elements("resourceInventory").FirstOrDefault(e =>
                (string)e.Attribute("key") == key
                && (displayName == null || (string)e.Attribute("name") == displayName)
                && (!resourceTypeId.HasValue || ResourceElementIndex.HasGuid(e.Element("resource"), "resourceTypeGuid", resourceTypeId.Value)));
            return element == null ? null : new ResourceInventory(element, (int)element.Attribute("ref"));
        }
    }
}
