/*
 * Names the file, session and error of a cancelled upload.
 */
using System;

namespace Zendedex.Agent.Bits
{
    internal class UploadCancelledEventArgs : EventArgs
    {
        public string FilePath { get; set; }
        public Guid SessionId { get; set; }
        public Exception Error { get; set; }
    }
}
