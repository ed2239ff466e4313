/*
 * Starts an HTTPS web API on localhost for this assembly's controllers and stops it with the
 * service. The port comes from the local configuration or defaults, and the certificate is made
 * new at each start. Controllers get ILocalControl from service location, resolved once on first
 * use.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Elderen;
using Elderen.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Zendedex.Agent.Common.Agents;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.LocalWeb.Controllers
{
	/// <summary>Starts the local web API host with the service.</summary>
	[Export("LocalWebHostFactory", typeof(IAgentHostedFactory))]
	public sealed class LocalWebHostFactory : IAgentHostedFactory
	{
		/// <summary>
		/// Each Create gives a new host; nothing is shared between hosts.
		/// </summary>
		public IAgentHosted Create() => new LocalWebHost();
	}

	/// <summary>
	/// Serves this assembly's controllers at https://localhost:&lt;localwebconfig tmsLocalWebPort, 59555&gt;/api/
	/// with a certificate made at start, handing them the agent's <see cref="ILocalControl"/>.
	/// </summary>
	public sealed class LocalWebHost : IAgentHosted
	{
		private WebApplication _app;

		public void Start()
		{
			// Used when there is no localwebconfig or it has no tmsLocalWebPort value that reads
			// as a ushort.
			ushort port = 59555;
			var config = ServiceLocation.Resolve<ILocalConfigurationManager>().GetConfiguration("localwebconfig");
			if (config != null && config.TryGetValue("tmsLocalWebPort", out ushort configuredPort))
				port = configuredPort;

			var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
			builder.Logging.ClearProviders();
			// ListenLocalhost binds loopback only, so the API is not reachable from other
			// machines.
			builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(CreateCertificate())));
			// A singleton factory: the resolved ILocalControl is fetched on first request and
			// reused for the host's lifetime.
			builder.Services.AddSingleton(_ => ServiceLocation.Resolve<ILocalControl>());
			builder.Services.AddControllers().AddApplicationPart(typeof(LocalWebHost).Assembly);
			_app = builder.Build();
			_app.MapControllers();
			// Blocks until the server is listening, so a bind failure such as a port in use throws
			// from Start.
			_app.StartAsync().Wait();
			Logger.Info("Local web API listening on https://localhost:{0}/api/.", port);
		}

		/// <summary>
		/// Nothing to signal ahead of Stop; all shutdown happens there.
		/// </summary>
		public void RequestStop() { }

		/// <summary>
		/// Waits at most timeoutMs for shutdown; Stop before Start finds no app and does nothing.
		/// </summary>
		public void Stop(int timeoutMs) => _app?.StopAsync().Wait(timeoutMs);

		private static X509Certificate2 CreateCertificate()
		{
			using var key = RSA.Create(2048);
			// A 2048-bit RSA key with SHA-256 and PKCS#1 signatures, for subject and DNS name
			// localhost.
			var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			var names = new SubjectAlternativeNameBuilder();
			names.AddDnsName("localhost");
			request.CertificateExtensions.Add(names.Build());
			// Marks the certificate for TLS server authentication, the extended key usage
			// identified by this standard OID.
			request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
			// Valid from a day before now to a year ahead, so small clock differences do not make
			// it not yet valid.
			using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
			// The key and certificate are disposed on return, so the certificate is exported to
			// PFX and loaded anew; the returned one carries its own private key.
			return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
		}
	}
}
