/*
 * Supplies a sequence of service details; a cancellation token is passed in.
 */
namespace Zendedex.Agent.LocalSecurity.Services
{
    using System.Collections.Generic;
    using System.Threading;

    public interface IServiceDetailProvider
    {
        IEnumerable<ServiceDetail> GetServices(CancellationToken token);
    }
}
