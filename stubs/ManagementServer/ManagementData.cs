// Stand-in for the management server, for local runs and tests: the data folder it answers from
// and keeps what agents send in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.Constants;

namespace Zendedex.Stubs.ManagementServer
{
    /// <summary>
    /// The data folder:
    /// server.pfx (made on first start), policies/*.xml and items/*.xml (client item contracts),
    /// tasks/*.xml and tasks/&lt;agentId&gt;/*.xml (PendingTaskExecutionInstance),
    /// discoverable-resources/*.xml (DiscoverableResources), credentials/&lt;credentialId&gt;.xml
    /// (CredentialContract), resources/&lt;resourceId&gt;.xml (ResourceRecord, also made by
    /// ResolveResource), and what agents send: registrations/&lt;agentId&gt;.xml and
    /// task-status/&lt;agentId&gt;/&lt;instanceId&gt;.xml. Files are read at every call.
    /// </summary>
    public sealed class ManagementData
    {
        /// <summary>Item type of the items in items/ that are not file filters (client commands and others).</summary>
        public static readonly Guid ClientCommandTypeId = new Guid("c1d2e3f4-0a1b-4c2d-8e3f-5a6b7c8d9e01");

        public const string RecordNamespace = "http://schemas.zendedex.com/agent/2017/stand-in";

        private readonly object _lock = new object();

        public ManagementData(string directory)
        {
            Directory = Path.GetFullPath(directory);
            System.IO.Directory.CreateDirectory(Directory);
            ServerCertificate = LoadOrCreateServerCertificate(Path.Combine(Directory, "server.pfx"));
        }

        public string Directory { get; }

        /// <summary>The TLS certificate, also the one client items are signed with.</summary>
        public X509Certificate2 ServerCertificate { get; }

