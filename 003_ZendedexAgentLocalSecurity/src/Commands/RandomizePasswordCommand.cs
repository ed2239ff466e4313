/*
 * Handles a client command that replaces a local user's password with a random one and reports the
 * outcome to the server as inventory. Execute reads the parameters and refuses the account named
 * by IServiceAccount. It then finds the account by relative id or by name, then generates the
 * password and web-encrypts it. If asked, it gets a change id from the server through
 * RequestChangeAuthorization. Finally it sets the password, reloads the account and hands it to
 * InventoryUpdatedUser. A failure in the authorization request or the password change is recorded
 * as an HRESULT in the inventory and does not stop the command.
 */
namespace Zendedex.Agent.LocalSecurity.Commands;

using System;
using System.Threading;
using Accounts;
using Elderen;
using Elderen.Diagnostics;
using Elderen.Parameters;
using Common;
using Common.Commands;
using Common.Events;
using Events;
using Security;
using Mac;
using ServiceModel;
using Unity;

/// <summary>
/// This command is executed by an agent to randomize local passwords.
/// </summary>
[ClientCommand("Set", "RandomizedPassword")]
public class RandomizePasswordCommand : BaseLocalSecurityInventoryCommand
{
    /// <summary>
    /// Passed to the base constructor as its data-loading identifier.
    /// </summary>
    private static readonly Guid LocalSecurityDataLoading
        = new Guid("FC807A1D-504D-4011-BFBF-5DA1B54FFAAE");

    /// <summary>
    /// Sent with the encrypted password when the server is asked for change authority.
    /// </summary>
    private static readonly Guid WebEncryptionProviderId
        = new Guid("6ce8cbd2-5f35-4f52-9b3f-cb5f1121fd0c");

    private readonly IAgentState _agentState;

    private readonly ILocalAccountManager _localAccountProvider;

    private readonly ILocalSecurityClientFactory _clientFactory;

    private readonly IWebEncryptor _webEncryptor;

    private readonly IServiceAccount _serviceAccount;

    /// <summary>
    /// Constructor that just uses default dependency resolution
    /// </summary>
    public RandomizePasswordCommand()
        : this(
            ServiceLocation.Resolve<IAgentState>(),
            ServiceLocation.Resolve<ILocalAccountManager>(),
            ServiceLocation.Resolve<ILocalSecurityEventSender>(),
            ServiceLocation.Resolve<ILocalSecurityClientFactory>(),
            ServiceLocation.Resolve<IWebEncryptor>(),
            ServiceLocation.Resolve<IServiceAccount>()
            )
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RandomizePasswordCommand" /> class.
    /// </summary>
    /// <param name="agentState">State of the agent.</param>
    /// <param name="localAccountProvider">The local account provider.</param>
    /// <param name="eventSender">The event sender.</param>
    /// <param name="clientFactory">The client factory.</param>
    /// <param name="webEncryptor">The web encryptor.</param>
    /// <param name="serviceAccount">The service account.</param>
    /// <exception cref="System.ArgumentNullException">
    /// agentState
    /// or
    /// localAccountProvider
    /// or
    /// clientFactory
    /// or
    /// webEncryptor
    /// or
    /// serviceAccount
    /// </exception>
    [InjectionConstructor]
    public RandomizePasswordCommand(
        IAgentState agentState,
        ILocalAccountManager localAccountProvider,
        ILocalSecurityEventSender eventSender,
        ILocalSecurityClientFactory clientFactory,
        IWebEncryptor webEncryptor,
        IServiceAccount serviceAccount)
        : base(eventSender, agentState, LocalSecurityDataLoading)
    {
        // eventSender is not checked here; it goes only to the base constructor.
        _agentState = agentState ?? throw new ArgumentNullException("agentState");
        _localAccountProvider = localAccountProvider ?? throw new ArgumentNullException("localAccountProvider");
        _clientFactory = clientFactory ?? throw new ArgumentNullException("clientFactory");
        _webEncryptor = webEncryptor ?? throw new ArgumentNullException("webEncryptor");
        _serviceAccount = serviceAccount ?? throw new ArgumentNullException("serviceAccount");
    }

