using System.Xml.Linq;

namespace Zendedex.Agent.Common.PropertyLists
{
    public class BooleanElementSerializer : ElementSerializer<bool>
    {
        public override XElement Serialize(bool value)
        {
            //create an element with the name of <true/> or <false/>
            return new XElement(value ? "true" : "false");
        }

        public override bool Deserialize(XElement element)
        {
            // Only the names "true" and "false" parse; any other name throws.
            return bool.Parse(element.Name.LocalName);
        }
    }
}
