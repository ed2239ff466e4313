/*
 * Converts DateTimeOffset values to and from property-list date elements, writing UTC text to
 * whole seconds and omitting the unset value.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Zendedex.Agent.Common.PropertyLists
{
    public class DateTimeOffsetElementSerializer : ElementSerializer<DateTimeOffset>
    {
        /// <summary>
        /// Serialize the date as a universal datetime
        /// </summary>
        public override XElement Serialize(DateTimeOffset value)
        {
            //don't serialize empty dates
            if (Equals(value, default(DateTimeOffset)))
            {
                return null;
            }

            // ToUniversalTime shifts the value to offset zero, so the literal Z matches the
            // written clock time.
            return new XElement("date", value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        }

        public override DateTimeOffset Deserialize(XElement element)
        {
            // The Z suffix parses back as offset zero.
            return DateTimeOffset.Parse(element.Value, CultureInfo.InvariantCulture);
        }
    }
}
