/*
 * Finds or creates child XML elements keyed by a guid attribute and wraps them in typed views. The
 * static helpers compare guid attributes and fetch or add a single named child.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Zendedex.Agent.Common.Events
{
    /// <summary>
    /// The child elements of one name under <see cref="XElementAttachable.Element"/>, by their guid
    /// attribute; the indexer adds the element on first use.
    /// </summary>
    public class ResourceElementIndex<T> : XElementAttachable where T : XElementAttachable, new()
    {
        private readonly string _name;

        internal ResourceElementIndex(XElement element, string name)
        {
            Element = element;
            _name = name;
        }

        public T this[Guid id]
        {
            get
            {
                // Guids are compared after parsing, so any format Guid.TryParse accepts matches. A
                // missing or unparsable attribute never matches.
                var element = Element.Elements(_name).FirstOrDefault(e => ResourceElementIndex.HasGuid(e, "guid", id));
                if (element == null)
                {
                    // New elements get the braced "B" format, the same one ResourceTypeId and
                    // AddAssociation write.
                    element = new XElement(_name, new XAttribute("guid", id.ToString("B")));
                    Element.Add(element);
                }
                // Each read returns a new wrapper over the same element, so wrappers share their
                // state through the XML.
                return new T { Element = element };
            }
        }
    }

    internal static class ResourceElementIndex
    {
        public static bool HasGuid(XElement element, string attribute, Guid id)
        {
            // A null element or a missing attribute yields false rather than throwing.
            return Guid.TryParse((string)element?.Attribute(attribute), out var value) && value == id;
        }

        public static XElement GetOrAdd(XElement parent, string name)
        {
            var element = parent.Element(name);
            if (element == null)
            {
                element = new XElement(name);
                parent.Add(element);
            }
            return element;
        }
    }
}
