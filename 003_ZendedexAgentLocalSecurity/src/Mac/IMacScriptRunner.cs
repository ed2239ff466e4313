namespace Zendedex.Agent.LocalSecurity.Mac
{
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Interface implemented by an object that executes scripts on a Linux/Mac system
    /// to retrieve local security information.
    /// </summary>
    public interface IMacScriptRunner
    {
        /// <summary>
        /// Validates the local user password.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="accountName">Name of the account.</param>
        /// <param name="password">The password.</param>
        /// <returns>Returns true if input credentials are valid, otherwise false</returns>
        bool ValidateLocalUserPassword(CancellationToken cancellationToken, string accountName, string password);

        /// <summary>
        /// Fetches the user list.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        string FetchUserList(CancellationToken cancellationToken);

        /// <summary>
        /// Fetches the group list.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        string FetchGroupList(CancellationToken cancellationToken);

        /// <summary>
        /// Fetches the user.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="userName">Name of the user.</param>
        /// <returns></returns>
        string FetchUser(CancellationToken cancellationToken, string userName);

        /// <summary>
        /// Fetches the user name by id.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="uid">The uid.</param>
        /// <returns></returns>
        string FetchUserNameById(CancellationToken cancellationToken, int uid);

        /// <summary>
        /// Fetches the group.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="groupName">Name of the group.</param>
        /// <returns></returns>
        string FetchGroup(CancellationToken cancellationToken, string groupName);

        /// <summary>
        /// Gets the local security identifier for user.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="userName">Name of the user.</param>
        /// <returns></returns>
        string GetSidForUser(CancellationToken cancellationToken, string userName);

        /// <summary>
        /// Gets the local security identifier for user by id.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="userId">The user id.</param>
        /// <returns></returns>
        string GetSidForUserById(CancellationToken cancellationToken, int userId);

        /// <summary>
        /// Gets the local security identifier for group.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="groupName">Name of the group.</param>
        /// <returns></returns>
        string GetSidForGroup(CancellationToken cancellationToken, string groupName);

        /// <summary>
        /// Gets the local security identifier for group by id.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="groupId">The group id.</param>
        /// <returns></returns>
        string GetSidForGroupById(CancellationToken cancellationToken, int groupId);

        /// <summary>
        /// Gets the id for user by sid.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="userSid">The user sid.</param>
        /// <returns>User Id</returns>
        int? GetIdForUserBySid(CancellationToken cancellationToken, string userSid);

        /// <summary>
        /// Gets the id for group by sid.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="groupSid">The group sid.</param>
        /// <returns>Group Id</returns>
        int? GetIdForGroupBySid(CancellationToken cancellationToken, string groupSid);

        /// <summary>
        /// Gets the global password policy.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        IDictionary<string, string> GetGlobalPasswordPolicy(CancellationToken cancellationToken);

        /// <summary>
        /// Gets the effective password policy for user.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="userName">Name of the user.</param>
        /// <returns></returns>
        IDictionary<string, string> GetEffectivePasswordPolicyForUser(CancellationToken cancellationToken, string userName);

        /// <summary>
        /// Fetches the service list.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        string FetchServiceList(CancellationToken cancellationToken);

        /// <summary>
        /// Fetches the complete service state.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        string FetchCompleteServiceState(CancellationToken cancellationToken);

        /// <summary>
        /// Fetches the running processes.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        string FetchRunningProcesses(CancellationToken cancellationToken);

        /// <summary>
        /// Creates the new local user.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="accountName">Name of the account.</param>
        /// <param name="homePath">The home path.</param>
        void CreateNewLocalUser(CancellationToken cancellationToken, string accountName, string homePath);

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
        /// Sets the local user account property.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="accountName">Name of the account.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="propertyValue">The property value.</param>
        void SetLocalUserAccountProperty(CancellationToken cancellationToken, string accountName, string propertyName, string propertyValue);

        /// <summary>
        /// Sets the local user account password.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="accountName">Name of the account.</param>
        /// <param name="newPassword">The new password.</param>
        /// <param name="adminUser">The admin user.</param>
        /// <param name="adminPassword">The admin password.</param>
        void SetLocalUserAccountPassword(CancellationToken cancellationToken, string accountName, string newPassword, string adminUser, string adminPassword);

        /// <summary>
        /// Sets the local user account password.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="accountName">Name of the account.</param>
        /// <param name="newPassword">The new password.</param>
        void SetLocalUserAccountPassword(CancellationToken cancellationToken, string accountName, string newPassword);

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
    }
}
