/*
 * Plain settable record of one service's identifying and process details plus an associated local
 * user account, with no logic.
 */
namespace Zendedex.Agent.LocalSecurity.Services
{
    using Zendedex.Agent.LocalSecurity.Accounts;

    public sealed class ServiceDetail
    {
        public string Name { get; set; }
        public string SpawnType { get; set; }
        public string Program { get; set; }
        public uint Pid { get; set; }
        public ILocalUserAccount ServiceUser { get; set; }
    }
}
