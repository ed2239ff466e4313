/*
 * Holds the Guid identifying the directory entry data class.
 */
namespace Zendedex.Data.Contracts.Agent.DirectoryServices.Constants {
    using System;

    public static class DataClasses {
        public static readonly Guid DirectoryEntryDataClassId = new Guid("d803ddbe-e6e5-43a9-8237-c491e7f55051");
    }
}
