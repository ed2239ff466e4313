namespace Zendedex.Agent.Common
{
}
