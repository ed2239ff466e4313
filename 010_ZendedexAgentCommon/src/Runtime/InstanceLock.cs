using System;
using System.IO;

namespace Zendedex.Agent.Common.Runtime
{
    /// <summary>
    /// Holds a lock file open exclusively, so only one process at a time runs as the agent;
    /// <see cref="IsLocked"/> is false when another process holds it.
    /// </summary>
    public sealed class InstanceLock : IDisposable
    {
        private FileStream _stream;

        public InstanceLock(FileInfo lockFile)
        {
            try
            {
                lockFile.Directory?.Create();
                _stream = new FileStream(lockFile.FullName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                _stream?.Dispose();
                _stream = null;
            }
        }

        public bool IsLocked => _stream != null;

        public void Dispose()
        {
            _stream?.Dispose();
            _stream = null;
        }
    }
}
