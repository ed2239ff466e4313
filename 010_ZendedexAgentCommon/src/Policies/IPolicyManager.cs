/*
 * Empty marker contract that declares no members.
 */
namespace Zendedex.Agent.Common.Policies
{
    public interface IPolicyManager
    {
    }
}
