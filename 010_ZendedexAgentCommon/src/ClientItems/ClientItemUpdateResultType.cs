namespace Zendedex.Agent.Common.ClientItems
{
    /// <summary>
    /// What an update did to a client item. The names the agents test (Added, Removed, Success)
    /// are the same values as the ones the client-item manager reports (New, Deleted, UpToDate).
    /// </summary>
    public enum ClientItemUpdateResultType
    {
        UpToDate,
        New,
        Updated,
        Deleted,
        Unknown,
        DoesNotExist,
        Success = UpToDate,
        Added = New,
        Removed = Deleted,
    }
}
