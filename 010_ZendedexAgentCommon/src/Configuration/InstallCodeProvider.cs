/*
 * Reads the install code from the "agentconfig" configuration, checks its shape with a regular
 * expression and returns it trimmed. ClearInstallCode removes the stored value, so later reads
 * give null.
 */
using System.Text.RegularExpressions;
using Zendedex.Agent.Common.Exceptions;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Common.Configuration
{
    /// <summary>The "installCode" value of "agentconfig": 12 letters or digits, optionally in 3 groups of 4 separated by dashes.</summary>
    [Export(typeof(IInstallCodeProvider))]
    public sealed class InstallCodeProvider : IInstallCodeProvider
    {
        /// <summary>
        /// The backreference \1 makes the second separator equal the first: "ABCD-EFGH-1234" and
        /// "ABCDEFGH1234" match, while "ABCD-EFGH1234" does not.
        /// </summary>
        private static readonly Regex Format = new Regex("^[A-Za-z0-9]{4}(-?)[A-Za-z0-9]{4}\\1[A-Za-z0-9]{4}$");
        private readonly ILocalConfigurationManager _configuration;

        public InstallCodeProvider(ILocalConfigurationManager configuration)
        {
            _configuration = configuration;
        }

        public string InstallCode
        {
            get
            {
                var code = _configuration.GetConfiguration("agentconfig")?.GetValue<string>("installCode");
                // Null, empty or blank values skip the check; a blank value then comes back as an
                // empty string, not null.
                if (!string.IsNullOrWhiteSpace(code) && !Format.IsMatch(code.Trim()))
                    throw new InvalidInstallCodeFormatException(code);
                return code?.Trim();
            }
        }

        public void ClearInstallCode() => _configuration.GetConfiguration("agentconfig")?.SetValue<string>("installCode", null);
    }
}
