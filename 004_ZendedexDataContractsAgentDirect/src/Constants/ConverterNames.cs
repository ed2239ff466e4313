/*
 * String constants naming value converters; each value equals its identifier, matching the string
 * form of DirectoryClassPropertyMapping.ConverterName.
 */
namespace Zendedex.Data.Contracts.Agent.DirectoryServices.Constants {
    public static class ConverterNames {
        public const string BinarySID = "BinarySID";
        public const string BinaryGUID = "BinaryGUID";
        public const string BinaryGUIDN = "BinaryGUIDN";
        public const string MembersDN = "MembersDN";
        public const string String = "String";
    }
}
