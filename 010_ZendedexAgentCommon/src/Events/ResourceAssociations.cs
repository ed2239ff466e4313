using System;
using System.Xml.Linq;

namespace Zendedex.Agent.Common.Events
{
    /// <summary>
    /// The resources at the other end of one association type, each a <c>&lt;resource&gt;</c> element.
    /// </summary>
    public class ResourceAssociations : XElementAttachable
    {
        /// <summary>A resource of the same event, by its number.</summary>
        public void AddAssociation(int resourceRef)
        {
            Element.Add(new XElement("resource", new XAttribute("ref", resourceRef)));
        }

        /// <summary>A resource the server knows by this id (e.g. the computer, by the agent id).</summary>
        public void AddAssociation(Guid resourceId)
        {
            Element.Add(new XElement("resource", new XAttribute("guid", resourceId.ToString("B"))));
        }
    }
}
