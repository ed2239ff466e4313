/// <summary>
/// <para>
/// This class is designed for internal use within Zendedex.Agent.External.
/// </para>
/// <para>
/// THIS CLASS IS NOT AN OFFICIAL API, AND IS SUBJECT TO CHANGE OR REMOVAL AT ANY TIME.
/// </para>
/// <para>
/// This is an internal implementation detail to support this assembly and should not be used outside the assembly.
/// </para>
/// </summary>
internal static class ThisAssembly
{
	/// <summary>
	/// These are compile-time constants, so uses within this assembly embed the values of the build
	/// that produced it.
	/// </summary>
	internal const string AssemblyVersion = "8.0.0.0";
	internal const string AssemblyFileVersion = "11.2.1029.35368";
	internal const string AssemblyInformationalVersion = "11.2.1029+g288a93132d";
	internal const string AssemblyName = "Zendedex.Agent.External";
	internal const string AssemblyTitle = "Zendedex.Agent.External";
	internal const string AssemblyConfiguration = "ReleaseIBM";
	internal const string RootNamespace = "Zendedex.Agent.External";
}
