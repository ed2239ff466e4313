using Elderen.Diagnostics;

namespace Zendedex.Agent.Bits
{
    /// <summary>
    /// Use to adapt the Elderen logger to the BitsLogger.
    /// </summary>
    internal class BitsAgentLoggerAdapter : IBitsLogger
    {
        public void WriteVerbose(string message)
        {
            Logger.Verbose(message);
        }

        public void WriteInfo(string message)
        {
            Logger.Info(message);
        }

        public void WriteException(string message, System.Exception exception)
        {
            Logger.Exception(exception, message);
        }
    }
}
