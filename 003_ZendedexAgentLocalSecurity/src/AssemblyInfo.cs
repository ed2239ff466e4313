using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Zendedex.Agent.LocalSecurity")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Zendedex Software Ltd.")]
[assembly: AssemblyProduct("Zendedex.Agent.LocalSecurity")]
[assembly: AssemblyCopyright("Copyright © 2017")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("8.0.0.0")]
[assembly: AssemblyFileVersion("8.0.0.0")]
