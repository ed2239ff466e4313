/*
 * Runs the agent as a single-instance console process. It takes a file lock, initializes the agent
 * environment, resolves and starts the agent service from the Unity container, then blocks the
 * main thread until Ctrl+C, SIGTERM or default-context unloading asks it to stop. Two events
 * coordinate shutdown: unloadingStarted releases the main thread, which stops the service, pauses
 * and then sets unloadingEnded so that waiting handlers can return.
 */
using Elderen;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.Service;
using Unity;

namespace Zendedex.Agent.Service
{
    public class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                // The lock file has a fixed absolute path, so every process checks the same file.
                // The lock is disposed when the block exits, whether Main returns or throws.
                using (InstanceLock instanceLock = new InstanceLock(new FileInfo(Path.Combine("/Library/Application Support/Zendedex/Agent", ".lock"))))
                {
                    // If another instance holds the lock, nothing is initialized and Main only
                    // reports it.
                    if (instanceLock.IsLocked)
                    {
                        try
                        {                            
                            AgentEnvironment.Initialize(false, "agent");

                            try
                            {
                                var agentService = ServiceLocation.DefaultUnityContainer.Resolve<IAgentService>();

                                // Prevent the main thread from exiting until Ctrl+C is pressed.
                                var unloadingStarted = new System.Threading.ManualResetEventSlim();
                                // Only the main thread sets this, after Stop returns; the handlers
                                // wait on it so they cannot return while the service is still
                                // stopping.
                                var unloadingEnded = new System.Threading.ManualResetEventSlim();

                                AssemblyLoadContext currentContext = AssemblyLoadContext.Default;

                                Console.CancelKeyPress += (s, e) =>
                                {
                                    Console.WriteLine("\r\nSIGINT received.");
                                    // Cancelling stops the runtime from ending the process at
                                    // once, which lets the finally block below stop the service.
                                    e.Cancel = true;
                                    unloadingStarted.Set();
                                    unloadingEnded.Wait();
                                };

                                // Waiting here holds back process exit until the main thread has
                                // finished stopping the service.
                                currentContext.Unloading += (ctx) =>
                                {
                                    Console.WriteLine("Unloading fired");
                                    unloadingStarted.Set();
                                    Console.WriteLine("Waiting for completion");
                                    unloadingEnded.Wait();
                                };

                                // SIGTERM (what launchd stops a daemon with) raises no Unloading on this
                                // runtime, so it is handled here like Ctrl+C.
                                using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; unloadingStarted.Set(); });

                                // Started only after all stop handlers are registered, so a signal
                                // that arrives during Start still sets unloadingStarted.
                                agentService.Start();

                                try
                                {
                                    Console.WriteLine("Press CTRL+C to stop...");
                                    unloadingStarted.Wait();
                                } 
                                finally
                                {
                                    // Runs once the wait returns or throws, so a started service
                                    // is stopped before the handlers are released.
                                    agentService.Stop();

                                    Console.WriteLine("Gracefully shutting down.");

                                    System.Threading.Thread.Sleep(1000);

                                    // Without this, the Ctrl+C and Unloading handlers would block
                                    // forever.
                                    unloadingEnded.Set();
                                }
                            }
                            catch (Exception ex)
                            {
                                 // Failures while resolving or starting the service are logged,
                                 // not rethrown, and Shutdown below still runs.
                                 Elderen.Diagnostics.Logger.Exception(ex, "Unexpected error during initialization.");
                            }
                        }
                        finally
                        {
                            AgentEnvironment.Shutdown();
                        }
                    }
                    else
                    {
                        Console.WriteLine("There is already an instance running.");
                    }
                }
            }
            catch(Exception ex)
            {
                // Catches failures from the lock, from AgentEnvironment.Initialize or Shutdown,
                // and from the logger itself.
                Console.WriteLine("Error starting agent service: {0}", ex);
            }
        }
    }
}
