/*
 * Stamps the assembly's version attributes from constants in ThisAssembly, so the same strings are
 * also readable from code. The name, title, configuration and namespace constants are not used by
 * these attributes.
 */
using System.Reflection;

[assembly: AssemblyVersion(ThisAssembly.AssemblyVersion)]
[assembly: AssemblyFileVersion(ThisAssembly.AssemblyFileVersion)]
[assembly: AssemblyInformationalVersion(ThisAssembly.AssemblyInformationalVersion)]

static class ThisAssembly
{
    internal const string AssemblyVersion = "8.0.0.0";
    internal const string AssemblyFileVersion = "11.2.1029.35368";
    internal const string AssemblyInformationalVersion = "11.2.1029+g288a93132d";
    internal const string AssemblyName = "Zendedex.Agent.Bits";
    internal const string AssemblyTitle = "Zendedex.Agent.Bits";
    internal const string AssemblyConfiguration = "ReleaseIBM";
    internal const string RootNamespace = "Zendedex.Agent.Bits";
}
