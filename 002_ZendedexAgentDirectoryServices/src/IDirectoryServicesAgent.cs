namespace Zendedex.Agent.DirectoryServices
{
    /// <summary>The directory services agent: it keeps the domain-sync policies the imports run by.</summary>
    public interface IDirectoryServicesAgent
    {
    }
}
