/*
 * An empty interface, with no members for an implementer to write.
 */
namespace Zendedex.Agent.Common.Service
{
    public interface IServiceControl
    {
    }
}
