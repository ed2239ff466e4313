/*
 * Holds an item id as GUID text and a last-requested time as Unix milliseconds, with typed
 * properties that convert on access. ClientItemOrUnknown carries it alongside ClientItem.
 */
using System;

namespace Zendedex.Agent.Common.Database.Model
{
    public sealed class ClientItemUnknown
    {
        public Guid Id
        {
            get
            {
                // Null or unparseable IdStr reads as Guid.Empty.
                Guid.TryParse(IdStr, out var result);
                return result;
            }
            set => IdStr = value.ToString();
        }

        public string IdStr { get; set; } = null;

        public DateTimeOffset LastRequested
        {
            get => DateTimeOffset.FromUnixTimeMilliseconds(LastRequestedUnixTimeMs);
            set => LastRequestedUnixTimeMs = value.ToUnixTimeMilliseconds();
        }

        public long LastRequestedUnixTimeMs { get; set; } = 0;
    }
}
