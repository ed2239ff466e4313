/*
 * Keeps a local service account provisioned according to the agent configuration policy. OnStart
 * creates the shared ServiceAccount, registers it in the Unity container, runs one policy pass,
 * and then subscribes to client item updates so that new or updated configuration contracts
 * trigger another pass. A pass takes the first configuration policy and fetches that policy's
 * first credential from the platform. It then checks the credential's decrypted password against
 * the local account store. Only after that check does it create or update the service account and
 * give it a fresh random password. Outcomes are reported through the ServiceAccount's Valid flag
 * and the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Elderen;
using Elderen.Data.Contracts.Agent.Constants;
using Elderen.Diagnostics;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Agents;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Exceptions;
using Zendedex.Agent.Common.ServiceModel;
using Zendedex.Agent.LocalSecurity.Accounts;
using Zendedex.Agent.LocalSecurity.Mac;
using Zendedex.Data.Contracts.Agent.Configuration.Mac;
using Zendedex.Agent.LocalSecurity.Security;
using Zendedex.Extensions;
using Unity;

namespace Zendedex.Agent.LocalSecurity
{
    public class LocalSecurityAgent : AgentBase
    {
        #region Properties

        /// <summary>
        /// Created in OnStart; policy processing and ProvisionServiceAccount read and set it, so
        /// they depend on OnStart having run first.
        /// </summary>
        private ServiceAccount _serviceAccount;
        public override string Name => @"LocalSecurityAgent";
        #endregion

        protected override void OnStart()
        {
            base.OnStart();

            Logger.Info(@"Starting Local Security Agent...");

            // Built and registered before the first pass, because the pass ends by reading
            // IsSupported and provisioning writes Valid through this same instance.
            _serviceAccount = new ServiceAccount(ClientItemManager);
            ServiceLocation.DefaultUnityContainer.RegisterInstance(_serviceAccount);

            // Stored policies are processed once here, and only after that is the handler
            // attached, so later changes arrive through ClientItemManager_ClientItemsChanged.
            ProcessApplicablePolicies();

            ClientItemManager.ClientItemsUpdated.Event += ClientItemManager_ClientItemsChanged;
        }

        protected override void OnStop()
        {
            Logger.Info(@"Local Security Agent stopping...");

            ClientItemManager.ClientItemsUpdated.Event -= ClientItemManager_ClientItemsChanged;

            base.OnStop();
        }

        /// <summary>
        /// Removed items and other result types never start a pass, so removing the configuration
        /// policy leaves the service account state as it is.
        /// </summary>
        private void ClientItemManager_ClientItemsChanged(object sender, ClientItemsUpdatedEventArgs e)
        {
            // if any of the updated client items are a MacAgentConfigurationContract, process all applicable policies
            if (e.Updates.Values.Where(u => (u.ResultType == ClientItemUpdateResultType.New || u.ResultType == ClientItemUpdateResultType.Updated) &&
                                            u.ClientItem.InnerContract is MacAgentConfigurationContract).Any())
            {
                Logger.Info(@"Local Security Agent received notification that agent configuration has been updated.");
                ProcessApplicablePolicies();
            }
        }

        /// <summary>
        /// Filters the agent-policy client items down to configuration contracts and passes them
        /// on. Failures are caught per item, so one unreadable contract does not stop the rest.
        /// They are also caught around the whole pass, so nothing thrown inside it reaches OnStart
        /// or the event handler.
        /// </summary>
        private void ProcessApplicablePolicies()
        {
            try
            {
                Logger.Info(@"Local Security Agent getting agent configuration policy...");

                var applicablePolicies = ClientItemManager.GetItemsByType(ClientItemTypes.AgentPolicyId);

                Logger.Info($@"Local Security Agent processing {applicablePolicies.Count} applicable policies.");

                var agentConfigurationPolicies = new List<MacAgentConfigurationContract>();

                foreach (var clientItem in applicablePolicies.Values)
                {
                    Logger.Verbose($@"Local Security Agent applicable policy client item {clientItem.ItemId}");
                    try
                    {
                        // The serialization catch below handles a contract that cannot be read;
                        // items with other contract types are skipped without a log line.
                        if (clientItem.InnerContract is MacAgentConfigurationContract agentConfigurationPolicyContract)
                        {
                            Logger.Info(
                                $@"Local Security Agent adding agent configuration for client item {clientItem.ItemId} for processing.");
                            agentConfigurationPolicies.Add(agentConfigurationPolicyContract);
                        }
                    }
                    catch (Elderen.Serialization.DataContractSerializationException serializationException)
                    {
                        Logger.Exception(serializationException, TraceEventType.Warning,
                            $@"Error deserializing contract for client item {clientItem.ItemId}.");
                    }
                    catch(Exception ex)
                    {
                        Logger.Exception(ex, $@"Error processing policy '{clientItem.ItemId}'.");
                    }
                }

                ProcessConfigurationPolicies(agentConfigurationPolicies);
            }
            catch (Exception e)
            {
                Logger.Exception(e, @"Local Security Agent error refreshing applicable policies.");
            }

            Logger.Info(@"Local Security Agent is {0} for Secure Token support.", _serviceAccount.IsSupported ? "configured" : "not configured");
        }

        /// <summary>
        /// Only the first policy is used, so when there are several, the choice follows the
        /// collection's order. A null credential id list, or one whose first entry is empty, marks
        /// the account invalid. A credential that the platform does not return, or that fails local
        /// validation, is only logged and leaves Valid as it was.
        /// </summary>
        private void ProcessConfigurationPolicies(IEnumerable<MacAgentConfigurationContract> configPolicies)
        {
            var count = configPolicies.Count();
            var configPolicy = configPolicies.FirstOrDefault();
            if (count > 1)
            {
                Logger.Warning($@"There are multiple configuration policies, using '{configPolicy.Name}' ({configPolicy.ItemId}).");
            }

            if (configPolicy != null)
            {
                Logger.Info($@"Local Security Agent processing agent configuration policy '{configPolicy.Name}'.");

                // An empty list also lands here, since FirstOrDefault on an empty Guid sequence
                // returns Guid.Empty.
                if (configPolicy.AgentCredentialIds == null ||
                        Guid.Empty.Equals(configPolicy.AgentCredentialIds.FirstOrDefault()))
                {
                    Logger.Info($"Agent configuration policy '{configPolicy.Name}' has no valid agent credential Ids. " +
                                "Service Account is invalidated.");
                    _serviceAccount.Valid = false;
                    return;
                }

                Logger.Verbose("Local Security Agent processing agent credential Id...");

                try
                {
                    var credentialId = configPolicy.AgentCredentialIds.FirstOrDefault();

                    Logger.Verbose($@"Agent Credential Id '{credentialId}'");

                    var credential = ValidateCredentialAccount(credentialId, out var valid);
                    // A NotRegisteredException from validation falls through to the general catch
                    // below and also leaves Valid unchanged.
                    if (credential != null && valid)
                    {
                        // Success needs both a non-null account and Valid, which
                        // ProvisionServiceAccount sets from storing the new password.
                        if (ProvisionServiceAccount(credential) != null && _serviceAccount.Valid)
                        {
                            Logger.Info(@"Service account for Secure Token support provisioned and validated.");
                        }
                        else
                        {
                            Logger.Error(@"Failed to provision service account for Secure Token support.");
                        }
                    }
                    else
                    {
                        Logger.Error($@"Failed to validate service account for credential Id '{credentialId}'.");
                    }
                }
                catch (System.ServiceModel.CommunicationException e)
                {
                    Logger.Warning($@"Failed to get Secure Token Enabled Credential: {e.Message}");
                    // Keep system working even when the credential can't be pulled from the platform to the agent.
                    if (!_serviceAccount.Valid && _serviceAccount.Exists)
                    {
                        Logger.Warning("Marking existing service account for Secure Token support as valid.");
                        _serviceAccount.Valid = true;
                    }
                }
                catch (Exception e)
                {
                    Logger.Exception(e, "Error processing agent credential Id.");
                }
            }
            else
            {
                Logger.Warning(@"Local Security Agent found no agent configuration policies.");
            }
        }

        /// <summary>
        /// Returns the platform credential even when its password fails the local check, so callers
        /// must test valid as well as the result; valid stays false on every early exit. Throws
        /// NotRegisteredException when there is no PlatformId, and returns null when the platform
        /// has no credential for the id. The lookup itself is made with AgentState.Id.
        /// </summary>
        public Data.Contracts.Agent.Security.CredentialContract ValidateCredentialAccount(Guid credentialId, out bool valid)
        {
            valid = false;
            if (!AgentState.PlatformId.HasValue)
            {
                Logger.Error(@"Unable to validate credential account because agent is not registered.");
                throw new NotRegisteredException();
            }

            var registration = ServiceLocation.Resolve<IAgentRegistrationFactory>().Create();
            var credential = registration.GetCredential(credentialId, AgentState.Id);
            
            if (credential == null)
            {
                Logger.Info($"Credential contract '{credentialId}' returned no credential.");
                return null;
            }

            var localAccountManager = ServiceLocation.Resolve<MacLocalAccountManager>();
            // The password arrives encrypted and is decrypted with the agent certificate before
            // being checked against the credential's local user; an empty encrypted value is
            // passed as null.
            valid = localAccountManager.ValidateLocalUserPassword(System.Threading.CancellationToken.None, credential.UserName, GetCredentialAccountPassword(credential.PasswordBase64Cms));

            if (!valid)
            {
                Logger.Error($@"Secure Token Enabled Credential '{credential.UserName}' is not valid.");
            }

            return credential;
        }

        /// <summary>
        /// Ensures the service account exists, adds it to admin, sets two account attributes and
        /// replaces its password with a random one, using the validated credential's user and
        /// password to authorize the change. Returns null when creation cannot be confirmed or the
        /// new password cannot be stored. Group and password errors are not caught here.
        /// </summary>
        public ILocalAccount ProvisionServiceAccount(Data.Contracts.Agent.Security.CredentialContract credential)
        {
            var localAccountManager = ServiceLocation.Resolve<MacLocalAccountManager>();

            Logger.Info(@"Checking for initial existence of service account...");
            var localUserAccount = localAccountManager.GetLocalUserAccount(System.Threading.CancellationToken.None,
                _serviceAccount.Username);

            if (localUserAccount == null)
            {
                Logger.Info(@"Service account does not exist, creating...");

                localAccountManager.CreateNewLocalUser(System.Threading.CancellationToken.None,
                    _serviceAccount.Username, _serviceAccount.HomeDirectory);
                
                // Creation is confirmed by a second lookup; a still-missing account ends
                // provisioning with Valid untouched.
                localUserAccount = localAccountManager.GetLocalUserAccount(System.Threading.CancellationToken.None, 
                    _serviceAccount.Username);
                if (localUserAccount == null)
                {
                    Logger.Error($@"Failed to provision service account '{_serviceAccount.Username}' during validation.");
                    return null;
                }

                Logger.Info(@"Service account created, configuring...");
            }

            Logger.Info(@"Adding service account to admin group...");
            localAccountManager.AddLocalUserToGroup(System.Threading.CancellationToken.None, "admin", _serviceAccount.Username);

            // Attribute errors are swallowed with a warning, so a hidden flag or home directory
            // that cannot be set does not stop the password step.
            try
            {
                Logger.Info(@"Setting service account to be hidden...");
                localAccountManager.SetLocalUserAccountProperty(System.Threading.CancellationToken.None,
                    _serviceAccount.Username, "IsHidden", "1");

                Logger.Info($@"Setting service account home directory attribute to '{_serviceAccount.HomeDirectory}'...");
                localAccountManager.SetLocalUserAccountProperty(System.Threading.CancellationToken.None,
                    _serviceAccount.Username, "NFSHomeDirectory", _serviceAccount.HomeDirectory);
            }
            catch (Exception)
            {
                Logger.Warning(@"Non-critical error while provisioning service account.");
            }

            // A new password is generated on each provisioning, so every pass that reaches this
            // point rotates the account's password.
            var generatedPassword = PasswordGenerator.GenerateRandomPassword(14, true, true, true, true);

            localAccountManager.SetLocalUserAccountPassword(System.Threading.CancellationToken.None, 
                _serviceAccount.Username, generatedPassword, credential.UserName,
                GetCredentialAccountPassword(credential.PasswordBase64Cms));

            // By this point the local password has already been changed; Valid records only
            // whether it was also stored through the ServiceAccount.
            _serviceAccount.Valid = _serviceAccount.AddToClientItemDatabase(generatedPassword);
            if (!_serviceAccount.Valid)
            {
                Logger.Error(@"Failed to add service account client item.");
                return null;
            }

            return localUserAccount;
        }

        /// <summary>
        /// Returns null for null or empty input without touching the certificate. Otherwise it
        /// decrypts the base64 text with the agent certificate and converts the resulting
        /// SecureString to a plain string.
        /// </summary>
        private string GetCredentialAccountPassword(string passwordBase64)
        {
            if (string.IsNullOrEmpty(passwordBase64))
            {
                return null;
            }

            var agentCertificate = ServiceLocation.DefaultUnityContainer.Resolve<IAgentState>().AgentCertificates.Certificate;
            return Elderen.Security.Cryptography.RSA.Decrypt(agentCertificate, passwordBase64).ToUnsecureString();
        }
    }
}
