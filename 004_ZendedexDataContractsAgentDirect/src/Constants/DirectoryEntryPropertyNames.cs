/*
 * Maps code-facing names to directory attribute names; Guid maps to "id", while ObjectGUID
 * separately maps to "objectGUID".
 */
namespace Zendedex.Data.Contracts.Agent.DirectoryServices.Constants {
    public static class DirectoryEntryPropertyNames {
        public const string SchemaClassName = "objectClass";
        public const string Guid = "id";
        public const string ObjectSid = "objectSID";
        public const string DistinguishedName = "distinguishedName";
        public const string SamAccountName = "sAMAccountName";
        public const string ObjectGUID = "objectGUID";
    }
}
