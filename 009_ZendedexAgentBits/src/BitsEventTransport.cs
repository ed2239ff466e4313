using System;
using System.Globalization;
using System.IO;
using System.Text;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Bits
{
    /// <summary>
    /// Drops each signed event into the folder that the BITS service uploads from.
    /// </summary>
    [Export(typeof(ISignedEventTransport))]
    public sealed class BitsEventTransport : ISignedEventTransport
    {
        private readonly Encoding _encoding = new UnicodeEncoding();
        private string _eventsPath;

        public BitsEventTransport(ILocalConfigurationManager localConfiguration)
        {
            if (localConfiguration == null)
                throw new ArgumentNullException(nameof(localConfiguration));

            var bitsConfig = localConfiguration.GetConfiguration("bitsconfig");
            // The Ready folder under the BITS base directory: tmsBitsBaseDirectory when set, else
            // Transfer in the configuration folder (as BitsAgent).
            string baseDirectory = null;
            bitsConfig?.TryGetValue("tmsBitsBaseDirectory", out baseDirectory);
            if (string.IsNullOrWhiteSpace(baseDirectory))
                baseDirectory = Path.Combine(AgentEnvironment.ConfigurationPath.FullName, "Transfer");
            _eventsPath = Path.Combine(baseDirectory, "Ready");
        }
        /// <summary>
        /// Writes to a temp file first so the watched folder never contains a partial event.
        /// </summary>
        public void SendEvent(Guid eventId, string signedXmlEvent)
        {
            var tempFileName = Path.GetTempFileName();

            // write the event to the temporary file.
            using (var stream = File.Open(tempFileName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // UnicodeEncoding writes UTF-16 little-endian with a byte order mark.
                using (var writer = new StreamWriter(stream, _encoding))
                {
                    writer.Write(signedXmlEvent);
                }
            }

            var finalFilePath = Path.Combine(_eventsPath, string.Format(CultureInfo.InvariantCulture, "{0}.evt.xml", eventId));

            // Move throws when a file for the same event id already exists; the temp file is
            // deleted either way.
            try
            {
                File.Move(tempFileName, finalFilePath);
            }
            finally
            {
                File.Delete(tempFileName);
            }
        }
    }
}
