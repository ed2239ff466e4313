/*
 * Compile-time constants describing this assembly's version strings, name, strong-name key,
 * configuration and root namespace, for use by code inside it. Warning 1591, for missing XML docs,
 * is disabled for these members and restored after the class.
 */
#pragma warning disable 1591

namespace Zendedex.Data.Contracts.Agent.DirectoryServices {
	internal sealed class ThisAssembly {
		
		internal const string AssemblyVersion = "10.0.0.0";
		
		internal const string AssemblyFileVersion = "12.0.5041.59253";
		
		internal const string AssemblyInformationalVersion = "12.0.5041+g75e7b36199";
		
		internal const string AssemblyName = "Zendedex.Data.Contracts.Agent.DirectoryServices";
		
		internal const string PublicKey = "0024000004800000940000000602000000240000525341310004000001000100c72952f47baa66be9b32452af2c956a150bdb4834be980961103e80eea66a078580ea39010d925562e2c4ad6ea3e420b7a37b1f7e81e6c30ba62aa51fd9b8b4d463bb26d8c40b297b9bdb57539c7ace9933a807c44d32b46f1c2e4decaca98f229f2d09743a0c4d2f4b0f183b7dfca701f5b0f9f6092ac3d7b93c247e27a58a5";
		
		internal const string PublicKeyToken = "3420a39adc2862cd";
		
		internal const string AssemblyConfiguration = "Release";
		
		internal const string RootNamespace = "Zendedex.Data.Contracts.Agent.DirectoryServices";
		
		/// <summary>
		/// A private constructor blocks instantiation, so the class only carries constants, which
		/// the compiler copies into each use site.
		/// </summary>
		private ThisAssembly() {
		}
	}
}

#pragma warning restore 1591
