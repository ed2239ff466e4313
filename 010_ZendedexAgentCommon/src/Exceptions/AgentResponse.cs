namespace Zendedex.Agent.Common.Exceptions
{
    /// <summary>An error the agent service's local web API answered with.</summary>
    public sealed class AgentResponse
    {
        public AgentResponse(string code, string message)
        {
            Code = code;
            Message = message;
        }

        public string Code { get; }

        public string Message { get; }
    }
}