        public static void Log(string format, params object[] args)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + string.Format(format, args));
        }

        // ---- registrations ----

        public AgentRecord GetAgent(Guid agentId)
        {
            string path = RegistrationPath(agentId);
            lock (_lock)
            {
                return File.Exists(path) ? ReadFile<AgentRecord>(path) : null;
            }
        }

        /// <summary>
        /// Keeps the registration; the platform id and the shared secret are made once per agent id.
        /// Returns the record and whether the agent was registered before.
        /// </summary>
        public AgentRecord Register(AgentRegistration registration, X509Certificate2 clientCertificate, out bool wasRegistered)
        {
            string path = RegistrationPath(registration.ResourceId);
            lock (_lock)
            {
                AgentRecord record = File.Exists(path) ? ReadFile<AgentRecord>(path) : null;
                wasRegistered = record != null;
                if (record == null)
                {
                    record = new AgentRecord
                    {
                        ResourceId = registration.ResourceId,
                        InstanceId = Guid.NewGuid(),
                        SharedSecretBase64 = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                        FirstRegistered = DateTimeOffset.Now
                    };
                }

                record.LastRegistered = DateTimeOffset.Now;
                record.Registration = registration;
                record.ClientCertificateBase64 = clientCertificate == null ? null : Convert.ToBase64String(clientCertificate.RawData);
                WriteFile(path, record);
                return record;
            }
        }

        private string RegistrationPath(Guid agentId) => Path.Combine(Directory, "registrations", agentId + ".xml");

        // ---- client items ----

        public List<ClientItemDigest> GetPolicyDigests() =>
            LoadItems().Where(i => i.TypeId == ClientItemTypes.AgentPolicyId).Select(ToDigest).ToList();

        /// <summary>Guid.Empty as category (the item type) means all items; subCategory is the sub type.</summary>
        public List<ClientItemDigest> GetDigests(Guid categoryId, Guid? subCategoryId) =>
            LoadItems()
                .Where(i => categoryId == Guid.Empty || i.TypeId == categoryId)
                .Where(i => subCategoryId == null || i.SubTypeId == subCategoryId.Value)
                .Select(ToDigest).ToList();

        public List<ClientItem> GetItems(IEnumerable<Guid> itemIds)
        {
            var wanted = new HashSet<Guid>(itemIds ?? Enumerable.Empty<Guid>());
            return LoadItems().Where(i => wanted.Contains(i.ItemId)).ToList();
        }

        private static ClientItemDigest ToDigest(ClientItem item) => new ClientItemDigest { ItemId = item.ItemId, Hash = item.Hash };

        /// <summary>
        /// Every policy and item file as served: policies get the type AgentPolicyId; items in items/
        /// get FileFilter when their root element ends in "FilterContract", else ClientCommandTypeId.
        /// </summary>
        private List<ClientItem> LoadItems()
        {
            var items = new Dictionary<Guid, ClientItem>();
            AddItems(items, "policies", root => ClientItemTypes.AgentPolicyId);
            AddItems(items, "items", root => root.EndsWith("FilterContract", StringComparison.Ordinal) ? ClientItemTypes.FileFilter : ClientCommandTypeId);
            return items.Values.ToList();
        }

        private void AddItems(Dictionary<Guid, ClientItem> items, string folder, Func<string, Guid> typeOfRoot)
        {
            foreach (string file in XmlFiles(Path.Combine(Directory, folder)))
            {
                try
                {
                    ClientItem item = ReadItem(file, typeOfRoot);
                    if (items.ContainsKey(item.ItemId))
                        Log("Warning: item {0} in \"{1}\" is already served from another file; ignored.", item.ItemId, file);
                    else
                        items.Add(item.ItemId, item);
                }
                catch (Exception ex)
                {
                    Log("Warning: cannot serve \"{0}\": {1}", file, ex.Message);
                }
            }
        }

        /// <summary>
        /// The file's contract XML, signed now unless its root already has a Signature child (then
        /// it is served exactly as written, so an altered or bogus signature reaches the agent).
        /// </summary>
        private ClientItem ReadItem(string file, Func<string, Guid> typeOfRoot)
        {
            string text = File.ReadAllText(file).Replace("\r\n", "\n").Trim();
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                doc.Load(reader);
            }
            foreach (XmlNode node in doc.ChildNodes.OfType<XmlNode>().Where(n => n.NodeType != XmlNodeType.Element).ToList())
                doc.RemoveChild(node);

            XmlElement root = doc.DocumentElement;
            XmlElement itemIdElement = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "ItemId");
            if (itemIdElement == null || !Guid.TryParse(itemIdElement.InnerText, out Guid itemId))
                throw new InvalidDataException("The root element has no ItemId.");

            bool signed = root.ChildNodes.OfType<XmlElement>().Any(e => e.LocalName == "Signature" && e.NamespaceURI == SignedXml.XmlDsigNamespaceUrl);
            if (!signed)
                Sign(doc);

            string xml = doc.OuterXml;
            string hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(xml)));
            return new ClientItem(itemId, typeOfRoot(root.LocalName), Guid.Empty, ContractClassId(root), xml, hash);
        }

        /// <summary>A fixed id per contract kind, made from the root element's qualified name.</summary>
        public static Guid ContractClassId(XmlElement root) =>
            new Guid(MD5.HashData(Encoding.UTF8.GetBytes(root.NamespaceURI + ":" + root.LocalName)));

        /// <summary>Enveloped RSA-SHA256 signature over the whole document, with the server certificate in KeyInfo.</summary>
        public void Sign(XmlDocument doc)
        {
            using (RSA key = ServerCertificate.GetRSAPrivateKey())
            {
                var signedXml = new SignedXml(doc) { SigningKey = key };
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
                signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
                var reference = new Reference(string.Empty) { DigestMethod = SignedXml.XmlDsigSHA256Url };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigExcC14NTransform());
                signedXml.AddReference(reference);
                var keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(ServerCertificate));
                signedXml.KeyInfo = keyInfo;
                signedXml.ComputeSignature();
                doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            }
        }

        // ---- tasks ----

        /// <summary>tasks/*.xml and tasks/&lt;agentId&gt;/*.xml not yet reported Completed or Canceled by that agent.</summary>
        public List<PendingTaskExecutionInstance> GetPendingTasks(Guid agentId)
        {
            string tasks = Path.Combine(Directory, "tasks");
            var result = new List<PendingTaskExecutionInstance>();
            foreach (string file in XmlFiles(tasks).Concat(XmlFiles(Path.Combine(tasks, agentId.ToString()))))
            {
                PendingTaskExecutionInstance task;
                try
                {
                    task = ReadFile<PendingTaskExecutionInstance>(file);
                }
                catch (Exception ex)
                {
                    Log("Warning: cannot read task \"{0}\": {1}", file, ex.Message);
                    continue;
                }

                bool done = GetTaskStatuses(agentId, task.InstanceId).Any(s =>
                    s.Status?.InstanceState == RemoteTaskInstanceState.Completed || s.Status?.InstanceState == RemoteTaskInstanceState.Canceled);
                if (!done && result.All(t => t.InstanceId != task.InstanceId))
                    result.Add(task);
            }
            return result;
        }

        public List<TaskStatusEntry> GetTaskStatuses(Guid agentId, Guid instanceId)
        {
            string path = TaskStatusPath(agentId, instanceId);
            lock (_lock)
            {
                return File.Exists(path) ? ReadFile<List<TaskStatusEntry>>(path) : new List<TaskStatusEntry>();
            }
        }

        public void AddTaskStatus(Guid agentId, TaskExecutionInstanceStatus status)
        {
            string path = TaskStatusPath(agentId, status.InstanceId);
            lock (_lock)
            {
                List<TaskStatusEntry> entries = File.Exists(path) ? ReadFile<List<TaskStatusEntry>>(path) : new List<TaskStatusEntry>();
                entries.Add(new TaskStatusEntry { Received = DateTimeOffset.Now, Status = status });
                WriteFile(path, entries);
            }
        }

        private string TaskStatusPath(Guid agentId, Guid instanceId) =>
            Path.Combine(Directory, "task-status", agentId.ToString(), instanceId + ".xml");

        // ---- resources ----

        /// <summary>
        /// The id of the resource in resources/ of that type and key type whose key values are these
        /// (in order, case-sensitive); with none, a new one kept there when <paramref name="create"/>
        /// is set, else null.
        /// </summary>
        public Guid? ResolveResource(Guid typeId, Guid typeKeyId, string[] keyValues, bool create, string name, string description)
        {
            lock (_lock)
            {
                ResourceRecord found = ReadAll<ResourceRecord>("resources").FirstOrDefault(r =>
                    r.ResourceTypeId == typeId && r.ResourceTypeKeyId == typeKeyId && (r.KeyValues ?? Array.Empty<string>()).SequenceEqual(keyValues));
                if (found != null || !create)
                    return found?.ResourceId;

                var record = new ResourceRecord
                {
                    ResourceId = Guid.NewGuid(),
                    ResourceTypeId = typeId,
                    ResourceTypeKeyId = typeKeyId,
                    KeyValues = keyValues,
                    Name = name,
                    Description = description
                };
                WriteFile(Path.Combine(Directory, "resources", record.ResourceId + ".xml"), record);
                return record.ResourceId;
            }
        }

        // ---- other data files ----

        public List<T> ReadAll<T>(string folder)
        {
            var result = new List<T>();
            foreach (string file in XmlFiles(Path.Combine(Directory, folder)))
            {
                try
                {
                    result.Add(ReadFile<T>(file));
                }
                catch (Exception ex)
                {
                    Log("Warning: cannot read \"{0}\": {1}", file, ex.Message);
                }
            }
            return result;
        }

        /// <summary>folder/&lt;id&gt;.xml, or default when there is none.</summary>
        public T ReadById<T>(string folder, Guid id) where T : class
        {
            string path = Path.Combine(Directory, folder, id + ".xml");
            return File.Exists(path) ? ReadFile<T>(path) : null;
        }

        // ---- helpers ----

        private static IEnumerable<string> XmlFiles(string folder) =>
            System.IO.Directory.Exists(folder)
                ? System.IO.Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal)
                : Enumerable.Empty<string>();

        public static T ReadFile<T>(string path)
        {
            using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
            }
        }

        public static void WriteFile<T>(string path, T value)
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            using (var writer = XmlWriter.Create(temp, new XmlWriterSettings { Indent = true }))
            {
                new DataContractSerializer(typeof(T)).WriteObject(writer, value);
            }
            File.Move(temp, path, true);
        }

        private static X509Certificate2 LoadOrCreateServerCertificate(string path)
        {
            if (!File.Exists(path))
            {
                using (RSA rsa = RSA.Create(2048))
                {
                    var request = new CertificateRequest("CN=Management Server Stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                    var names = new SubjectAlternativeNameBuilder();
                    names.AddDnsName("localhost");
                    names.AddIpAddress(IPAddress.Loopback);
                    names.AddIpAddress(IPAddress.IPv6Loopback);
                    request.CertificateExtensions.Add(names.Build());
                    using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(30)))
                    {
                        File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
                    }
                }
                Log("Made the server certificate \"{0}\".", path);
            }
            return X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
        }
    }

    /// <summary>What the stand-in keeps of an agent: registrations/&lt;agentId&gt;.xml.</summary>
    [DataContract(Namespace = ManagementData.RecordNamespace)]
    public sealed class AgentRecord
    {
        [DataMember(Order = 0)]
        public Guid ResourceId { get; set; }

        [DataMember(Order = 1)]
        public Guid InstanceId { get; set; }

        [DataMember(Order = 2)]
        public string SharedSecretBase64 { get; set; }

        [DataMember(Order = 3)]
        public DateTimeOffset FirstRegistered { get; set; }

        [DataMember(Order = 4)]
        public DateTimeOffset LastRegistered { get; set; }

        /// <summary>The TLS client certificate of the last registration, base64 DER.</summary>
        [DataMember(Order = 5)]
        public string ClientCertificateBase64 { get; set; }

        [DataMember(Order = 6)]
        public AgentRegistration Registration { get; set; }
    }

    /// <summary>A resource the stand-in holds: resources/&lt;resourceId&gt;.xml.</summary>
    [DataContract(Namespace = ManagementData.RecordNamespace)]
    public sealed class ResourceRecord
    {
        [DataMember(Order = 0)]
        public Guid ResourceId { get; set; }

        [DataMember(Order = 1)]
        public Guid ResourceTypeId { get; set; }

        [DataMember(Order = 2)]
        public Guid ResourceTypeKeyId { get; set; }

        [DataMember(Order = 3)]
        public string[] KeyValues { get; set; }

        [DataMember(Order = 4)]
        public string Name { get; set; }

        [DataMember(Order = 5)]
        public string Description { get; set; }
    }

    /// <summary>One reported task status: task-status/&lt;agentId&gt;/&lt;instanceId&gt;.xml holds a list of these.</summary>
    [DataContract(Namespace = ManagementData.RecordNamespace)]
    public sealed class TaskStatusEntry
    {
        [DataMember(Order = 0)]
        public DateTimeOffset Received { get; set; }

        [DataMember(Order = 1)]
        public TaskExecutionInstanceStatus Status { get; set; }
    }
}
