/*
 * Maps each configuration name to a property-list file and hands out small objects that hold only
 * that file's path. GetConfiguration checks the name, can create the folder and file, and returns
 * a PlistConfiguration. Each read or write on that object reopens the file under one process-wide
 * lock, so nothing is cached between calls and a write is saved before the call returns.
 */
using System;
using System.IO;
using Unity;
using Zendedex.Agent.Common.PropertyLists;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Common.Configuration
{
    /// <summary>
    /// Keeps each named configuration as the property list <c>&lt;ConfigurationPath&gt;/&lt;name&gt;.plist</c>.
    /// Every read opens the file again, so changes made elsewhere are seen at once; every write is
    /// saved at once.
    /// </summary>
    [Export(typeof(ILocalConfigurationManager))]
    public sealed class LocalConfigurationManager : ILocalConfigurationManager
    {
        // One lock for all files, so a read never sees a file half written by this process.
        private static readonly object FileLock = new object();

        /// <summary>
        /// Null when the parameterless constructor ran; AgentEnvironment.ConfigurationPath is then
        /// looked up again on every GetConfiguration call.
        /// </summary>
        private readonly DirectoryInfo _configurationPath;

        /// <summary>Uses <see cref="AgentEnvironment.ConfigurationPath"/>.</summary>
        [InjectionConstructor]
        public LocalConfigurationManager()
        {
        }

        public LocalConfigurationManager(DirectoryInfo configurationPath)
        {
            _configurationPath = configurationPath ?? throw new ArgumentNullException(nameof(configurationPath));
        }

        public IConfiguration GetConfiguration(string name)
        {
            return GetConfiguration(name, false);
        }

        public IConfiguration GetConfiguration(string name, bool create)
        {
            // Rejecting invalid file-name characters and ".." keeps the name a plain file name:
            // "agentconfig" passes, while "a/b" and "../agentconfig" throw.
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains(".."))
            {
                throw new ArgumentException($"Invalid configuration name '{name}'.", nameof(name));
            }

            var path = Path.Combine((_configurationPath ?? AgentEnvironment.ConfigurationPath).FullName, name + ".plist");
            lock (FileLock)
            {
                // A missing file with create false returns null before anything is written, so a
                // plain lookup never creates files or folders.
                if (!File.Exists(path))
                {
                    if (!create)
                    {
                        return null;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }

                // Opening checks the file is a readable property list and creates a missing one.
                using (var plist = PropertyList.Open(path, true))
                {
                    // If opening left no file on disk, saving writes it, so later opens of this
                    // path find a file.
                    if (!File.Exists(path))
                    {
                        plist.Save();
                    }
                }
            }

            return new PlistConfiguration(path);
        }

        private sealed class PlistConfiguration : IConfiguration
        {
            private readonly string _path;

            public PlistConfiguration(string path)
            {
                _path = path;
            }

            public bool TryGetValue<T>(string key, out T value)
            {
                var found = TryGetValue(key, typeof(T), out object result);
                value = found ? (T)result : default(T);
                return found;
            }

            public bool TryGetValue(string key, Type type, out object value)
            {
                // Holding the static lock for the whole open-and-read stops a SetValue in this
                // process from interleaving with the read.
                lock (FileLock)
                {
                    using (var plist = PropertyList.Open(_path, true))
                    {
                        return plist.TryGetValue(key, type, out value);
                    }
                }
            }

            public IConfigurationRef<T> TryGetValue<T>(string key)
            {
                return TryGetValue(key, out T value) ? new ConfigurationRef<T>(value) : null;
            }

            public T GetValue<T>(string key)
            {
                // The found flag is dropped, so a missing key and a stored default look the same:
                // both a missing int key and a stored 0 return 0.
                TryGetValue(key, out T value);
                return value;
            }

            public void SetValue<T>(string key, T value)
            {
                SetValue(key, typeof(T), value);
            }

            public void SetValue(string key, Type type, object value)
            {
                // Conversion runs before the lock is taken, so a value that cannot be converted
                // throws without opening the file. A null value or a null type skips conversion
                // and is passed to Set unchanged.
                if (value != null && type != null && !PropertyList.TryConvert(value, type, out value))
                {
                    throw new ArgumentException($"Value for configuration key '{key}' is not a {type.FullName}.", nameof(value));
                }

                lock (FileLock)
                {
                    using (var plist = PropertyList.Open(_path, true))
                    {
                        plist.Set(key, value);
                        plist.Save();
                    }
                }
            }
        }

        /// <summary>
        /// Lets TryGetValue&lt;T&gt;(key) tell a found key (a non-null ref, even one holding null
        /// or default) from a missing one (null).
        /// </summary>
        private sealed class ConfigurationRef<T> : IConfigurationRef<T>
        {
            public ConfigurationRef(T value)
            {
                Value = value;
            }

            public T Value { get; }
        }
    }
}
