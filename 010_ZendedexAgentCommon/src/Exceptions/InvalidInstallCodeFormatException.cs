using System;

namespace Zendedex.Agent.Common.Exceptions
{
    /// <summary>
    /// Thrown when the configured install code does not have the expected format.
    /// </summary>
    public class InvalidInstallCodeFormatException : FormatException
    {
        public string InstallCode { get; }

        public InvalidInstallCodeFormatException(string installCode)
            : base($"The install code \"{installCode}\" has an invalid format.")
        {
            InstallCode = installCode;
        }
    }
}
