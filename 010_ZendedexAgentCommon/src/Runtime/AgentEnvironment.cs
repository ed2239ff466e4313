using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Elderen;
using Elderen.Diagnostics;
using Unity;
using Unity.Lifetime;

namespace Zendedex.Agent.Common.Runtime
{
    /// <summary>
    /// The running agent's environment: the installed assemblies (the Zendedex assemblies beside
    /// this one), their exports registered in the service locator, and the paths of the
    /// registered <see cref="IAgentEnvironment"/>.
    /// </summary>
    public static class AgentEnvironment
    {
        private static List<Assembly> _installedAssemblies = new List<Assembly>();

        public static DirectoryInfo InstallPath => new DirectoryInfo(AppContext.BaseDirectory);

        public static DirectoryInfo ConfigurationPath => ServiceLocation.Resolve<IAgentEnvironment>().ProgramDataDirectory;

        /// <summary>
        /// Loads the installed assemblies, registers every <see cref="ExportAttribute"/> as a
        /// single instance, initializes the <see cref="IAgentEnvironment"/> and opens the log file
        /// <c>&lt;LogFileDirectory&gt;/&lt;name&gt;.log</c>.
        /// </summary>
        public static void Initialize(bool verbose, string name)
        {
            Logger.Verbose("Loading installed assemblies from \"{0}\".", InstallPath.FullName);
            _installedAssemblies = InstallPath.GetFiles("Zendedex.*.dll")
                .Select(file => LoadAssembly(file.FullName))
                .Where(assembly => assembly != null)
                .ToList();
            ForEachInstalledType(false, Register);

            var environment = ServiceLocation.Resolve<IAgentEnvironment>();
            environment.Initialize();
            Logger.Open(Path.Combine(environment.LogFileDirectory.FullName, name + ".log"));
            Logger.Info("Agent environment initialized with {0} installed assemblies.", _installedAssemblies.Count);
        }

        public static void Shutdown()
        {
            try
            {
                ServiceLocation.Resolve<IAgentEnvironment>().Shutdown();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error shutting down the agent environment.");
            }
            Logger.Close();
        }

        /// <summary>Calls <paramref name="action"/> for each type of the installed assemblies (only the public ones when <paramref name="exportedOnly"/>).</summary>
        public static void ForEachInstalledType(bool exportedOnly, Action<Type> action)
        {
            foreach (var assembly in _installedAssemblies)
            {
                Type[] types;
                try
                {
                    types = exportedOnly ? assembly.GetExportedTypes() : assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null && (!exportedOnly || t.IsPublic)).ToArray();
                }
                foreach (var type in types)
                    action(type);
            }
        }

        private static Assembly LoadAssembly(string path)
        {
            try
            {
                var name = AssemblyName.GetAssemblyName(path);
                return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), name))
                    ?? Assembly.Load(name);
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error loading installed assembly \"{0}\".", path);
                return null;
            }
        }

        private static void Register(Type type)
        {
            foreach (var export in type.GetCustomAttributes<ExportAttribute>())
            {
                ServiceLocation.DefaultUnityContainer.RegisterType(export.ContractType, type, export.ContractName, new ContainerControlledLifetimeManager());
            }
            // MEF's [Export] (the directory-services agent uses it), read by name so this assembly needs no MEF reference.
            foreach (var export in type.GetCustomAttributes(false).Where(a => a.GetType().FullName == "System.ComponentModel.Composition.ExportAttribute"))
            {
                var contractType = (Type)export.GetType().GetProperty("ContractType").GetValue(export) ?? type;
                var contractName = (string)export.GetType().GetProperty("ContractName").GetValue(export);
                ServiceLocation.DefaultUnityContainer.RegisterType(contractType, type, contractName, new ContainerControlledLifetimeManager());
            }
        }
    }
}
