/*
 * Builds an uploader for one file from configuration, HTTP layer and cancellation token;
 * resumeFrom is 0 when omitted.
 */
using System;
using System.Threading;

namespace Zendedex.Agent.Bits
{
    internal interface IBitsFileUploaderFactory
    {
        IBitsFileUploader Create(IBitsClientConfiguration configuration, IBitsHttpCommunication bitsHttpComm, string filePath, CancellationToken cancellationToken, Guid previousSessionId, ulong resumeFrom = 0);
    }
}
