namespace Zendedex.Agent.Common
{
    /// <summary>The kind of account a SID names (values as in SID_NAME_USE).</summary>
    public enum SidNameUse
    {
        SidTypeUser = 1
    }
}
