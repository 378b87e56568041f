using System.Diagnostics;
using System.Threading;

namespace System.Synchronization
{
    /// <summary>
    /// Provides a thread-safe read/write property.
    /// </summary>
    /// <typeparam name="T">The type whose value is stored by the <see cref="ThreadSafeProperty{T}"/> instance.</typeparam>
    [DebuggerDisplay("Value = {" + nameof(_value) + "}")]
    public sealed class ThreadSafeProperty<T> : IDisposable
    {
        /// <summary>
        /// Provides synchronization for all operations performed by the instance.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ReaderWriterLockSlim _valueLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Identifies the value that is being synchronized.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private T _value;

        /// <summary>
        /// Provides synchronization for <see cref="IDisposable"/> implementation.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _isDisposedLock = new object();
        /// <summary>
        /// Identifies whether the current instance has been disposed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isDisposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadSafeProperty{T}"/> class using the specified value.
        /// </summary>
        /// <param name="value">The value that is to be used to initialize the <see cref="Value"/> property.</param>
        public ThreadSafeProperty(T value) => _value = value;

        /// <summary>
        /// Gets or sets the value stored by the current instance.
        /// </summary>
        /// <remarks>
        /// Getting or setting this property may block the calling thread until the property can be read or written.
        /// </remarks>
        public T Value
        {
            get
            {
                // Many readers may hold the lock at once. The finally releases it even if reading
                // throws, and _value is copied out before the release. For reference types only
                // the reference is guarded, not the object it points to.
                _valueLock.EnterReadLock();
                try { return _value; }
                finally { _valueLock.ExitReadLock(); }
            }
            set
            {
                // The write lock is exclusive and waits for all readers to leave. A thread holding
                // an upgradeable read lock may set Value, so a read followed by a write can run as
                // one step.
                _valueLock.EnterWriteLock();
                try { _value = value; }
                finally { _valueLock.ExitWriteLock(); }
            }
        }

        /// <summary>
        /// Gets a value indicating whether a writer lock is being held.
        /// </summary>
        public bool IsWriteLockHeld => _valueLock.IsWriteLockHeld;
        /// <summary>
        /// Gets a value indicating whether an upgradeable reader lock is being held.
        /// </summary>
        public bool IsUpgradeableReadLockHeld => _valueLock.IsUpgradeableReadLockHeld;
        /// <summary>
        /// Gets a value indicating whether a reader lock is being held.
        /// </summary>
        public bool IsReadLockHeld => _valueLock.IsReadLockHeld;

        /// <summary>
        /// Gets the number of threads that are currently waiting to enter read mode.
        /// </summary>
        /// <remarks>
        /// This method is not recommended for use in ordinary application synchronization. It is a diagnostic tool, and its value can vary with each run.
        /// </remarks>
        public int WaitingReadCount => _valueLock.WaitingReadCount;
        /// <summary>
        /// Gets the number of threads that are currently waiting to enter upgradeable mode.
        /// </summary>
        /// <remarks>
        /// This method is not recommended for use in ordinary application synchronization. It is a diagnostic tool, and its value can vary with each run.
        /// </remarks>
        public int WaitingUpgradeCount => _valueLock.WaitingUpgradeCount;
        /// <summary>
        /// Gets the number of threads that are currently waiting to enter write mode.
        /// </summary>
        /// <remarks>
        /// This method is not recommended for use in ordinary application synchronization. It is a diagnostic tool, and its value can vary with each run.
        /// </remarks>
        public int WaitingWriteCount => _valueLock.WaitingWriteCount;

        /// <summary>
        /// Gets the total number of unique threads that have entered read mode.
        /// </summary>
        /// <remarks>
        /// This method is not recommended for use in ordinary application synchronization. It is a diagnostic tool, and its value can vary with each run.
        /// Do not count on the number of read locks to remain constant, even if no apparent activity is occurring in your application.
        /// </remarks>
        public int CurrentReadCount => _valueLock.CurrentReadCount;

        /// <summary>
        /// Implicitly accesses an instance of the <see cref="ThreadSafeProperty{T}"/> class.
        /// </summary>
        /// <param name="property">The instance of <see cref="ThreadSafeProperty{T}"/> that will be retrieving its <see cref="Value"/> property.</param>
        /// <returns>
        /// The value currently being stored by the <paramref name="property"/> instance.
        /// </returns>
        /// <remarks>
        /// This method is unsafe, should never be called, and exists for debugging purposes only.
        /// </remarks>
        public static implicit operator T(ThreadSafeProperty<T> property) => property._value;

        /// <summary>
        /// Enters upgradeable lock mode.
        /// </summary>
        public void EnterUpgradeableReadLock() => _valueLock.EnterUpgradeableReadLock();
        /// <summary>
        /// Exits upgradeable lock mode.
        /// </summary>
        public void ExitUpgradeableReadLock() => _valueLock.ExitUpgradeableReadLock();

        /// <summary>
        /// Releases all of the resources held by the current instance.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // The monitor lets concurrent Dispose calls run one at a time, so _valueLock is
            // disposed at most once.
            lock (_isDisposedLock)
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        // ReaderWriterLockSlim throws if any thread still holds it. In that case
                        // _isDisposed stays false, so a later Dispose tries again. After a
                        // successful dispose, Value and the lock methods throw
                        // ObjectDisposedException.
                        _valueLock.Dispose();
                    }
                }
                // Set last so that a call arriving later skips the disposal.
                _isDisposed = true;
            }
        }
        /// <summary>
        /// Releases all of the resources held by the current instance.
        /// </summary>
        public void Dispose() => Dispose(true);
    }
}
