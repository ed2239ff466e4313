/*
 * Reads an int from an element's text, parsed with the current thread culture.
 */
using System.Xml.Linq;

namespace Zendedex.Agent.Common.PropertyLists
{
    public class IntegerElementSerializer : ElementSerializer<int>
    {
        public override int Deserialize(XElement element)
        {
            return int.Parse(element.Value);
        }
    }
}
