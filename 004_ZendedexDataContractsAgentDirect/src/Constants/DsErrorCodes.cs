/*
 * Names a numeric directory-services error code so callers compare against a constant.
 */
namespace Zendedex.Data.Contracts.Agent.DirectoryServices.Constants {
    public static class DsErrorCodes {
        public const int ERROR_DS_OBJ_NOT_FOUND = 8333;
    }
}
