/*
 * Names the file and session of an upload that completed.
 */
using System;

namespace Zendedex.Agent.Bits
{
    internal class UploadCompletedEventArgs : EventArgs
    {
        public string FilePath { get; set; }
        public Guid SessionId { get; set; }
    }
}
