/*
 * Holds a monitor lock from construction until Dispose, for use in a using block; a null lock
 * object makes it do nothing.
 */
using System;
using System.Threading;

namespace VmbNET
{
    internal class LockGuard: IDisposable
    {
        private readonly object? _locker;

        private bool _disposed = false;

        public LockGuard(object? locker)
        {
            // A null lock is how LazyFeatureDictionary skips locking once it is fully loaded.
            if (locker != null)
            {
                _locker = locker;
                Monitor.Enter(_locker);
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (_locker != null)
            {
                Monitor.Exit(_locker);
                _disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        ~LockGuard()
        {
            if (!_disposed)
            {
                Dispose();
            }
        }
    }
}
