/*
 * Applies every registered IJsonSerializerConfiguration to the same settings object in resolution
 * order, so a later one overwrites what an earlier one set.
 */
using Newtonsoft.Json;

namespace Zendedex.Agent.Common.Serialization
{
    public static class JsonSerializerConfiguration
    {
        public static void Configure(JsonSerializerSettings settings)
        {
            var configurations = Elderen.ServiceLocation.ResolveAll<IJsonSerializerConfiguration>();

            foreach (var configuration in configurations)
                configuration.Configure(settings);
        }
    }
}
