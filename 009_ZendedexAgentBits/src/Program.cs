/*
 * Runs the upload service as a console process. It reads four command-line arguments into a
 * configuration, builds the factory, HTTP layer and console logger, and hands them to
 * BitsService.Create. It then starts the service and keeps the main thread alive. Stop runs in a
 * finally block, and any exception that escapes setup or the loop is written to the console
 * logger, not rethrown.
 */
using System;
using System.Threading;

using Elderen.Parameters;
using Elderen;

namespace Zendedex.Agent.Bits
{
    class Program
    {
        /// <summary>
        /// Entry point for the standalone Bits service.
        /// </summary>
        /// <param name="args">
        /// Must have: &lt;Base path of files to upload&gt; &lt;BITS Server URL&gt; &lt;Max fragment size&gt; &lt;Max wait time for exclusive file access "SLA"&gt;.
        /// </param>
        public static void Main
        (
            String[] args
        )
        {
            // Created before the try so the catch below can still log when setup fails.
            IBitsLogger logger = new ConsoleLogger();

            try
            {
                IBitsFileUploaderFactory fileUploaderFactory = new BitsFileUploaderFactory();
                IBitsHttpCommunication httpCommunication = new BitsHttpCommunication();

                // With fewer than four arguments only the usage text prints and Main returns
                // without building a service; extra arguments are ignored.
                if (args.Length < 4)
                {
                    Console.WriteLine("Usage: BitsUploadService <directory> <server-url> <max-fragment-size> <max-wait-for-exclusive-file-access>");
                    Console.WriteLine("\tdirectory: The directory for this service to monitor for files to upload. (Requires read/write access.)");
                    Console.WriteLine("\tserver-url: The url to the BITS server to send files to.");
                    Console.WriteLine("\tmax-fragment-size: The maximum size, in bytes, to send in a single BITS request.");
                    Console.WriteLine("\tmax-wait-for-exclusive-file-access: The maximum number of seconds to wait for exclusive access to a file before aborting its upload.");
                    return;
                }

                // UInt32.Parse throws on non-numeric, negative or too-large text such as "-1" or
                // "5000000000", and that exception lands in the outer catch.
                IBitsClientConfiguration configuration = new BitsClientConfiguration
                {
                    BaseBitsMonitoringDirectory = args[0],
                    ServerUrl = args[1],
                    MaximumFragmentSize = UInt32.Parse(args[2]),
                    SecondsToWaitForExclusiveFileAccess = UInt32.Parse(args[3])
                };

                logger.WriteInfo("BitsUploadService running with the following options:");
                logger.WriteInfo("\tdirectory: " + configuration.BaseBitsMonitoringDirectory);
                logger.WriteInfo("\tserver-url: " + configuration.ServerUrl);
                logger.WriteInfo($"\tmax-fragment-size : {configuration.MaximumFragmentSize}");
                logger.WriteInfo($"\tmax-wait-for-exclusive-file-access: {configuration.SecondsToWaitForExclusiveFileAccess}");

                IBitsService service = BitsService.Create(fileUploaderFactory, configuration, httpCommunication, logger);
                try
                {
                    service.Start();
                    // The loop never exits on its own, so the process runs until it is killed or
                    // Sleep throws; Stop in the finally runs only when an exception leaves this
                    // block.
                    while (true)
                    {
                        Thread.Sleep(100);
                    }
                }
                finally
                {
                    service.Stop();
                }

            }
            catch (Exception ex)
            {
                logger.WriteException("!! EXCEPTION IN MAIN", ex);
            }
        }
    }

    /// <summary>
    /// Sends all three log levels to standard output; an exception is written as its message line
    /// followed by ex.ToString().
    /// </summary>
    class ConsoleLogger : IBitsLogger
    {
        public void WriteInfo(string message)
        {
            Console.WriteLine(message);
        }

        public void WriteException(string message, Exception ex)
        {
            WriteInfo(message);
            WriteInfo(ex.ToString());
        }

        public void WriteVerbose(string message)
        {
            this.WriteInfo(message);
        }
    }
}
