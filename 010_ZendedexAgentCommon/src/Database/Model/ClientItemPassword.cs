/*
 * Password record for an item id stored as GUID text, with a password hash, a password string and
 * a last-modified time kept as Unix milliseconds behind converting properties.
 */
using System;

namespace Zendedex.Agent.Common.Database.Model
{
    public sealed class ClientItemPassword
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

        public string PasswordHash { get; set; } = null;

        public string Password { get; set; } = null;

        public DateTimeOffset LastModified
        {
            get => DateTimeOffset.FromUnixTimeMilliseconds(LastModifiedUnixTimeMs);
            set => LastModifiedUnixTimeMs = value.ToUnixTimeMilliseconds();
        }

        public long LastModifiedUnixTimeMs { get; set; } = 0;
    }
}
