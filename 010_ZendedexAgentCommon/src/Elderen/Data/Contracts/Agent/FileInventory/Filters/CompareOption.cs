namespace Elderen.Data.Contracts.Agent.FileInventory.Filters
{
    /// <summary>How a <see cref="ComparableStringValue"/> is compared (ordinal).</summary>
    public enum CompareOption
    {
        Equals,
        DoesNotEqual,
        Contains,
        DoesNotContain,
        StartsWith,
        EndsWith,
        IsPatternMatch
    }
}
