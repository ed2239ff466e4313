namespace Zendedex.Agent.Common.Configuration
{
    /// <summary>The install code that a first registration presents to the server.</summary>
    public interface IInstallCodeProvider
    {
        string InstallCode { get; }

        void ClearInstallCode();
    }
}
