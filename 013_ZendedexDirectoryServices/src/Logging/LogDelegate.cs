/*
 * A logging callback takes a trace severity, a message and an optional exception that defaults to
 * null.
 */
using System;
using System.Diagnostics;

namespace Zendedex.DirectoryServices.Logging
{
    public delegate void LogDelegate(TraceEventType severity,
        string message,
        Exception ex = null);
}
