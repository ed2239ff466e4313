namespace Zendedex.Agent.Common.Service
{
    public interface IServiceControl
    {
        void Start();

        void Stop();
    }
}
