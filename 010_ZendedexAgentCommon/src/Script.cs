/*
 * Runs a bash script by piping its text to /bin/bash on standard input and passing each output and
 * error line to optional callbacks. RunAsync starts the process and hands it to the caller, while
 * Run adds a polling wait, a timeout that kills the process tree, and cancellation.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Zendedex.Agent.Common
{
    public static class Script
    {
        /// <summary>
        /// Returns true when the script exits within timeoutMs and false when it is killed at the
        /// timeout. For timeoutMs 250 it waits about 100, 100 and 50 ms, and then the remaining
        /// time reaches 0 and the process is killed.
        /// </summary>
        public static bool Run(string scriptBody, int timeoutMs, CancellationToken cancellationToken,
            Action<string> onOutput = null, Action<string> onError = null)
        {
            var hasExited = false;
            using (var process = RunAsync(scriptBody, onOutput, onError))
            {
                var stopWatch = Stopwatch.StartNew();
                while (true)
                {
                    //because process.WaitForExit() has issues with capturing console output - the workaround is to wait x milliseconds, then check if script did not complete
                    var elapsed = (int) stopWatch.ElapsedMilliseconds;
                    var remainingTimeoutMs = Math.Max(0, timeoutMs - elapsed);
                    if (process.WaitForExit(Math.Min(100, remainingTimeoutMs)))
                    {
                        //needed to stabilize the exit code
                        process.WaitForExit();
                        hasExited = true;
                        break;
                    }

                    if (remainingTimeoutMs == 0)
                    {
                        hasExited = false;
                        process.Kill(true);
                        break;
                    }

                    // Cancellation is only noticed between waits, so it can lag by up to 100 ms.
                    // The kill comes before the throw so the script does not outlive the call.
                    if (cancellationToken.IsCancellationRequested) process.Kill(true);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            return hasExited;
        }

        /// <summary>
        /// Handlers are attached before the asynchronous reads begin. Callbacks receive null Data
        /// when a stream ends, and the caller owns the returned process.
        /// </summary>
        public static Process RunAsync(string scriptBody,
            Action<string> onOutput = null, Action<string> onError = null)
        {
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = "/bin/bash",
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });

            process.ErrorDataReceived += (sender, e) =>
            {
                onError?.Invoke(e.Data);
            };
            process.OutputDataReceived += (sender, e) =>
            {
                onOutput?.Invoke(e.Data);
            };

            process.BeginErrorReadLine();
            process.BeginOutputReadLine();

            // Disposing the writer closes stdin, which gives bash end of input, so it runs the
            // script and exits.
            using (var standardInput = process.StandardInput)
            {
                standardInput.Write(scriptBody);
            }

            return process;
        }
    }
}
