/*
 * Holds fixed Guid identifiers for association types; the property builds a new, equal Guid on
 * every read.
 */
namespace Zendedex.Data.Contracts.Agent.DirectoryServices.Constants {
    using System;

    public static class AssociationTypes {
        public static Guid DirectoryPartnersId {
            get { return new Guid("3a5cc54e-964f-4536-98fb-b62f0e5ccf45"); }
        }

        public static readonly Guid ParentAssociationTypeId =
            new Guid("af676f8a-bcf7-4970-9614-bff1bed6f489");
    }
}
