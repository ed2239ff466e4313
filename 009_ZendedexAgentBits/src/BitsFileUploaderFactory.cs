/*
 * Builds a BitsFileUploader for the given configuration, channel, file, token and resume point;
 * BitsService calls it for each file it uploads or resumes.
 */
using System;
using System.Threading;

namespace Zendedex.Agent.Bits
{
    internal class BitsFileUploaderFactory : IBitsFileUploaderFactory
    {
        public IBitsFileUploader Create(IBitsClientConfiguration configuration, IBitsHttpCommunication bitsHttpComm,
            string filePath, CancellationToken cancellationToken, Guid previousSessionId, ulong resumeFrom = 0)
        {
            return new BitsFileUploader(configuration, bitsHttpComm, filePath, cancellationToken, previousSessionId, resumeFrom);
        }
    }
}
