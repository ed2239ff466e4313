// Stand-in for pwsh, for local runs and tests: runs a PowerShell command line in PowerShell hosted
// through Microsoft.PowerShell.SDK, in a folder where the agent's assemblies are installed (so a
// module such as Zendedex.Agent.DirectoryServices.dll finds the agent's settings and state as the
// service has them). Prints the output and the error, warning and information records; exits 1
// when the command had errors.
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Zendedex.Stubs.PowerShellHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || !string.Equals(args[0], "-Command", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("Usage: PowerShellHost -Command \"<PowerShell command line>\"");
                return 2;
            }
            return Run(args[1]);
        }

        /// <summary>Runs <paramref name="command"/> in a new runspace; 0 when it had no errors.</summary>
        public static int Run(string command)
        {
            using var powerShell = PowerShell.Create(InitialSessionState.CreateDefault2());
            powerShell.AddScript(command);
            bool failed = false;
            try
            {
                foreach (PSObject result in powerShell.Invoke())
                    Console.WriteLine(result);
            }
            catch (RuntimeException ex)
            {
                Console.Error.WriteLine(ex.ErrorRecord?.ToString() ?? ex.Message);
                failed = true;
            }
            foreach (InformationRecord information in powerShell.Streams.Information)
                Console.WriteLine(information);
            foreach (WarningRecord warning in powerShell.Streams.Warning)
                Console.WriteLine("WARNING: " + warning.Message);
            foreach (ErrorRecord error in powerShell.Streams.Error)
            {
                Console.Error.WriteLine(error);
                for (Exception inner = error.Exception?.InnerException; inner != null; inner = inner.InnerException)
                    Console.Error.WriteLine("  " + inner.GetType().Name + ": " + inner.Message);
            }
            return failed || powerShell.HadErrors ? 1 : 0;
        }
    }
}
