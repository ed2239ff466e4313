/*
 * Reads a string as the element's concatenated descendant text, returned unchanged.
 */
using System.Xml.Linq;

namespace Zendedex.Agent.Common.PropertyLists
{
    public class StringElementSerializer : ElementSerializer<string>
    {
        public override string Deserialize(XElement element)
        {
            return element.Value;
        }
    }
}
