/*
 * Carries the file, session and byte count reported for an uploaded fragment.
 */
using System;

namespace Zendedex.Agent.Bits
{
    internal class FragmentProcessedEventArgs : EventArgs
    {
        public string FilePath { get; set; }
        public Guid SessionId { get; set; }

        public ulong BytesSent { get; set; }
    }
}
