using Elderen.Diagnostics;
using System;
using System.Management.Automation;

namespace Zendedex.Agent.DirectoryServices.Automation
{
    /// <summary>
    /// Provides access to commonly used session state variables defined by the
    /// PowerShell Plugin when executing Directory Services Agent powershell scripts.
    /// </summary>
    public class BaseDirectoryServicesAgentPSCmdlet : PSCmdlet
    {
        /// <summary>
        /// Session variable name set by the host plugin; it carries the id of the import policy.
        /// </summary>
        public const string PSVarName_InternalItemId = "InternalItemId";

        /// <summary>
        /// Trivial helper to reduce LOC when getting the current internal item id.
        /// </summary>
        public Guid? GetInternalItemId()
        {
            Guid? internalItemId = null;

            try
            {
                // Retrieve InternalItemId which is used to pass the unique id of the
                // Active Directory ImportPolicy.
                Guid.TryParse(SessionState.PSVariable.GetValue(PSVarName_InternalItemId)?.ToString() ?? string.Empty, out Guid id);
                // Missing, unparsable or empty values all yield null rather than Guid.Empty.
                if (id != Guid.Empty)
                {
                    internalItemId = id;
                }
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch (Exception ex)
            {
                // Failures are logged and treated as no id, so the command still runs without a
                // policy id.
                Logger.Exception(ex, $"Failed to get PS Variable \"{PSVarName_InternalItemId}\".");
            }
#pragma warning restore CA1031 // Do not catch general exception types

            return internalItemId;
        }
    }
}
