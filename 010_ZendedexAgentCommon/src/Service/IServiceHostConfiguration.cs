/*
 * Plain class holding a private read-only InstallPath and no other behaviour.
 */
namespace Zendedex.Agent.Common.Service
{
    public class IServiceHostConfiguration
    {
        private string InstallPath { get; }

        public IServiceHostConfiguration()
        {
        }
    }
}
