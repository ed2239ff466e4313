/*
 * Logging interface with four message levels and two exception overloads, one taking an explicit
 * TraceEventType.
 */
using System;
using System.Diagnostics;

namespace Zendedex.Logging
{
    public interface IApplicationLog
    {
        void Verbose(string message);

        void Info(string message);

        void Warning(string message);

        void Error(string message);

        void Exception(Exception exception, string message);

        void Exception(Exception exception, TraceEventType eventType, string message);
    }
}
