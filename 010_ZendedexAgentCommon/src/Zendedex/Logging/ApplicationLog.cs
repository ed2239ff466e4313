/*
 * Implements IApplicationLog by passing each call unchanged to the static Logger, so code given an
 * IApplicationLog writes to the process log.
 */
using System;
using System.Diagnostics;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Logging
{
    /// <summary>The <see cref="IApplicationLog"/> of the service: the process <see cref="Logger"/>.</summary>
    [Export(typeof(IApplicationLog))]
    public sealed class ApplicationLog : IApplicationLog
    {
        public void Verbose(string message) => Logger.Verbose(message);

        public void Info(string message) => Logger.Info(message);

        public void Warning(string message) => Logger.Warning(message);

        public void Error(string message) => Logger.Error(message);

        public void Exception(Exception exception, string message) => Logger.Exception(exception, message);

        /// <summary>
        /// The caller's event type is passed through, so a caller chooses the level at which an
        /// exception is logged.
        /// </summary>
        public void Exception(Exception exception, TraceEventType eventType, string message) => Logger.Exception(exception, eventType, message);
    }
}
