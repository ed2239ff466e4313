/*
 * A local account that also holds its members as one string.
 */
namespace Zendedex.Agent.LocalSecurity.Accounts;

public interface ILocalGroupAccount : ILocalAccount
{
    string Members { get; set; }
}
