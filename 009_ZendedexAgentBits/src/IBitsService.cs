/*
 * Upload service operations called by Program and the client commands.
 */
namespace Zendedex.Agent.Bits
{
    internal interface IBitsService
    {
        void CleanupSuccessfulUploads();
        void Start();
        void Stop();
        void RetryErrors();
    }
}
