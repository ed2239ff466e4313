using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Zendedex.Agent.Common.PropertyLists
{
    /// <summary>
    /// Serializes a sequence as an "array" element whose children all use one serializer, chosen by
    /// the runtime type of the first item.
    /// </summary>
    public class ArrayElementSerializer<TValue> : ElementSerializer<IEnumerable<TValue>>{
        public override XElement Serialize(IEnumerable<TValue> value)
        {
            // An empty or null sequence produces no element at all, so callers must handle a null
            // result.
            if (value == null || !value.Any())
            {
                return null;
            }

            const string arrayElementName = "array";
            var arrayElement = new XElement(arrayElementName);
            
            //grab the first item in the list, try to figure out what type your dealing with by using the GetSerializerByType
            //yes this may be a bit hackish if your array holds multiple complex types.
            //hold on to the serializer
            var firstItem = value.First();
            // Every later item is written with this same serializer, so a mixed list is only
            // handled if the first item's serializer accepts the other types.
            var serializer = PropertyList.GetSerializerByType(firstItem.GetType());     
            
            //foreach item, leverage the serializer passed in
            foreach (TValue item in value)
            {
                var element = serializer.Serialize(item);
                // Items the serializer declines, such as default dates, are dropped, so the array
                // can be shorter than the input.
                if (element != null)
                {
                    arrayElement.Add(element);
                }
            }

            return arrayElement;
        }

        public override IEnumerable<TValue> Deserialize(XElement element)
        {
            List<TValue> valuesList = new List<TValue>();
            var elements = element.Elements();

            //grab the first element, take its name and grab the serializer
            var firstChildElement = elements.FirstOrDefault();
            if(firstChildElement != null)
            {
                // The first child's element name picks the reader for every child, mirroring how
                // Serialize chose one writer.
                var serializer = PropertyList.GetSerializer(firstChildElement.Name.LocalName);

                if (serializer != null)
                {
                    //process all the elements in this array
                    foreach (XElement xElement in elements)
                    {
                        // The cast throws if the element deserializes to a type other than TValue.
                        valuesList.Add((TValue)serializer.Deserialize(xElement));
                    }

                }
            }
         
            // An empty or unrecognised array comes back as an empty array, never null.
            return valuesList.ToArray();
        }
    }
}
