using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Elderen.Data.Contracts.Agent.Events;
using Xunit;
using Zendedex.Agent.Bits;
using Zendedex.Agent.Common.Events;

namespace Zendedex.Agent.Tests
{
    public class BitsTests
    {
        [Fact]
        public void EventIsSignedUploadedKeptInCompletedAndRemoveSuccessfulBitsUploadsEmptiesCompleted()
        {
            using var host = new AgentTestHost();
            host.StartService();

            Guid eventId = SendTestEvent();
            string uploaded = Path.Combine(host.ServerData.FullName, "uploads", eventId + ".evt.xml");
            Assert.True(AgentTestHost.WaitFor(() => File.Exists(uploaded) && Files(host, "Completed", eventId).Length == 1), host.Output.ToString());

            // A new certificate object is built from the raw bytes of the agent's certificate, so
            // the check works from the public certificate alone.
            var agentCertificate = X509CertificateLoader.LoadCertificate(host.State.AgentCertificates.Certificate.RawData);
            string xml = File.ReadAllText(uploaded, Encoding.Unicode);
            Assert.Contains("i:type=\"XmlEvent\"", xml);
            Assert.True(SignatureIsValid(xml, agentCertificate));
            // Changing one word of the event payload must make the check fail, which shows that
            // the signature covers the event content.
            Assert.False(SignatureIsValid(xml.Replace("hello", "hullo"), agentCertificate));

            // The command gets no argument and no cancellation; afterwards the Completed folder
            // must be empty.
            new CleanupSuccessfulUploadsCommand().Run(null, CancellationToken.None);
            Assert.Empty(Files(host, "Completed"));
        }

        [Fact]
        public async Task EventLandsInErroredWhileTheServerIsDownAndRetryBitsErrorsUploadsIt()
        {
            using var host = new AgentTestHost();
            string url = host.Server.Urls.First() + "/";
            await host.Server.StopAsync();
            host.StartService();

            Guid eventId = SendTestEvent();
            // With nothing listening, the upload fails and the event must land in Errored.
            Assert.True(AgentTestHost.WaitFor(() => Files(host, "Errored", eventId).Length == 1), host.Output.ToString());

            var server = Stubs.ManagementServer.Program.Start(host.ServerData.FullName, url);
            try
            {
                new RetryFailedBitsUploadsCommand().Run(null, CancellationToken.None);
                Assert.True(File.Exists(Path.Combine(host.ServerData.FullName, "uploads", eventId + ".evt.xml")), host.Output.ToString());
                Assert.Empty(Files(host, "Errored", eventId));
                // After one retry, the completed file's name starts with '1.'. The pattern in
                // Files still matches it, because that pattern only requires the name to end with
                // the event id.
                Assert.StartsWith("1.", Path.GetFileName(Files(host, "Completed", eventId).Single()));
            }
            finally
            {
                await server.StopAsync();
            }
        }

        [Fact]
        public void BitsUploadServicePrintsItsUsageAndUploadsADroppedFileInFragments()
        {
            // Three arguments are too few, so the program prints its usage. With no trust file,
            // the output is not drained in the background and is read here directly.
            using (var usage = RunUploadService(null, "only", "three", "args"))
                Assert.Contains("Usage: BitsUploadService <directory> <server-url>", usage.StandardOutput.ReadToEnd());

            using var host = new AgentTestHost();
            var directory = Directory.CreateTempSubdirectory("zendedex-bits-");
            var server = host.Server.Urls.First() + "/Agent/Uploads/";
            // The last two arguments are passed exactly as given; the ranges checked below match
            // fragments of 4096 bytes.
            using var process = RunUploadService(Path.Combine(host.ServerData.FullName, "server.pem"), directory.FullName, server, "4096", "20");
            try
            {
                byte[] content = new byte[10000];
                // A fixed seed gives the same 10000 bytes on every run.
                new Random(4).NextBytes(content);
                // The program creates the Ready folder itself, so the test waits for that folder
                // before dropping a file.
                Assert.True(AgentTestHost.WaitFor(() => Directory.Exists(Path.Combine(directory.FullName, "Ready"))));
                string temp = Path.Combine(directory.FullName, "sample.bin");
                // The file is written under another name and then moved into Ready, so it appears
                // there whole in a single rename.
                File.WriteAllBytes(temp, content);
                File.Move(temp, Path.Combine(directory.FullName, "Ready", "sample.bin"));

                string uploaded = Path.Combine(host.ServerData.FullName, "uploads", "sample.bin");
                Assert.True(AgentTestHost.WaitFor(() => File.Exists(uploaded)), host.Output.ToString());
                Assert.Equal(content, File.ReadAllBytes(uploaded));
                // 10000 bytes in 4096-byte fragments give 0-4095, 4096-8191 and then the remaining
                // 1808 bytes, 8192-9999. Each of these ranges must appear in the host output.
                foreach (var range in new[] { "bytes 0-4095/10000", "bytes 4096-8191/10000", "bytes 8192-9999/10000" })
                    Assert.Contains(range, host.Output.ToString());
                Assert.True(AgentTestHost.WaitFor(() => Directory.GetFiles(Path.Combine(directory.FullName, "Completed")).Length == 1));
            }
            finally
            {
                // Kill(true) ends the program and any child processes it started.
                process.Kill(true);
            }
        }

