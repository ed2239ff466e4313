using System.Xml.Linq;

namespace Zendedex.Agent.Common.Events
{
    /// <summary>
    /// The data reported for a resource: data classes (<c>&lt;dataClass guid="…"&gt;</c> with rows) and
    /// associations to other resources, where this resource is the parent or the child.
    /// </summary>
    public class ResourceData : XElementAttachable
    {
        internal ResourceData(XElement element)
        {
            Element = element;
            DataClasses = new ResourceElementIndex<ResourceDataClass>(element, "dataClass");
            ParentResourceAssociations = new ResourceElementIndex<ResourceAssociations>(element, "parentResourceAssociations");
            ChildResourceAssociations = new ResourceElementIndex<ResourceAssociations>(element, "childResourceAssociations");
        }

        public ResourceElementIndex<ResourceDataClass> DataClasses { get; }

        /// <summary>Associations of the given type in which this resource is the parent.</summary>
        public ResourceElementIndex<ResourceAssociations> ParentResourceAssociations { get; }

        /// <summary>Associations of the given type in which this resource is the child.</summary>
        public ResourceElementIndex<ResourceAssociations> ChildResourceAssociations { get; }
    }
}
