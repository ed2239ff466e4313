/*
 * Reads a double from an element's text, parsed with the current thread culture.
 */
using System.Xml.Linq;

namespace Zendedex.Agent.Common.PropertyLists
{
    public class DoubleElementSerializer : ElementSerializer<double>
    {
        public override double Deserialize(XElement element)
        {
            return double.Parse(element.Value);
        }
    }
}
