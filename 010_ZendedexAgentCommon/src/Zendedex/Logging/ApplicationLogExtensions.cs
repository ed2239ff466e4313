/*
 * Maps a TraceEventType onto the four levels of IApplicationLog, so code holding a trace event
 * type can log through it.
 */
using System.Diagnostics;

namespace Zendedex.Logging
{
    public static class ApplicationLogExtensions
    {
        /// <summary>Writes <paramref name="message"/> at the level of <paramref name="eventType"/> (critical as error, anything below information as verbose).</summary>
        public static void Log(this IApplicationLog log, TraceEventType eventType, string message)
        {
            switch (eventType)
            {
                // Critical has no level of its own, so it falls through to Error.
                case TraceEventType.Critical:
                case TraceEventType.Error:
                    log.Error(message);
                    break;
                case TraceEventType.Warning:
                    log.Warning(message);
                    break;
                case TraceEventType.Information:
                    log.Info(message);
                    break;
                // Verbose, Start, Stop, Suspend, Resume, Transfer and any undefined value end up
                // here.
                default:
                    log.Verbose(message);
                    break;
            }
        }
    }
}
