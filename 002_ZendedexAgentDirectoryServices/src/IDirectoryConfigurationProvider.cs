/*
 * Contract for looking up a domain's sync policy by DNS name and being told when a policy is
 * updated or removed by id.
 */
namespace Zendedex.Agent.DirectoryServices
{
    public interface IDirectoryConfigurationProvider
    {
        Data.Contracts.Agent.DirectoryServices.Policies.DirectoryServicesDomainSyncContract GetConfiguration(string dnsName);
        void OnPolicyUpdated(Data.Contracts.Agent.DirectoryServices.Policies.DirectoryServicesDomainSyncContract contract);
        void OnPolicyRemoved(System.Guid removedId);
    }
}
