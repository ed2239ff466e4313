/*
 * Runs resource discovery for the agent. It asks the server which discoverable resources belong to
 * this agent, builds an XML request for each, lets a matching discoverer expand it, and sends any
 * non-empty result back as an event. One file hash database is opened per run that has work,
 * shared by every discoverer created in the loop, and disposed when the loop ends. Failures are
 * contained: a server error yields no work, and an error with one discoverer is logged before the
 * next is tried.
 */
using System;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using Elderen;
using Elderen.Data.Contracts.Agent;
using Constants = Elderen.Data.Contracts.Agent.Constants;
using Elderen.Data.Contracts.Agent.ResourceDiscovery;
using Elderen.Diagnostics;
using Elderen.Parameters;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Commands;
using Zendedex.Agent.Common.Database.FileHashCache;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Security.Cryptography;
using Zendedex.Agent.Common.ServiceModel;
using Zendedex.Agent.FileInventory.ResourceDiscovery;

namespace Zendedex.Agent.FileInventory.Commands
{
    [ClientCommand("Invoke", commandLocationId)]
    public class InvokeResourceDiscoveryCommand : IClientCommand
    {
        private readonly IAgentState _agentState;
        private readonly IAgentRegistrationFactory _agentRegistrationFactory;
        private readonly IFileHashDatabaseFactory _fileHashDatabaseFactory;
        private readonly IHashAlgorithmProvider _hashAlgorithmProvider;

        #region Constructors

        /// <summary>
        /// Resolves each dependency from the service locator; the injection constructor below then
        /// rejects any that come back null.
        /// </summary>
        public InvokeResourceDiscoveryCommand()
            : this(
                ServiceLocation.Resolve<IAgentState>(),
                ServiceLocation.Resolve<IAgentRegistrationFactory>(),
                ServiceLocation.Resolve<IHashAlgorithmProvider>(),
                ServiceLocation.Resolve<IFileHashDatabaseFactory>())
        { }

        [Unity.InjectionConstructor]
        public InvokeResourceDiscoveryCommand(
                IAgentState agentState, 
                IAgentRegistrationFactory agentRegistrationFactory,
                IHashAlgorithmProvider hashAlgorithmProvider,
                IFileHashDatabaseFactory fileHashDatabaseFactory)
        {
            _agentState = agentState ?? throw new ArgumentNullException(nameof(agentState));
            _agentRegistrationFactory = agentRegistrationFactory ?? throw new ArgumentNullException(nameof(agentRegistrationFactory));
            _hashAlgorithmProvider = hashAlgorithmProvider ?? throw new ArgumentNullException(nameof(hashAlgorithmProvider));
            _fileHashDatabaseFactory = fileHashDatabaseFactory ?? throw new ArgumentNullException(nameof(fileHashDatabaseFactory));
        }

        #endregion

        #region IClientCommand Implementation

