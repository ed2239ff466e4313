/*
 * Exposes the assembly's name, title, build configuration, version strings and root namespace as
 * internal constants, so code in this assembly can read them without reflection.
 */
using System.Runtime.CompilerServices;

[CompilerGenerated]
internal static class ThisAssembly
{
	internal const string AssemblyName = "Zendedex.Agent.Service";
	internal const string AssemblyTitle = "Zendedex.Agent.Service";
	internal const string AssemblyConfiguration = "ReleaseIBM";
	internal const string AssemblyVersion = "8.0.0.0";
	internal const string AssemblyFileVersion = "11.2.1029.35368";
	internal const string AssemblyInformationalVersion = "11.2.1029+g288a93132d";
	internal const string RootNamespace = "Zendedex.Agent.Service";
}
