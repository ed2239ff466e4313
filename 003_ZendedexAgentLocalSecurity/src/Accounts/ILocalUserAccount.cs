namespace Zendedex.Agent.LocalSecurity.Accounts;

/// <summary>
/// A local user account.
/// </summary>
public interface ILocalUserAccount : ILocalAccount
{
}
