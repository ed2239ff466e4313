/*
 * Holds the assembly's version, name and build configuration as compile-time constants that the
 * assembly-level attributes above read; attribute arguments must be constants, so these are const
 * strings rather than computed values.
 */
using System;
using System.Reflection;

[assembly: AssemblyVersion(ThisAssembly.AssemblyVersion)]
[assembly: AssemblyFileVersion(ThisAssembly.AssemblyFileVersion)]
[assembly: AssemblyInformationalVersion(ThisAssembly.AssemblyInformationalVersion)]
[assembly: System.Resources.NeutralResourcesLanguage("en")]
[assembly: System.Runtime.InteropServices.ComVisible(false)]
[assembly: System.Runtime.Versioning.TargetFramework(".NETStandard,Version=v2.1", FrameworkDisplayName = ".NET Standard 2.1")]

internal static class ThisAssembly
{
    internal const string AssemblyVersion = "8.0.0.0";
    internal const string AssemblyFileVersion = "11.2.1029.35368";
    /// <summary>
    /// Unlike AssemblyVersion, the informational version is reported as written and need not parse
    /// as a numeric version.
    /// </summary>
    internal const string AssemblyInformationalVersion = "11.2.1029+g288a93132d";
    internal const string AssemblyName = "Zendedex.Agent.Mac";
    internal const string AssemblyTitle = "Zendedex.Agent.Mac";
    internal const string AssemblyConfiguration = "ReleaseIBM";
    internal const string RootNamespace = "Zendedex.Agent.Mac";
}
