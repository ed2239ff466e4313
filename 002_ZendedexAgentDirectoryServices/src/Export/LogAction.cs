/*
 * Adapts an IApplicationLog to the directory-services LogDelegate. The returned delegate closes
 * over the log and passes each call on at its severity: calls with an exception go to Exception,
 * all others go to Log.
 */
using System;
using System.Diagnostics;
using Zendedex.Logging;

namespace Zendedex.Agent.DirectoryServices.Export
{
    public static class LogAction
    {
        private static void LogActionImpl(TraceEventType severity, string message, Exception ex, IApplicationLog inner)
        {
            if (ex != null)
            {
                inner.Exception(ex, severity, message);
                return;
            }
            inner.Log(severity, message);
        }

        public static Zendedex.DirectoryServices.Logging.LogDelegate GetLogAction(IApplicationLog log)
        {
            return (s, m, x) => LogActionImpl(s, m, x, log);
        }
    }
}
