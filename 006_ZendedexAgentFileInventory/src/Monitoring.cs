/*
 * Runs an action or function, then logs the elapsed milliseconds at verbose level. The log sits in
 * finally, so the time is recorded even when the call throws, and the exception still reaches the
 * caller.
 */
using System;
using System.Diagnostics;
using Elderen.Diagnostics;

namespace Zendedex.Agent.FileInventory
{
    namespace Utility
    {
        internal static class Monitoring
        {
            public static void LogActionTimeInMilliseconds(string message, Action action)
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                try
                {
                    action();
                }
                finally
                {
                    Logger.Verbose($"{message} took {stopWatch.ElapsedMilliseconds} millseconds.");
                }
            }

            public static T LogFunctionTimeInMilliseconds<T>(string message, Func<T> function)
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                var result = default(T);
                try
                {
                    result = function();
                    return result;
                }
                finally
                {
                    // If function threw, result is still default(T), so the log shows that
                    // default: 0 for an int, or empty for a null reference.
                    Logger.Verbose($"{message} took {stopWatch.ElapsedMilliseconds} milliseconds and returned '{result}'.");
                }
            }
        }
    }
}
