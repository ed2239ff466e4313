using System;
using System.Globalization;
using System.Xml.Linq;

namespace Zendedex.Agent.Common.PropertyLists
{
    /// <summary>
    /// Base of the plist element serializers. The default <see cref="Serialize(T)"/> writes the
    /// value as invariant text inside an element named after the plist type of T (integer, real,
    /// string).
    /// </summary>
    public abstract class ElementSerializer<T> : IElementSerializer
    {
        /// <summary>The plist element name the default <see cref="Serialize(T)"/> writes.</summary>
        protected virtual string ElementName
        {
            get
            {
                switch (Type.GetTypeCode(typeof(T)))
                {
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                        return "integer";
                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        return "real";
                    default:
                        return "string";
                }
            }
        }

        public virtual XElement Serialize(T value)
        {
            return new XElement(ElementName, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public abstract T Deserialize(XElement element);

        XElement IElementSerializer.Serialize(object value)
        {
            return Serialize((T)value);
        }

        object IElementSerializer.Deserialize(XElement element)
        {
            return Deserialize(element);
        }
    }
}
