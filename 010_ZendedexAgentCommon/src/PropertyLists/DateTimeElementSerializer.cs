/*
 * Converts DateTime values to and from property-list date elements as UTC text, omitting unset
 * dates.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Zendedex.Agent.Common.PropertyLists
{
    public class DateTimeElementSerializer : ElementSerializer<DateTime>
    {
        /// <summary>
        /// Serialize the date as a universal datetime
        /// </summary>
        public override XElement Serialize(DateTime value)
        {
            //don't serialize empty dates
            if (Equals(value, default(DateTime)))
            {
                return null;
            }

            // Fractional seconds are dropped, and the literal Z marks the text as UTC.
            return new XElement("date", value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        }

        public override DateTime Deserialize(XElement element)
        {
            // Because of the trailing Z, Parse returns a local-kind time.
            return DateTime.Parse(element.Value, CultureInfo.InvariantCulture);
        }
    }
}
