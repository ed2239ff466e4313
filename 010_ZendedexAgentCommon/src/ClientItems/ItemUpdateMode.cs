/*
 * Modes passed to the manager's GetItem and GetItems lookups.
 */
namespace Zendedex.Agent.Common.ClientItems
{
    public enum ItemUpdateMode
    {
        NONE,
        UpdateAll,
        UpdateMissingOnly,
        IGNORE_IF_NOT_FOUND,
        CurrentStateOnly,
        IncludeTargetItem,
        BypassCache,
        Immediate,
        ReturnCachedForInterestingItems,
    }
}
