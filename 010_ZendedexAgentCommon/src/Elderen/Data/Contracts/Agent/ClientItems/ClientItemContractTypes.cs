/*
 * Turns a client item's XML into its contract object by reading the root element's qualified name
 * and looking up the contract type registered under it. FindType reads a shared Map, which
 * BuildMap fills by scanning the loaded assemblies, and Deserialize then reads the XML with a
 * serializer cached per type. The Map is swapped as a whole, never edited, and is rebuilt only
 * when a root is unknown and the number of loaded assemblies has changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using Elderen.Diagnostics;

namespace Elderen.Data.Contracts.Agent.ClientItems
{
    /// <summary>
    /// Finds the contract type of a client item's XML by its root element: every non-abstract
    /// [DataContract] class implementing IClientItemContract in the loaded assemblies, keyed by its
    /// data contract root name. The map is rebuilt when an unknown root is met after more
    /// assemblies were loaded.
    /// </summary>
    internal static class ClientItemContractTypes
    {
        public static IClientItemContract Deserialize(string xml)
        {
            // Prohibiting DTDs and setting no resolver keeps the reader from processing DTDs or
            // fetching external resources; skipping comments and processing instructions lets
            // MoveToContent land directly on the root element.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            };
            using (var stringReader = new StringReader(xml))
            using (XmlReader reader = XmlReader.Create(stringReader, settings))
            {
                // MoveToContent moves past the XML declaration and whitespace to the root element,
                // and ReadObject later starts reading from that same position.
                reader.MoveToContent();
                var root = new XmlQualifiedName(reader.LocalName, reader.NamespaceURI);
                Type type = FindType(root);
                if (type == null)
                    throw new SerializationException($"No client item contract type is known for root element \"{root}\".");

                // Each type gets one serializer, created on first use and reused after that; under
                // contention GetOrAdd may build more than one, but it keeps only one.
                DataContractSerializer serializer = _serializers.GetOrAdd(type, t => new DataContractSerializer(t));
                return (IClientItemContract)serializer.ReadObject(reader);
            }
        }

        private static Type FindType(XmlQualifiedName root)
        {
            // Copying the volatile field once means the rebuild check and the lookup below use the
            // same map even if another thread replaces it.
            Map map = _map;
            int assemblyCount = AppDomain.CurrentDomain.GetAssemblies().Length;
            // Example: a map built when 40 assemblies were loaded meets an unknown root; with 40
            // still loaded the lookup returns null, but after a 41st loads the map is rebuilt. Two
            // threads may rebuild at the same time, and the last map written wins.
            if (map == null || (!map.Types.ContainsKey(root) && map.AssemblyCount != assemblyCount))
            {
                map = BuildMap();
                _map = map;
            }

            map.Types.TryGetValue(root, out Type type);
            return type;
        }

        private static Map BuildMap()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            Assembly contractsAssembly = typeof(IClientItemContract).Assembly;
            string contractsAssemblyName = contractsAssembly.GetName().Name;
            var exporter = new XsdDataContractExporter();
            var types = new Dictionary<XmlQualifiedName, Type>();

            foreach (Assembly assembly in assemblies)
            {
                // Only assemblies that can see IClientItemContract can implement it.
                if (assembly != contractsAssembly && assembly.GetReferencedAssemblies().All(n => n.Name != contractsAssemblyName))
                    continue;

                foreach (Type type in GetTypes(assembly))
                {
                    // GetTypes can yield null entries, so those are skipped; generic definitions,
                    // abstract classes and classes whose own DataContract attribute is inherited
                    // rather than declared are also left out.
                    if (type == null || !type.IsClass || type.IsAbstract || type.ContainsGenericParameters ||
                        !typeof(IClientItemContract).IsAssignableFrom(type) ||
                        !Attribute.IsDefined(type, typeof(DataContractAttribute), false))
                        continue;

                    try
                    {
                        // The root name comes from the type's DataContract Name and Namespace. On
                        // a clash the first type met, in assembly order and then type order, stays
                        // mapped.
                        XmlQualifiedName name = exporter.GetRootElementName(type);
                        if (types.TryGetValue(name, out Type other) && other != type)
                            Logger.Warning("Client item contracts \"{0}\" and \"{1}\" share the root element \"{2}\"; using the first.", other.FullName, type.FullName, name);
                        else
                            types[name] = type;
                    }
                    catch (Exception ex)
                    {
                        // A type whose contract cannot be exported is logged and left unmapped,
                        // and the scan goes on.
                        Logger.Exception(ex, "Client item contract type \"{0}\" has no usable data contract.", type.FullName);
                    }
                }
            }

            return new Map(types, assemblies.Length);
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // The partial array in the exception holds null wherever a type failed to load.
                return ex.Types;
            }
            catch (Exception)
            {
                return Type.EmptyTypes;
            }
        }

        /// <summary>
        /// Pairs the root-name lookup with the number of assemblies that were loaded when it was
        /// built; neither is changed after BuildMap returns it.
        /// </summary>
        private sealed class Map
        {
            public Map(Dictionary<XmlQualifiedName, Type> types, int assemblyCount)
            {
                Types = types;
                AssemblyCount = assemblyCount;
            }

            public Dictionary<XmlQualifiedName, Type> Types { get; }

            public int AssemblyCount { get; }
        }

        private static volatile Map _map;
        private static readonly ConcurrentDictionary<Type, DataContractSerializer> _serializers = new ConcurrentDictionary<Type, DataContractSerializer>();
    }
}
