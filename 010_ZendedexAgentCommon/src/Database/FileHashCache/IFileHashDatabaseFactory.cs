namespace Zendedex.Agent.Common.Database.FileHashCache
{
    /// <summary>
    /// Opens the file-hash cache database, creating it when missing.
    /// </summary>
    public interface IFileHashDatabaseFactory
    {
        IFileHashDatabase Create();
    }
}
