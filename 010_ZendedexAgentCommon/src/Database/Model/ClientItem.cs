/*
 * Client item record that keeps each value in a storable form: GUIDs as strings, the time as Unix
 * milliseconds and the flag as an int. Typed properties convert between the two forms on every get
 * and set, so the string fields and the typed properties always show the same data.
 */
using System;

namespace Zendedex.Agent.Common.Database.Model
{
    public sealed class ClientItem
    {
        public Guid Id
        {
            get
            {
                // If IdStr is null or not a GUID, TryParse leaves result as Guid.Empty, so bad
                // stored text reads as the empty GUID instead of throwing.
                Guid.TryParse(IdStr, out var result);
                return result;
            }
            // Guid.ToString() writes the hyphenated "D" form, which TryParse reads back unchanged.
            set => IdStr = value.ToString();
        }

        public string IdStr { get; set; } = null;

        public Guid ContractTypeId
        {
            get
            {
                Guid.TryParse(ContractTypeIdStr, out var result);
                return result;
            }
            set => ContractTypeIdStr = value.ToString();
        }

        public string ContractTypeIdStr { get; set; } = null;

        public Guid TypeId
        {
            get
            {
                Guid.TryParse(TypeIdStr, out var result);
                return result;
            }
            set => TypeIdStr = value.ToString();
        }

        public string TypeIdStr { get; set; } = null;

        public Guid SubTypeId
        {
            get
            {
                Guid.TryParse(SubTypeIdStr, out var result);
                return result;
            }
            set => SubTypeIdStr = value.ToString();
        }

        public string SubTypeIdStr { get; set; } = null;

        public string ServerHash { get; set; } = null;

        public string ClientHash { get; set; } = null;

        public string Xml { get; set; } = null;

        public DateTimeOffset LastModified
        {
            // A stored 0 reads as the Unix epoch. The value comes back with a zero offset, so the
            // setter keeps the instant but drops the original offset and any sub-millisecond part.
            get => DateTimeOffset.FromUnixTimeMilliseconds(LastModifiedUnixTimeMs);
            set => LastModifiedUnixTimeMs = value.ToUnixTimeMilliseconds();
        }

        public long LastModifiedUnixTimeMs { get; set; } = 0;

        public bool Enabled
        {
            // Any stored value other than 1, such as 2 or -1, reads as false.
            get => EnabledInt == 1;
            set => EnabledInt = value ? 1 : 0;
        }

        public int EnabledInt { get; set; } = 0;


        public ClientItem(Guid id, Guid contractTypeId, Guid typeId, Guid subTypeId,
            string serverHash, string clientHash, string xml, DateTimeOffset lastModified, bool enabled = false)
        {
            Id = id;
            ContractTypeId = contractTypeId;
            TypeId = typeId;
            SubTypeId = subTypeId;
            ServerHash = serverHash;
            ClientHash = clientHash;
            Xml = xml;
            LastModified = lastModified;
            Enabled = enabled;
        }

        /// <summary>
        /// Leaves the strings null, the time at 0 and EnabledInt at 0, so the GUID properties read
        /// as Guid.Empty.
        /// </summary>
        public ClientItem()
        {
        }
    }
}
