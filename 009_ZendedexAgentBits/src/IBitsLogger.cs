/*
 * Logging sink with verbose, info and exception levels; ConsoleLogger implements it.
 */
using System;

namespace Zendedex.Agent.Bits
{
    internal interface IBitsLogger
    {
        void WriteVerbose(string message);
        void WriteInfo(string message);
        void WriteException(string message, Exception ex);
    }
}
