/*
 * Compile-time constants naming this assembly's build configuration, version strings, name, title
 * and root namespace. Because they are const, they can be used in attribute arguments.
 */
using System.Reflection;

internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "ReleaseIBM";
    internal const string AssemblyVersion = "8.0.0.0";
    internal const string AssemblyFileVersion = "11.2.1029.35368";
    internal const string AssemblyInformationalVersion = "11.2.1029+g288a93132d";
    internal const string AssemblyName = "Zendedex.Agent.LocalSecurity";
    internal const string AssemblyTitle = "Zendedex.Agent.LocalSecurity";
    internal const string RootNamespace = "Zendedex.Agent.LocalSecurity";
}
