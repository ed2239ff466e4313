/*
 * Holds look-ahead options for directory importers. Default turns async look-ahead on with limits
 * of 192 total, 64 root and 128 member items, while a plain new value has everything false and
 * zero.
 */
namespace Zendedex.Agent.DirectoryServices.Importers
{
    public struct ImporterLookAheadSettings
    {
        public bool UseAsyncLookAhead { get; set; }
        public int MaxTotalLookAhead { get; set; }
        public int MaxRootLookAhead { get; set; }
        public int MaxMemberLookAhead { get; set; }

        public static ImporterLookAheadSettings Default => new ImporterLookAheadSettings
        {
            UseAsyncLookAhead = true,
            MaxTotalLookAhead = 192,
            MaxRootLookAhead = 64,
            MaxMemberLookAhead = 128
        };
    }
}
