/*
 * Persists, per domain, directory partner and query hash, the last update sequence number and
 * invocation id an import reached, so the next import can continue from there. Each call reloads
 * the XML file, and SetLastImport rewrites the whole file, all under one process-wide lock.
 * Matching ignores case for the domain and partner names but compares the query hash exactly.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Zendedex.Agent.DirectoryServices.Importers;

namespace Zendedex.Agent.DirectoryServices
{
    /// <summary>
    /// The checkpoints of differential imports, in &lt;ConfigurationPath&gt;/DirectoryServices/checkpoints.xml:
    /// one &lt;checkpoint dnsName partner query usn invocationId/&gt; per domain, partner and query hash.
    /// </summary>
    [Export(typeof(IDirectoryImporterRecordStorage))]
    public sealed class DirectoryImporterRecordStorage : IDirectoryImporterRecordStorage
    {
        /// <summary>
        /// Static so every instance in the process serialises its read-modify-write of the single
        /// checkpoint file.
        /// </summary>
        private static readonly object _lock = new object();

        private static string FilePath => Path.Combine(Common.Runtime.AgentEnvironment.ConfigurationPath.FullName, "DirectoryServices", "checkpoints.xml");

        public (long? Usn, Guid? InvocationId) GetLastImport(string dnsName, string directoryPartnerDnsName, string queryHashBase64)
        {
            lock (_lock)
            {
                XElement checkpoint = Find(Load(), dnsName, directoryPartnerDnsName, queryHashBase64);
                // No checkpoint gives (null, null); a checkpoint missing one attribute gives null
                // for just that value, since casting an absent attribute to a nullable yields
                // null.
                return checkpoint == null ? (null, null) : ((long?)checkpoint.Attribute("usn"), (Guid?)checkpoint.Attribute("invocationId"));
            }
        }

        public void SetLastImport(string dnsName, string directoryPartnerDnsName, string queryHashBase64, long usn, Guid invocationId)
        {
            lock (_lock)
            {
                XElement root = Load();
                XElement checkpoint = Find(root, dnsName, directoryPartnerDnsName, queryHashBase64);
                // Only a new key triple adds an element; an existing one has its usn and
                // invocationId overwritten, so the file keeps one checkpoint per domain, partner
                // and query.
                if (checkpoint == null)
                {
                    checkpoint = new XElement("checkpoint", new XAttribute("dnsName", dnsName), new XAttribute("partner", directoryPartnerDnsName), new XAttribute("query", queryHashBase64));
                    root.Add(checkpoint);
                }
                checkpoint.SetAttributeValue("usn", usn);
                checkpoint.SetAttributeValue("invocationId", invocationId);
                // Creates the DirectoryServices folder under the configuration path on first save;
                // it does nothing when the folder exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                root.Save(FilePath);
            }
        }

        /// <summary>
        /// A missing file reads as an empty checkpoints root, so the first GetLastImport returns
        /// (null, null) and the first SetLastImport creates the file.
        /// </summary>
        private static XElement Load() => File.Exists(FilePath) ? XElement.Load(FilePath) : new XElement("checkpoints");

        /// <summary>
        /// The query hash is base64, where case changes the bytes, so it is compared ordinally
        /// while the DNS names ignore case.
        /// </summary>
        private static XElement Find(XElement root, string dnsName, string partner, string query) =>
            root.Elements("checkpoint").FirstOrDefault(c =>
                string.Equals((string)c.Attribute("dnsName"), dnsName, StringComparison.OrdinalIgnoreCase)
                && string.Equals((string)c.Attribute("partner"), partner, StringComparison.OrdinalIgnoreCase)
                && (string)c.Attribute("query") == query);
    }
}
