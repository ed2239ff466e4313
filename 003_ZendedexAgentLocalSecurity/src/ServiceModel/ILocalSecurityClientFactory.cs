/*
 * Produces local security service clients; RequestChangeAuthorization creates one on each call.
 */
namespace Zendedex.Agent.LocalSecurity.ServiceModel;

using Elderen.Data.Contracts.Agent.LocalSecurity.Services;

public interface ILocalSecurityClientFactory
{
    ILocalSecurity Create();
}
