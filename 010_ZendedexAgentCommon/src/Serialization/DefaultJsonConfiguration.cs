/*
 * Applies the agent's default Json.NET settings: ISO dates without fractional seconds, no date
 * parsing, nulls and default values written, no type names, and every JsonConverter registered
 * with the service locator.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Common.Serialization
{
    [Export("DefaultJsonConfiguration", typeof(IJsonSerializerConfiguration))]
    public sealed class DefaultJsonConfiguration : IJsonSerializerConfiguration
    {
        public DefaultJsonConfiguration()
        {
        }

        public void Configure(JsonSerializerSettings settings)
        {
            settings.ReferenceLoopHandling = ReferenceLoopHandling.Serialize;
            settings.DateTimeZoneHandling = DateTimeZoneHandling.Unspecified;
            settings.DateFormatHandling = DateFormatHandling.IsoDateFormat;
            // K writes Z for UTC values, an offset such as +02:00 for local ones, and nothing for
            // unspecified kinds.
            settings.DateFormatString = "yyyy-MM-ddTHH:mm:ssK";
            // With None, date-like strings are read back as plain strings rather than DateTime
            // values.
            settings.DateParseHandling = DateParseHandling.None;
            settings.NullValueHandling = NullValueHandling.Include;
            settings.TypeNameHandling = TypeNameHandling.None;
            settings.TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Full;
            settings.DefaultValueHandling = DefaultValueHandling.Include;

            //add converters
            var converters = new List<JsonConverter>(settings.Converters);

            //delegate to the application
            var defaultConverters = Elderen.ServiceLocation.ResolveAll<JsonConverter>();
            foreach (var converter in defaultConverters)
                converters.Add(converter);

            settings.Converters = converters;
        }
    }
}
