using System.Xml.Linq;

namespace Zendedex.Agent.Common.PropertyLists
{
    /// <summary>
    /// The untyped face of an <see cref="ElementSerializer{T}"/>, as handed out by
    /// <see cref="PropertyList.GetSerializer"/> and <see cref="PropertyList.GetSerializerByType"/>.
    /// </summary>
    public interface IElementSerializer
    {
        /// <summary>Writes the value as one plist element, or returns null when the value is not written.</summary>
        XElement Serialize(object value);

        /// <summary>Reads the value of one plist element.</summary>
        object Deserialize(XElement element);
    }
}