        /// <summary>
        /// Returns null on every path, whether or not any discovery ran or any event was sent.
        /// </summary>
        public ParameterValueCollection Run(ParameterValueCollection inputParameters, CancellationToken cancellationToken)
        {
            var resourceDiscovererArray = GetDiscoverableResources();

            // GetDiscoverableResources returns null when the server call failed, so both null and
            // an empty array mean there is nothing to do.
            if (resourceDiscovererArray == null || (resourceDiscovererArray.Length == 0))
            {
                // No Discoverers, just return
                return null;
            } 

            using (var fileHashDatabase = _fileHashDatabaseFactory.Create())
            { 
                foreach (var resourceDiscoverable in resourceDiscovererArray)
                {
                    try
                    { 
                        IResourceDiscoverer discoverer;
                        // Guid.ToString() gives lowercase hyphenated text, so it is upper-cased
                        // before being compared with the upper-case literal. Only that one
                        // identifier maps to a discoverer; any other is logged and skipped.
                        var clientTypeId = resourceDiscoverable.AgentResourceDiscoveryId;

                        // Choose the proper discoverer
                        if (clientTypeId.ToString().ToUpperInvariant() == "0120439E-2FFB-422E-BBDB-F3E668534788")
                        {
                            discoverer = new FileResourceDiscoverer(fileHashDatabase, _hashAlgorithmProvider);
                        }
                        else
                        {
                            Logger.Warning($"Unsupported resource discoverer encountered: '{clientTypeId}'");
                            continue;
                        }

                        // Assume <resourceDiscoverer /> and do enhancements to it
                        var document = CreateDiscovererXml(resourceDiscoverable);

                        // The discoverer receives the root element, which already carries both
                        // guid attributes and one child per resource.
                        string discoveryXml = discoverer.BuildDiscoveryXml(document.Root);

                        // Empty or whitespace-only output means there is nothing to report, so no
                        // event is sent.
                        if (!string.IsNullOrWhiteSpace(discoveryXml))
                        {
                            SendDiscoveryEvent(discoveryXml);
                        }
                    }
                    catch (Exception e)
                    {
                        // Catching everything here stops one bad discoverer, such as one whose
                        // resource XML fails to parse, from halting the rest.
                        Logger.Exception(e, $"Error using discoverer {resourceDiscoverable.AgentResourceDiscoveryId}.");
                    }
                }
            }

            // Client Command Contract: Always return null
            return null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the server's array, or null when the call throws. A CommunicationException is
        /// logged as a warning; anything else is logged as an exception.
        /// </summary>
        private DiscoverableResources[] GetDiscoverableResources()
        {
            DiscoverableResources[] resourceDiscoverers = null;
            try
            {
                resourceDiscoverers = _agentRegistrationFactory.Create().GetDiscoverableResources(_agentState.Id);
                if (resourceDiscoverers.Length == 0)
                {
                    Logger.Verbose("No discoverable resources returned from the server.");
                }
            }
            catch (CommunicationException ex)
            {
                var innerMessage = ex.Message;
                // When the failure wraps an HttpRequestException that has its own inner cause,
                // that innermost message is appended, so the warning names the underlying network
                // error and not only the outer one.
                if ((ex.InnerException is System.Net.Http.HttpRequestException) && (ex.InnerException.InnerException != null))
                {
                    innerMessage += $" {ex.InnerException.InnerException.Message}.";
                }

                Logger.Warning($"Unable to get discoverable resources: {innerMessage}");
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Error attempting to get discoverable resources.");
            }

            return resourceDiscoverers;
        }

        /// <summary>
        /// Builds &lt;resourceDiscoverer guid="..." clientTypeGuid="..."&gt; with one child element
        /// per resource, parsed from that resource's DiscoveryXml. Each fragment must be a single
        /// well-formed element, or XElement.Parse throws.
        /// </summary>
        private XDocument CreateDiscovererXml(DiscoverableResources resourceDiscoverer)
        {
            // Assume <resourceDiscoverer /> and do enhancements to it
            XDocument discoveryDocument = XDocument.Parse(@"<resourceDiscoverer/>");

            if (discoveryDocument.Root == null)
            {
                return discoveryDocument;
            }

            // Format "b" writes the GUID in braces with hyphens, as
            // {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}.
            discoveryDocument.Root.SetAttributeValue(XName.Get("guid"), resourceDiscoverer.ResourceDiscoveryId.ToString("b"));
            discoveryDocument.Root.SetAttributeValue(XName.Get("clientTypeGuid"), resourceDiscoverer.AgentResourceDiscoveryId.ToString("b"));

            foreach (var discoverable in resourceDiscoverer.Resources)
            {
                discoveryDocument.Root.Add(XElement.Parse(discoverable.DiscoveryXml));
            }

            return discoveryDocument;
        }

        private void SendDiscoveryEvent(string discoveryEventXml)
        {
            // A missing platform id is sent as Guid.Empty. Events.SendEvent logs and swallows send
            // errors, so this call does not throw for them.
            Utility.Events.SendEvent(_agentState.Id, _agentState.PlatformId ?? Guid.Empty, Constants.DataLoading.ResourceDiscovery, discoveryEventXml);
        }

        #endregion

        #region Consts

        /// <summary>
        /// Location name given to the ClientCommand attribute together with the verb "Invoke".
        /// </summary>
        private const string commandLocationId = "ResourceDiscovery";

        #endregion
    }
}
