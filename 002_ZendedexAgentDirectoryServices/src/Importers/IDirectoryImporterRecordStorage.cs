/*
 * Stores the last import point, a USN and invocation id, keyed by domain, directory partner and
 * query hash; reads return both as nullable values.
 */
using System;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryImporterRecordStorage
    {
        (long? Usn, Guid? InvocationId) GetLastImport(string dnsName, string directoryPartnerDnsName, string queryHashBase64);
        void SetLastImport(string dnsName, string directoryPartnerDnsName, string queryHashBase64, long usn, Guid invocationId);
    }
}