        [Fact]
        public void BitsUploadFailuresCancelTheSessionAndMoveTheFileToErrored()
        {
            using var fake = new FakeBitsServer();
            using var host = new AgentTestHost(withServer: false);
            host.Settings("agentconfig").SetValue("tmsBaseUrl", fake.Url);
            host.State.AgentCertificates.Certificate = SignatureValidationTests.NewCertificate("CN=" + host.State.Id);
            host.StartService();

            // A fragment answered with a status other than 200.
            fake.FragmentStatus = 500;
            SendTestEvent();
            Assert.True(AgentTestHost.WaitFor(() => Files(host, "Errored").Length == 1), host.Output.ToString());
            // The 500 on the fragment ends the session: the agent sends cancel-session after the
            // fragment and moves the file to Errored.
            Assert.Equal(new[] { "create-session", "fragment", "cancel-session" }, fake.TakePackets());

            // A fragment acknowledged with another received range than the one sent.
            fake.FragmentStatus = 200;
            // The fake now acknowledges '1' instead of the end offset of the range that was sent,
            // and the agent must treat that as a failure too.
            fake.ReceivedRange = "1";
            new RetryFailedBitsUploadsCommand().Run(null, CancellationToken.None);
            Assert.Equal(new[] { "create-session", "fragment", "cancel-session" }, fake.TakePackets());
            // There is still one Errored file, and its name prefix now shows one retry.
            Assert.StartsWith("1.", Path.GetFileName(Files(host, "Errored").Single()));

            // A refused session: nothing more is sent.
            fake.CreateStatus = 503;
            // A 503 on create-session means no fragment and no cancel follow, and the prefix moves
            // on to '2.'.
            new RetryFailedBitsUploadsCommand().Run(null, CancellationToken.None);
            Assert.Equal(new[] { "create-session" }, fake.TakePackets());
            Assert.StartsWith("2.", Path.GetFileName(Files(host, "Errored").Single()));
            Assert.Empty(Files(host, "Completed"));
        }

        /// <summary>
        /// Sends a minimal event through the agent's transport and returns its id, which Files and
        /// the upload path use to find it; the signature test alters the word inside the payload.
        /// </summary>
        private static Guid SendTestEvent()
        {
            var eventId = Guid.NewGuid();
            EventTransport.SendEvent(new XmlEvent { EventId = eventId, EventXml = "<TestEvent>hello</TestEvent>" });
            return eventId;
        }

        /// <summary>The files in a Transfer folder (those of one event when eventId is given).</summary>
        private static string[] Files(AgentTestHost host, string folder, Guid? eventId = null) =>
            Directory.GetFiles(Path.Combine(host.Configuration.FullName, "Transfer", folder), eventId == null ? "*" : "*" + eventId + ".evt.xml");

        /// <summary>
        /// The document is loaded with whitespace kept, because changed whitespace would change the
        /// signed bytes. The first XML-DSig Signature element is checked with the given
        /// certificate; passing true checks only the signature, without validating the certificate
        /// chain.
        /// </summary>
        private static bool SignatureIsValid(string xml, X509Certificate2 certificate)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            var signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            return signedXml.CheckSignature(certificate, true);
        }