    /// <summary>
    /// Randomizes the password of a local user account and reports the change as inventory.
    /// </summary>
    /// <param name="inputParameters">The input parameters.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    protected override bool Execute(ParameterValueCollection inputParameters, CancellationToken cancellationToken)
    {
        // The value may arrive as int or long, so the long form is narrowed with a cast when the
        // int lookup fails. A relativeId of 0 is treated below as absent, and the name is used
        // instead.
        if (!inputParameters.TryGetParameterValue("RelativeId", out int relativeId)
            && inputParameters.TryGetParameterValue("RelativeId", out long rid64))
        {
            relativeId = (int)rid64;
        }

        // Read the same way as RelativeId. Lengths below 1 are rejected further down, so the later
        // uint cast never sees a negative value.
        if (!inputParameters.TryGetParameterValue("PasswordLength", out int passwordLength)
            && inputParameters.TryGetParameterValue("PasswordLength", out long passwordLength64))
        {
            passwordLength = (int)passwordLength64;
        }

        // AccountName is optional when RelativeId is non-zero. In that case it is used only for
        // logging and for the service-account check.
        inputParameters.TryGetParameterValue("AccountName", out string accountName);
        inputParameters.TryGetParameterValue("RequireChangeAuthorization", out bool requestChangeAuthorization);
        inputParameters.TryGetParameterValue("UseLowerCase", out bool useLowerCase);
        inputParameters.TryGetParameterValue("UseUpperCase", out bool useUpperCase);
        inputParameters.TryGetParameterValue("UseSymbols", out bool useSymbols);
        inputParameters.TryGetParameterValue("UseNumbers", out bool useNumbers);

        // At least one identifier is needed. For example, RelativeId 0 with a blank name throws,
        // while RelativeId 1001 with no name goes on.
        if (relativeId == 0 && string.IsNullOrWhiteSpace(accountName))
        {
            throw new ArgumentNullException("accountName");
        }

        if (passwordLength < 1)
        {
            throw new ArgumentOutOfRangeException("passwordLength");
        }

        // check if the service account is being randomized
        if (string.Equals(accountName, _serviceAccount.Username, StringComparison.OrdinalIgnoreCase)
            || relativeId != 0 && string.Equals(_localAccountProvider.GetLocalUserAccountByRid(cancellationToken, relativeId)?.AccountName, _serviceAccount.Username, StringComparison.OrdinalIgnoreCase))
        {
            // The name comparison ignores case. For an id, the account is looked up first, so an
            // id that resolves to the service account is blocked as well. The command returns
            // false instead of throwing.
            Logger.Info($"Attempt to randomize password for well-known service account '{_serviceAccount.Username}' not allowed.");
            return false;
        }

        Logger.Info($"Randomizing password for account '{accountName}' ({relativeId}).");
        Logger.Verbose($"Relative Id: {relativeId}, Account Name: {accountName}, Password Length: {passwordLength}, Require Change Authorization: {requestChangeAuthorization}, Use Lower Case: {useLowerCase}, Use Upper Case: {useUpperCase}, Use Symbols: {useSymbols}, Use Numbers: {useNumbers}.");

        // find the account/SID
        ILocalUserAccount localAccount = relativeId == 0
            ? _localAccountProvider.GetLocalUserAccount(cancellationToken, accountName)
            : _localAccountProvider.GetLocalUserAccountByRid(cancellationToken, relativeId);

        // The lookup above uses the relative id whenever it is non-zero, even if a name is also
        // given. A null result means no local user matched, and nothing has been changed yet.
        if (localAccount == null)
        {
            Logger.Error($"Specified user '{accountName}' ({relativeId}) isn't a valid local user account.");
            return false;
        }

        // Randomize password
        string password = PasswordGenerator.GenerateRandomPassword((uint)passwordLength, useUpperCase, useLowerCase, useNumbers, useSymbols);
        // Only this encrypted form is sent for authorization and reported in inventory.
        string encryptedPassword = _webEncryptor.Encrypt(password);

        // Check if authority to change requestChangeAuthorization
        uint hresult = 0;
        // Stays null when no authorization was requested or the request failed, and is reported as
        // null.
        Guid? passwordChangeId = null;

        try
        {
            // The request needs the found account to carry a relative id. Because the request and
            // the password change share one try block, a failed request skips the change.
            if (requestChangeAuthorization)
            {
                Logger.Verbose("Requesting change authorization.");
                passwordChangeId = RequestChangeAuthorization(
                    localAccount.RelativeId.Value,
                    encryptedPassword,
                    _agentState.Id
                );
            }
            else
            {
                Logger.Verbose("Not requesting change authorization.");
            }

            // Change the password
            Logger.Verbose($"Changing password for '{localAccount.AccountName}'.");
            // Runs only after any requested authorization has succeeded.
            _localAccountProvider.SetLocalUserAccountPassword(cancellationToken, localAccount.AccountName, password);
        }
        catch (Exception exception)
        {
            // Failures from either the authorization request or the password change end up here.
            // Their HResult is kept for the inventory report, and Execute still returns true.
            Logger.Warning($"Exception caught trying to request change authorization: {exception}.");
            hresult = (uint)exception.HResult;
        }

        // Re-load changed account info
        ILocalUserAccount changed = _localAccountProvider.GetLocalUserAccount(cancellationToken, localAccount.AccountName);

        // Update the server
        InventoryUpdatedUser(changed, encryptedPassword, hresult, passwordChangeId, _agentState.Id);

        // Done
        return true;
    }

    /// <summary>
    /// Creates a new server client on each call and asks it for a password change id for this agent
    /// and relative id, passing along the encrypted password and WebEncryptionProviderId. Errors
    /// are logged and rethrown so Execute records their HResult.
    /// </summary>
    private Guid RequestChangeAuthorization(int relativeId, string encryptedDataBase64, Guid agentId)
    {
        try
        {
            Logger.Info("Change authorization was requested.");

            var client = _clientFactory.Create();
            Guid passwordChangeId = client.RequestPasswordChangeAuthority2(
                agentId,
                relativeId,
                encryptedDataBase64,
                WebEncryptionProviderId
            );

            Logger.Info($"Received change request: {passwordChangeId}.");
            return passwordChangeId;
        }
        catch (Exception exception)
        {
            Logger.Error($"Error contacting server for password change request: {exception}");
            // A bare rethrow keeps the original exception object, with its HResult and stack
            // trace, for the caller.
            throw;
        }
    }

    /// <summary>
    /// Builds the base class's inventory entry for the reloaded account, adds a password-change
    /// record dated by its LastPasswordChange, then links the user to this agent. accountDetails
    /// must be non-null and LastPasswordChange must have a value, because .Value is read directly.
    /// </summary>
    private void InventoryUpdatedUser(ILocalUserAccount accountDetails, string encryptedPassword, uint hresult, Guid? passwordChangeId, Guid agentId)
    {
        var inventory = InventoryLocalUser(accountDetails);

        inventory.AddPasswordChange(
            accountDetails.LastPasswordChange.Value,
            encryptedPassword,
            hresult,
            passwordChangeId,
            agentId
        );

        inventory.AddLocalComputerAssociationToUser(agentId);
    }
}
