/*
 * Hosts the BITS upload service inside the agent. Start reads the "bitsconfig" local settings and
 * falls back to a default when the section or a value is missing, or when a number is out of
 * range. It fills one shared client configuration, builds the upload URL from the agent's base
 * URL, and sets up an HTTP channel whose handlers present the agent certificate. It then creates
 * and starts the process-wide BitsService. Stop stops that service, but only after this instance's
 * Start has finished.
 */
using Elderen;
using Elderen.Diagnostics;
using Zendedex.Logging;
using System;
using System.IO;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Bits
{
    public class BitsAgent: IAgentHosted
    {
        private IBitsService _bitsService;
        private readonly IApplicationLog _logger;
        private readonly BitsClientConfiguration _configuration;
        private readonly ILocalConfigurationManager _localConfigurationManager;
        /// <summary>
        /// Set only after the service has started, so a Stop before Start, or after a Start that
        /// threw, does nothing.
        /// </summary>
        private bool _started;
        public BitsAgent(IApplicationLog logger, ILocalConfigurationManager localConfigurationManager)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _localConfigurationManager = localConfigurationManager ?? throw new ArgumentNullException(nameof(localConfigurationManager));

            // One object handed to BitsService by reference; uploaders read the fragment size,
            // wait time and URL from it.
            _configuration = new BitsClientConfiguration();
        }

        /// <summary>
        /// 1,048,576 bytes; the allowed fragment range is therefore 1,048,576 to 134,217,728 bytes.
        /// </summary>
        private const uint OneMegabyte = 1024 * 1024;
        private const uint MinFragmentSizeAllowed = OneMegabyte;
        private const uint MaxFragmentSizeAllowed = OneMegabyte * 128;
        private const uint DefaultFragmentSize = OneMegabyte;

        private const uint MinAllowedFileAccessTimeoutInSeconds = 20;
        /// <summary>
        /// 1440 seconds as written; the allowed wait range is 20 to 1440.
        /// </summary>
        private const uint MaxAllowedFileAccessTimeoutInSeconds = 60 * 24;
        private const uint DefaultFileAccessTimeoutInSeconds = 60 * 5;

        public void Start()
        {
            // A null section flows through the null-conditional calls below as if every value were
            // missing.
            var bitsConfig = _localConfigurationManager.GetConfiguration("bitsconfig");

            // Base directory for BITS transfer.
            string transferBaseDirectory = null;
            bitsConfig?.TryGetValue("tmsBitsBaseDirectory", out transferBaseDirectory);
            _configuration.BaseBitsMonitoringDirectory = string.IsNullOrWhiteSpace(transferBaseDirectory)
                ? Path.Combine(AgentEnvironment.ConfigurationPath.FullName, "Transfer")
                : transferBaseDirectory;

            // The size of the fragment that we will send.
            uint maxFragmentSize = 0;
            bitsConfig?.TryGetValue("tmsBitsMaximumFragmentSizeInBytes", out maxFragmentSize);
            // A value outside the range is replaced by the default, not clamped: 0 (missing) gives
            // 1,048,576, 4,194,304 stays, and 200 MiB gives 1,048,576.
            _configuration.MaximumFragmentSize = maxFragmentSize >= MinFragmentSizeAllowed && maxFragmentSize <= MaxFragmentSizeAllowed
                ? maxFragmentSize
                : DefaultFragmentSize;

            // How long do we wait for file access. Default of 5 minutes.
            uint fileAccessTimeout = 0;
            bitsConfig?.TryGetValue("tmsBitsWaitForExclusiveFileAccessInSeconds", out fileAccessTimeout);
            // Same rule as the fragment size: 10 gives 300, 600 stays, 2000 gives 300.
            _configuration.SecondsToWaitForExclusiveFileAccess = fileAccessTimeout >= MinAllowedFileAccessTimeoutInSeconds && fileAccessTimeout <= MaxAllowedFileAccessTimeoutInSeconds
                ? fileAccessTimeout
                : DefaultFileAccessTimeoutInSeconds;

            // The file name is later resolved relative to this URL, so the base URL gets the
            // trailing slash it may lack.
            var tmsBaseUrl = AgentState.TmsBaseUrl;
            if (tmsBaseUrl != null && !tmsBaseUrl.EndsWith("/", StringComparison.Ordinal))
                tmsBaseUrl += "/";
            _configuration.ServerUrl = $"{tmsBaseUrl}Agent/Uploads/";

            var bitsFileUploaderFactory = new BitsFileUploaderFactory();
            // TLS as the agent's other clients of the server: the agent certificate is the client
            // certificate, and the server certificate is checked by the agent's validator.
            var bitsHttpComm = new BitsHttpCommunication(handler =>
            {
                // BitsHttpCommunication builds a new handler for every message, so this setup and
                // the validator lookup run once per BITS message.
                handler.ClientCertificates.Add(AgentState.Current.AgentCertificates.Certificate);
                var validator = ServiceLocation.Resolve<IServerCertificateValidatorFactory>().Create();
                handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                {
                    validator.Validate(certificate);
                    // The callback accepts the certificate once Validate returns, so the handshake
                    // continues unless Validate throws.
                    return true;
                };
            });
            var bitsLogger = new BitsAgentLoggerAdapter();

            // If a service already exists in the process, Create returns it and ignores these
            // arguments; its Start is then a no-op.
            _bitsService = BitsService.Create(bitsFileUploaderFactory, _configuration, bitsHttpComm, bitsLogger);
            _bitsService.Start();
            _started = true;
        }

        public void RequestStop()
        {
        }

        public void Stop(int timeoutMs)
        {
            // _started is cleared either way, so a second Stop does nothing.
            if (_started)
                _bitsService.Stop();
            _started = false;
        }

        /// <summary>
        /// Throws BitsAgentConfigurationException whenever TryGetValue reports false for the name
        /// and type.
        /// </summary>
        private T GetConfigurationItem<T>(IConfiguration config, string configItemName)
        {
            if (!config.TryGetValue(configItemName, out T value))
                throw new BitsAgentConfigurationException($"Unable to get agent configuration item '{configItemName}'" +
                                                        $" of type {typeof(T).FullName}.");
            return value;
        }

        private Uri GetUriConfigurationItem(IConfiguration config, string configItemName)
        {
            // A missing item throws from GetConfigurationItem before any URL check is made.
            string value = GetConfigurationItem<string>(config, configItemName);
            if (!value.EndsWith("/", StringComparison.Ordinal))
                value += "/";
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri))
                throw new BitsAgentConfigurationException($"Agent configuration item '{configItemName}' is not a valid url.");
            return uri;
        }
    }
}
