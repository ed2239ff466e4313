/*
 * Imports a directory entry of schema class DomainDNS as one resource whose display name is its
 * NETBIOS name. The entry counts as root when its Guid matches the context's domain entry. The
 * root is flagged as the domain, and a searcher finds its directory partners; each computer
 * partner is passed to the context's EnsureRelatedEntry. Details rows record id, class,
 * distinguished name, SID and the NETBIOS name. Partners become child associations, and the
 * resource's reference id is returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Zendedex.Data.Contracts.Agent.DirectoryServices.DirectoryClasses;
using Zendedex.DirectoryServices;
using Zendedex.DirectoryServices.Clients;
using Zendedex.DirectoryServices.Logging;
using static Zendedex.Data.Contracts.Agent.DirectoryServices.Constants.DataClasses;
using static Zendedex.Data.Contracts.Agent.DirectoryServices.Constants.AssociationTypes;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    [Export("DomainDirectoryEntryImporter", typeof(IDirectoryEntryImporter))]
    public sealed class DomainDirectoryEntryImporter : IDirectoryEntryImporter
    {
        public string TargetSchemaClassName => "DomainDNS";

        private string GetNetbiosName(IDirectoryEntry entry, bool isRoot, IDirectoryImporterContext context)
        {
            var ctx = context.ImportContext;
            var netbiosName = string.Empty;
            try
            {
                // The root is looked up through the entry factory alone; any other domain passes
                // the DNS name taken from its distinguished name.
                netbiosName = isRoot
                    ? ctx.SearcherFactory.FindNetbiosName(ctx.EntryFactory)
                    : ctx.SearcherFactory.FindNetbiosName(ctx.EntryFactory, new DistinguishedName(entry.DistinguishedName).DnsName);
            }
            catch (Exception ex)
            {
                // A failed lookup is logged as a warning, not thrown, and the import goes on with
                // the string.Empty name.
                ctx.Log.Invoke(System.Diagnostics.TraceEventType.Warning, $"Failed to get NETBIOS name for domain \"{entry.Name}\".", ex);
            }

            return netbiosName;
        }

        private IList<int> ImportDirectoryPartners(IDirectoryImporterContext context)
        {
            var ctx = context.ImportContext;
            var partnerIds = new List<int>();
            using (var searcher = ctx.SearcherFactory.FindDirectoryPartners(ctx.EntryFactory))
            {
                context.Log.Info($"Finding directory partners for domain \"{context.ImportContext.DnsName}\" using searcher filter \"{searcher.Filter}\".");
                foreach (var result in searcher.FindAll())
                {
                    using (var partnerEntry = result.GetDirectoryEntry())
                    {
                        context.Log.Info($"Found directory partner \"{partnerEntry.Path}\" for domain \"{context.ImportContext.DnsName}\".");
                        // Every result is logged, but only entries whose schema class is
                        // "computer", in any case, are kept.
                        if (!StringComparer.OrdinalIgnoreCase.Equals(partnerEntry.SchemaClassName, "computer")) continue;
                        // Partners for which EnsureRelatedEntry gives no id are left out of the
                        // list.
                        var createdId = context.EnsureRelatedEntry(partnerEntry);
                        if (createdId != null)
                            partnerIds.Add(createdId.Value);
                    }
                }
            }

            return partnerIds;
        }

        public int Import(IDirectoryEntry entry, DirectoryClassMapping mappings, bool minimum, IDirectoryImporterContext context)
        {
            var writer = context.ImportContext.Writer;
            var isRoot = entry.Guid == context.DomainDirectoryEntry.Guid;

            // Resolved before StartResource because it becomes the resource's display name.
            var netbiosName = GetNetbiosName(entry, isRoot, context);
            using (var resource = writer.StartResource(entry.Guid, netbiosName))
            {
                var referenceValue = resource.ReferenceId;
                if (isRoot) resource.WriteIsDomain(true);
                // Only the root searches for partners; for other entries null skips the
                // association block below.
                var partnerIds = isRoot ? ImportDirectoryPartners(context) : null;
                using (var detailsData = resource.StartData(DirectoryEntryDataClassId))
                {
                    detailsData.WriteNameValueRow("id", entry.Guid);
                    detailsData.WriteNameValueRow("objectClass", entry.SchemaClassName);
                    detailsData.WriteNameValueRow("distinguishedName", entry.DistinguishedName);
                    detailsData.WriteNameValueRow("objectSID", entry.ObjectSid);
                    // This row holds the NETBIOS name found above, not an attribute read from the
                    // entry.
                    detailsData.WriteNameValueRow("sAMAccountName", netbiosName);
                }
                // An association block is written only when at least one partner id was collected.
                if (partnerIds != null && partnerIds.Count > 0)
                {
                    using (var assoc = resource.StartAssociation(DirectoryPartnersId, false))
                    {
                        foreach (var partnerId in partnerIds)
                        {
                            assoc.AddReference(partnerId);
                        }
                    }
                }
                // The reference id was read when the resource started, before the using block
                // disposes the context.
                return referenceValue;
            }
        }
    }
}
