namespace Zendedex.Agent.LocalSecurity.Accounts;

using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Reads and changes local users, groups and password policy. Every call takes a cancellation token
/// as its first argument. Users can be found by name or by relative id. Changes such as password,
/// id, full name, group membership, and enabling or disabling are all addressed by account name.
/// RandomizePasswordCommand relies on GetLocalUserAccount and GetLocalUserAccountByRid returning
/// null for an unknown account, because it treats null as "not a valid local user".
/// </summary>
public interface ILocalAccountManager
{
    /// <summary>
    /// Gets the local user account.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="accountName">Name of the account.</param>
    /// <returns></returns>
    ILocalUserAccount GetLocalUserAccount(CancellationToken cancellationToken, string accountName);

    /// <summary>
    /// Gets the local user account by id.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="rid">The rid.</param>
    /// <returns></returns>
    ILocalUserAccount GetLocalUserAccountByRid(CancellationToken cancellationToken, int rid);

    /// <summary>
    /// Gets the user accounts.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns></returns>
    IEnumerable<ILocalUserAccount> GetUserAccounts(CancellationToken cancellationToken);

    /// <summary>
    /// Gets the local group account.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="accountName">Name of the account.</param>
    /// <returns></returns>
    ILocalGroupAccount GetLocalGroupAccount(CancellationToken cancellationToken, string accountName);

    /// <summary>
    /// Gets the group accounts.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns></returns>
    IEnumerable<ILocalGroupAccount> GetGroupAccounts(CancellationToken cancellationToken);

    /// <summary>
    /// Gets the global password policy.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns></returns>
    GlobalPasswordPolicy GetGlobalPasswordPolicy(CancellationToken cancellationToken);

    /// <summary>
    /// Creates the new local user.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="accountName">Name of the account.</param>
    /// <param name="homePath">The home path.</param>
    void CreateNewLocalUser(CancellationToken cancellationToken, string accountName, string homePath);

    /// <summary>
    /// Sets the local user account id.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="accountName">Name of the account.</param>
    /// <param name="id">The new id.</param>
    void SetLocalUserAccountId(CancellationToken cancellationToken, string accountName, int id);

    /// <summary>
    /// Sets the name of the local user account full.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="accountName">Name of the account.</param>
    /// <param name="realName">The new real name.</param>
    void SetLocalUserAccountFullName(CancellationToken cancellationToken, string accountName, string realName);

    /// <summary>
    /// Sets the local user account password.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="accountName">Name of the account.</param>
    /// <param name="newPassword">The new password.</param>
    void SetLocalUserAccountPassword(CancellationToken cancellationToken, string accountName, string newPassword);

    /// <summary>
    /// Creates the new local group.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="groupName">Name of the group.</param>
    void CreateNewLocalGroup(CancellationToken cancellationToken, string groupName);

    /// <summary>
    /// Adds the local user to group.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="groupName">Name of the group.</param>
    /// <param name="memberUserName">Name of the member user.</param>
    void AddLocalUserToGroup(CancellationToken cancellationToken, string groupName, string memberUserName);

    /// <summary>
    /// Removes the local user from group.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="groupName">Name of the group.</param>
    /// <param name="memberUserName">Name of the member user.</param>
    void RemoveLocalUserFromGroup(CancellationToken cancellationToken, string groupName, string memberUserName);

    /// <summary>
    /// Enables the local user account.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="accountName">Name of the account.</param>
    void EnableLocalUserAccount(CancellationToken cancellationToken, string accountName);

    /// <summary>
    /// Disables the local user account.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="accountName">Name of the account.</param>
    void DisableLocalUserAccount(CancellationToken cancellationToken, string accountName);


    /// <summary>
    /// Attempts to validate a password against the local user account.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="accountName">The local account name.</param>
    /// <param name="password">The password to validate.</param>
    /// <returns><c>True</c> if the password is valid, otherwise <c>False</c>.</returns>
    bool ValidateLocalUserPassword(CancellationToken cancellationToken, string accountName, string password);
}