        /// <summary>The standalone program as its users start it; trustFile (the stand-in's certificate) as SSL_CERT_FILE.</summary>
        private static Process RunUploadService(string trustFile, params string[] args)
        {
            // DOTNET_HOST_PATH names the dotnet host running the tests when it is set; otherwise
            // dotnet is taken from the PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Zendedex.Agent.Bits.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            if (trustFile != null)
                start.Environment["SSL_CERT_FILE"] = trustFile;
            var process = Process.Start(start);
            // With a trust file, output is drained in the background so a full pipe cannot stall
            // the program; without one, the caller reads StandardOutput itself.
            if (trustFile != null)
                process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// A BITS server on loopback http for the answers the stand-in never gives; it records
        /// the packet types it receives.
        /// </summary>
        private sealed class FakeBitsServer : IDisposable
        {
            /// <summary>
            /// Packets are written by the Serve thread and read by the test, so they are kept in a
            /// concurrent queue in arrival order.
            /// </summary>
            private readonly HttpListener _listener = new HttpListener();
            private readonly ConcurrentQueue<string> _packets = new ConcurrentQueue<string>();

            public FakeBitsServer()
            {
                // Binding a TcpListener to port 0 gets a free loopback port; it is released at
                // once so that HttpListener can take the same port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                _listener.Prefixes.Add(Url);
                _listener.Start();
                // The serving thread is a background thread, so it never keeps the test process
                // alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public string Url { get; }

            /// <summary>
            /// The status for create-session packets; the tests change it between steps to make the
            /// next session fail.
            /// </summary>
            public int CreateStatus { get; set; } = 200;

            /// <summary>
            /// The status for fragment packets; it is applied even when the acknowledged range is
            /// correct.
            /// </summary>
            public int FragmentStatus { get; set; } = 200;

            /// <summary>The received range to acknowledge; null acknowledges the range sent.</summary>
            public string ReceivedRange { get; set; }

            /// <summary>
            /// Returns the packet types recorded since the previous call, in arrival order, and
            /// starts a new record.
            /// </summary>
            public string[] TakePackets()
            {
                var packets = _packets.ToArray();
                _packets.Clear();
                return packets;
            }

            private void Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // GetContext throws once Dispose closes the listener, and returning here
                        // ends the thread.
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    // `using var` disposes the response at the end of each iteration, including
                    // the continue path, which sends whatever status was set.
                    using var response = context.Response;
                    string packet = context.Request.Headers["BITS-Packet-Type"];
                    // Anything other than a BITS_POST carrying a packet type gets 404 and is not
                    // recorded.
                    if (context.Request.HttpMethod != "BITS_POST" || packet == null)
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    // The request body is read fully before the answer is sent.
                    context.Request.InputStream.CopyTo(Stream.Null);
                    _packets.Enqueue(packet);
                    response.Headers.Add("BITS-Packet-Type", "Ack");
                    // The client's session id is echoed back, or a braced one is made up when the
                    // request had none.
                    response.Headers.Add("BITS-Session-Id", context.Request.Headers["BITS-Session-Id"] ?? Guid.NewGuid().ToString("B"));
                    if (packet == "create-session")
                    {
                        // The protocol is matched in its braced form, as a BITS server lists it.
                        const string protocol = "{7df0354d-249b-430f-820d-3d2a9bef4931}";
                        // Any other protocol list gets 400, whatever CreateStatus is set to.
                        response.StatusCode = context.Request.Headers["BITS-Supported-Protocols"] == protocol ? CreateStatus : 400;
                        response.Headers.Add("BITS-Protocol", protocol);
                        response.Headers.Add("Accept-Encoding", "identity");
                    }
                    else if (packet == "fragment")
                    {
                        response.StatusCode = FragmentStatus;
                        string range = context.Request.Headers["Content-Range"];
                        // Parses the end offset between '-' and '/' and adds one. For example,
                        // 'bytes 4096-8191/10000' gives 8192, the number of bytes received so far.
                        int end = int.Parse(range.Substring(range.IndexOf('-') + 1, range.IndexOf('/') - range.IndexOf('-') - 1)) + 1;
                        response.Headers.Add("BITS-Received-Content-Range", ReceivedRange ?? end.ToString());
                    }
                }
            }

            /// <summary>
            /// Closing the listener also stops Serve, because the pending GetContext throws.
            /// </summary>
            public void Dispose() => _listener.Close();
        }
    }
}
