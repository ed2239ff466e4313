using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Zendedex.Agent.Common.PropertyLists
{
    /// <summary>
    /// A serializer for a string keyed dictionary.
    ///VERY Hackish.
    /// Only the first element following each key is read back as its value.
    /// </summary>
    public class DictionaryElementSerializer : ElementSerializer<IDictionary<string, object>>
    {
        /// <summary>
        /// Serialize a dictionary.
        /// Each entry: uses the type of its value to attempt to find a serializer for that value.
        /// </summary>
        public override XElement Serialize(IDictionary<string, object> value)
        {
            var dictElement = new XElement("dict");


            //go through every key in the dictionary
            //take the key and make a xelement out of it
            //take the value, look up its serializer
            foreach (string key in value.Keys)
            {
                object item = value[key];

                // Throws on a null value, since GetType is called on it.
                var serializer = PropertyList.GetSerializerByType(item.GetType());
                var valueElement = serializer.Serialize(item);

                if (valueElement != null)
                {
                    // The key is written only when its value produced an element, so key and value
                    // always appear as a pair.
                    dictElement.Add(new XElement("key", key), valueElement);
                }
            }


            return dictElement;
        }

        public override IDictionary<string, object> Deserialize(XElement element)
        {
            var newValue = new Dictionary<string, object>();

            //grab all the child nodes
            var childElements = element.Elements();

            //find all xelements where the name is key 
            foreach (XElement keyElement in childElements.Where(e => e.Name.LocalName == "key"))
            {
                // Keys are matched by local name among direct children only; a repeated key
                // overwrites the earlier entry.
                ProcessKeyElement(newValue, keyElement);
            }

            return newValue;
        }

        private void ProcessKeyElement(IDictionary<string, object> store, XElement keyElement)
        {
            //this is a bit hackish
            //grab all the elements after until another key is found
            List<XElement> subElements = keyElement.ElementsAfterSelf()
                .TakeWhile(el => el.Name.LocalName != "key")
                .ToList();

            // A key with no following value element is skipped instead of stored as null.
            if (subElements != null && subElements.Any())
            {
                //grab the first one and deserialize it with the serializer for its element name
                XElement firstValue = subElements.First();
                // If the element name has no registered serializer, the next line dereferences a
                // null serializer.
                var serializer = PropertyList.GetSerializer(firstValue.Name.LocalName);
                store[keyElement.Value] = serializer.Deserialize(firstValue);
            }
        }
    }
}
