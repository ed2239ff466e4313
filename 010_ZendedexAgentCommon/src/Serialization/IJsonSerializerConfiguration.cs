/*
 * Lets an implementer adjust the Json.NET serializer settings it is given.
 */
using Newtonsoft.Json;

namespace Zendedex.Agent.Common.Serialization
{
    public interface IJsonSerializerConfiguration
    {
        void Configure(JsonSerializerSettings settings);
    }
}
