// Stand-in for the management server, for local runs and tests: not the real server, only the
// SOAP endpoints and the BITS upload endpoint the agent calls, answered from a data folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using Elderen.Data.Contracts.Agent.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SoapCore;

namespace Zendedex.Stubs.ManagementServer
{
    public static class Program
    {
        public const string DefaultUrl = "https://127.0.0.1:8443/";

        /// <summary>
        /// Arguments: [dataDirectory] [url]. The data folder defaults to stubs/ManagementServer/data
        /// under the current directory (the repo root), else ./data.
        /// </summary>
        public static int Main(string[] args)
        {
            string dataDirectory = args.Length > 0 ? args[0] : DefaultDataDirectory();
            string url = args.Length > 1 ? args[1] : DefaultUrl;

            WebApplication app = Start(dataDirectory, url);
            Console.WriteLine("Management server stand-in listening on {0} (data folder \"{1}\"). Ctrl+C stops it.",
                string.Join(", ", app.Urls), Path.GetFullPath(dataDirectory));
            app.WaitForShutdown();
            return 0;
        }

        /// <summary>
        /// Builds and starts the server on the data folder and an https loopback URL (port 0 picks a
        /// free port). The bound address is in the returned app's Urls (e.g. "https://127.0.0.1:40123");
        /// the agent's TmsBaseUrl is that address, the endpoints are under "Agent/". Stop it with
        /// StopAsync/DisposeAsync.
        /// </summary>
        public static WebApplication Start(string dataDirectory, string url)
        {
            var uri = new Uri(url, UriKind.Absolute);
            if (uri.Scheme != Uri.UriSchemeHttps)
                throw new ArgumentException("The stand-in serves https only.", nameof(url));
            IPAddress address = uri.IsLoopback && !IPAddress.TryParse(uri.Host.Trim('[', ']'), out _)
                ? IPAddress.Loopback
                : IPAddress.Parse(uri.Host.Trim('[', ']'));
            if (!IPAddress.IsLoopback(address))
                throw new ArgumentException("The stand-in listens on loopback addresses only.", nameof(url));

            var data = new ManagementData(dataDirectory);
            X509Certificate2 serverCertificate = data.ServerCertificate;
            // For clients that check the server certificate against a trust file (SSL_CERT_FILE).
            File.WriteAllText(Path.Combine(data.Directory, "server.pem"), serverCertificate.ExportCertificatePem() + "\n");

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
            builder.Logging.ClearProviders();
            builder.Logging.AddSimpleConsole(o => o.SingleLine = true);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            // The services log their own faults; SoapCore would repeat each with its stack trace.
            builder.Logging.AddFilter("SoapCore", LogLevel.None);
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(address, uri.Port, listen => listen.UseHttps(new HttpsConnectionAdapterOptions
                {
                    ServerCertificate = serverCertificate,
                    // The agent's self-signed certificate is its client certificate; the standalone
                    // BITS uploader sends none.
                    ClientCertificateMode = ClientCertificateMode.AllowCertificate,
                    ClientCertificateValidation = (certificate, chain, errors) => true,
                    CheckCertificateRevocation = false
                }));
            });

            builder.Services.AddSingleton(data);
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddSoapCore();
            builder.Services.AddSingleton<AgentRegistrationService>();
            builder.Services.AddSingleton<ClientItemsService>();
            builder.Services.AddSingleton<LocalSecurityService>();

            WebApplication app = builder.Build();
            string prefix = uri.AbsolutePath.TrimEnd('/');
            IApplicationBuilder pipeline = app;
            pipeline.UseSoapEndpoint<AgentRegistrationService>(o => Configure(o, prefix + "/Agent/AgentRegistration4.svc"));
            pipeline.UseSoapEndpoint<ClientItemsService>(o => Configure(o, prefix + "/Agent/ClientItems2.svc"));
            pipeline.UseSoapEndpoint<LocalSecurityService>(o => Configure(o, prefix + "/Agent/LocalSecurity2.svc"));
            BitsUploads.Map(app, prefix + "/Agent/Uploads/{name}", data);

            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        private static void Configure(SoapCoreOptions options, string path)
        {
            options.Path = path;
            options.SoapSerializer = SoapSerializer.DataContractSerializer;
            options.EncoderOptions = new[]
            {
                new SoapEncoderOptions { MessageVersion = MessageVersion.Soap12WSAddressing10 }
            };
        }

        private static string DefaultDataDirectory()
        {
            string inRepo = Path.Combine("stubs", "ManagementServer", "data");
            return new[] { inRepo, "data" }.FirstOrDefault(Directory.Exists) ?? inRepo;
        }
    }
}
