using System;

namespace Zendedex.Agent.Common.Configuration
{
    /// <summary>
    /// One named set of typed local settings. Reads convert the stored value to the type asked
    /// for; writes are stored at once.
    /// </summary>
    public interface IConfiguration
    {
        /// <summary>False when the key is missing or its value cannot be read as T.</summary>
        bool TryGetValue<T>(string key, out T value);

        /// <summary>False when the key is missing or its value cannot be read as <paramref name="type"/>.</summary>
        bool TryGetValue(string key, Type type, out object value);

        /// <summary>The value of the key, or null when it is missing or cannot be read as T.</summary>
        IConfigurationRef<T> TryGetValue<T>(string key);

        /// <summary>The value of the key, or default(T) when it is missing or cannot be read as T.</summary>
        T GetValue<T>(string key);

        /// <summary>Stores the value (a null value removes the key).</summary>
        void SetValue<T>(string key, T value);

        /// <summary>Stores the value as <paramref name="type"/> (a null value removes the key).</summary>
        void SetValue(string key, Type type, object value);
    }
}
