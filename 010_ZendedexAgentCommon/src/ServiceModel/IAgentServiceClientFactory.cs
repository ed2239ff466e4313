namespace Zendedex.Agent.Common.ServiceModel
{
    /// <summary>Makes a client of the running agent service's local web API that stands in for <typeparamref name="T"/>.</summary>
    public interface IAgentServiceClientFactory<T>
    {
        T CreateClient();
    }
}
