using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Elderen;
using Elderen.Data.Contracts.Agent.ClientItems;
using Microsoft.AspNetCore.Builder;
using Unity;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.Service;

namespace Zendedex.Agent.Tests
{
    /// <summary>
    /// The agent as the program wires it (installed assemblies, exports, service), on a temporary
    /// settings folder, optionally pointed at the management-server stand-in on a free loopback
    /// port with a copy of its sample data.
    /// </summary>
    internal sealed class AgentTestHost : IDisposable
    {
        /// <summary>
        /// Each instance creates its own new temporary folder. Logs go into that same folder, and
        /// Initialize and Shutdown do nothing.
        /// </summary>
        private sealed class TemporaryEnvironment : IAgentEnvironment
        {
            public DirectoryInfo ProgramDataDirectory { get; } = Directory.CreateTempSubdirectory("zendedex-config-");

            public DirectoryInfo LogFileDirectory => ProgramDataDirectory;

            public void Initialize() { }

            public void Shutdown() { }
        }

        /// <summary>The console output, read while the service writes it: both under one lock.</summary>
        private sealed class SharedWriter : StringWriter
        {
            public override void Write(char value) { lock (this) base.Write(value); }

            public override void Write(char[] buffer, int index, int count) { lock (this) base.Write(buffer, index, count); }

            public override void Write(ReadOnlySpan<char> buffer) { lock (this) base.Write(buffer); }

            public override void Write(string value) { lock (this) base.Write(value); }

            public override void WriteLine(ReadOnlySpan<char> buffer) { lock (this) base.WriteLine(buffer); }

            public override string ToString() { lock (this) return base.ToString(); }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so this holds the console as it was
        /// before the redirect below, and Dispose puts it back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private IAgentService _service;

        public AgentTestHost(bool withServer = true)
        {
            // The redirect happens first so that anything written during the initialization that
            // follows lands in Output.
            Console.SetOut(Output);
            AgentEnvironment.Initialize(false, "tests");
            var environment = new TemporaryEnvironment();
            // The environment is registered before Settings and State are resolved below.
            ServiceLocation.DefaultUnityContainer.RegisterInstance<IAgentEnvironment>(environment);
            Configuration = environment.ProgramDataDirectory;
            // FreePort gives each host its own local web port.
            Settings("localwebconfig").SetValue("tmsLocalWebPort", FreePort());
            if (!withServer)
                return;

            // Only the *.xml files are copied, keeping their subfolders. The server then writes
            // server.pem into this copy.
            ServerData = Directory.CreateTempSubdirectory("zendedex-server-");
            var sample = Path.Combine(RepositoryRoot, "stubs", "ManagementServer", "data");
            foreach (var file in Directory.GetFiles(sample, "*.xml", SearchOption.AllDirectories))
            {
                var target = Path.Combine(ServerData.FullName, Path.GetRelativePath(sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Server = Stubs.ManagementServer.Program.Start(ServerData.FullName, "https://127.0.0.1:0/");
            Settings("agentconfig").SetValue("tmsBaseUrl", Server.Urls.First() + "/");
            // The certificate subject is "CN=" followed by the agent's id.
            State.AgentCertificates.Certificate = SignatureValidationTests.NewCertificate("CN=" + State.Id);
        }

        public static string RepositoryRoot
        {
            get
            {
                // Walks up from the test binaries' folder until one contains "stubs". If none
                // does, Parent becomes null at the root and the next check throws.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        public StringWriter Output { get; } = new SharedWriter();

        public DirectoryInfo Configuration { get; }

        public DirectoryInfo ServerData { get; }

        public WebApplication Server { get; }

        public IAgentState State => ServiceLocation.Resolve<IAgentState>();

        public IConfiguration Settings(string name) => ServiceLocation.Resolve<ILocalConfigurationManager>().GetConfiguration(name, true);

        public void StartService()
        {
            // The service is resolved only here, so Dispose stops it only if this method was
            // called.
            _service = ServiceLocation.Resolve<IAgentService>();
            _service.Start();
        }

        public static int FreePort()
        {
            // Binding to port 0 makes the OS assign a free port. The port is read and the listener
            // released, so only the number is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before any sleep, so a condition that is already true
            // returns at once. With the default of 30 seconds and 200 ms sleeps, it makes roughly
            // 150 checks before returning false.
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>The first file in the folder (UTF-16, as the BITS stand-in keeps uploads) that holds the text.</summary>
        public static string Uploaded(string folder, string text)
        {
            if (!Directory.Exists(folder))
                return null;
            foreach (var file in Directory.GetFiles(folder))
            {
                try
                {
                    // Files are read as UTF-16. A file still open for writing throws IOException
                    // and is skipped, so a later poll can pick it up.
                    string content = File.ReadAllText(file, Encoding.Unicode);
                    if (content.Contains(text))
                        return content;
                }
                catch (IOException)
                {
                    // Being written right now.
                }
            }
            return null;
        }

        public void Dispose()
        {
            // Both are null when StartService was never called or the host was built with
            // withServer false.
            _service?.Stop();
            Server?.StopAsync().Wait();
            Console.SetOut(_console);
        }
    }

    /// <summary>
    /// A stand-in for an interface: calls go to the handler (default: default values);
    /// IClientItemManager.GetItem and GetItems answer from a fixed set of contracts.
    /// </summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        private Func<MethodInfo, object[], object> _handler;

        public static T Of(Func<MethodInfo, object[], object> handler = null)
        {
            // DispatchProxy.Create returns the proxy typed as T. Casting through object reaches
            // the Fake<T> instance so the handler can be stored.
            var fake = Create<T, Fake<T>>();
            ((Fake<T>)(object)fake)._handler = handler ?? ((_, _) => null);
            return fake;
        }

        /// <summary>
        /// Returning null hands the choice of return value to Invoke's default rule.
        /// </summary>
        public static T Of(Action<MethodInfo, object[]> handler) => Of((m, a) => { handler(m, a); return null; });

        /// <summary>
        /// GetItems keeps the items whose ids appear in the first argument, keyed by ItemId, so
        /// duplicate ids would make ToDictionary throw. GetItem returns the first match or null,
        /// RegisterInterest returns an empty set, and every other method returns null.
        /// </summary>
        public static T Of(IEnumerable<IClientItemContract> items) => Of((m, a) =>
            m.Name == nameof(IClientItemManager.GetItems)
                ? items.Where(i => ((IEnumerable<Guid>)a[0]).Contains(i.ItemId)).ToDictionary(i => i.ItemId, ToClientItem)
                : m.Name == nameof(IClientItemManager.GetItem)
                ? items.Where(i => i.ItemId == (Guid)a[0]).Select(ToClientItem).FirstOrDefault()
                : m.Name == nameof(IClientItemManager.RegisterInterest) ? new HashSet<Guid>() : null);

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var result = _handler(targetMethod, args);
            // A null result becomes the return type's default: false for bool, 0 for int, null for
            // void and reference types.
            return result ?? (targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void) ? Activator.CreateInstance(targetMethod.ReturnType) : null);
        }

        private static ClientItem ToClientItem(IClientItemContract contract)
        {
            // The contract is serialized with a DataContractSerializer built for its runtime type.
            // The resulting XML text is the ClientItem's content, and the three other ids are
            // Guid.Empty.
            var xml = new StringWriter();
            using (var writer = System.Xml.XmlWriter.Create(xml))
                new System.Runtime.Serialization.DataContractSerializer(contract.GetType()).WriteObject(writer, contract);
            return new ClientItem(contract.ItemId, Guid.Empty, Guid.Empty, Guid.Empty, xml.ToString(), null);
        }
    }
}
