/*
 * Coordinates thread shutdown and locking. SleepOrExit and WaitOrExit register their
 * AutoResetEvents so SignalAllThreads can wake every waiter at once. The woken waiter returns
 * ProcessFinished, so that flag must be set before signalling or the waiters see false. Lock wraps
 * ReaderWriterLockSlim entry and exit in a using block. When TraceLocks is on, Lock also records
 * each held lock in LocksTable. FileLock serializes writers per file name through a shared lock
 * dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace SharedExtensions
{
    public static class WaitHandlesExtensionMethods
    {
        public static bool ProcessFinished = false;
        public static bool TraceLocks = false;

        /// <summary>
        /// Keyed by calling method, lock name, lock type and managed thread id. The value is the
        /// acquisition time.
        /// </summary>
        public static readonly ConcurrentDictionary<Tuple<MethodBase, string, string, int>, string> LocksTable = new ConcurrentDictionary<Tuple<MethodBase, string, string, int>, string>();

        /// <summary>
        /// Holds at most one event per thread, since a thread blocks inside SleepOrExit while its
        /// entry exists.
        /// </summary>
        private static readonly ConcurrentDictionary<Thread, AutoResetEvent> WaitHandles = new ConcurrentDictionary<Thread, AutoResetEvent>();
        /// <summary>
        /// Used as a set; the values are empty strings.
        /// </summary>
        private static readonly ConcurrentDictionary<AutoResetEvent, string> WaitHandlesList = new ConcurrentDictionary<AutoResetEvent, string>();

        /// <summary>
        /// A timeout of -1 waits until SignalAllThreads runs. Callers use the result to decide
        /// whether to stop.
        /// </summary>
        public static bool SleepOrExit(this Thread thread, int millisecondsTimeout = -1)
        {
            try
            {
                AutoResetEvent autoResetEvent = new AutoResetEvent(false);
                WaitHandles[thread] = autoResetEvent;
                autoResetEvent.WaitOne(millisecondsTimeout);
                WaitHandles.TryRemove(thread, out _);
            }
            catch (Exception)
            {
                // The fallback is a plain sleep, which SignalAllThreads cannot cut short.
                Thread.Sleep(millisecondsTimeout);
            }

            return ProcessFinished;
        }

        public static bool WaitOrExit(this AutoResetEvent autoResetEvent, out bool Triggered, int millisecondsTimeout = -1)
        {
            Triggered = false;

            try
            {
                WaitHandlesList[autoResetEvent] = string.Empty;
                Triggered = autoResetEvent.WaitOne(millisecondsTimeout);
                WaitHandlesList.TryRemove(autoResetEvent, out _);
            }
            catch (Exception)
            {
                Thread.Sleep(millisecondsTimeout);
            }

            return ProcessFinished;
        }
        
        public static bool WaitOrExit(this AutoResetEvent autoResetEvent, int millisecondsTimeout = -1)
        {
            return autoResetEvent.WaitOrExit(out bool _, millisecondsTimeout);
        }
        
        /// <summary>
        /// Events registered after the enumeration has begun may not be signalled.
        /// </summary>
        public static void SignalAllThreads()
        {
            foreach (KeyValuePair<Thread, AutoResetEvent> handle in WaitHandles)
                handle.Value.Set();

            foreach(KeyValuePair<AutoResetEvent, string> handle in WaitHandlesList)
                handle.Key.Set();
        }
    }

    /// <summary>
    /// Acquires in the constructor and releases in Dispose, so it must be disposed on the acquiring
    /// thread, as ReaderWriterLockSlim requires. Passing Lock = false or a null lock turns both
    /// into no-ops.
    /// </summary>
    public class Lock : IDisposable
    {
        private readonly ReaderWriterLockSlim m_ReaderWriterLockSlim = null;
        private readonly LockType m_LockType;
        private readonly bool m_Lock;
        private readonly string m_Name;
        private readonly Stopwatch m_Watch;
        private readonly MethodBase m_Method;
        private readonly Tuple<MethodBase, string, string, int> Identifier;

        public Lock(KeyValuePair<ReaderWriterLockSlim, string> LockSlim, LockType Type, bool Lock = true) : this(LockSlim.Key, Type, Lock, LockSlim.Value) { }

        /// <summary>
        /// Default timeout is 10000 ms.
        /// </summary>
        public Lock(ReaderWriterLockSlim LockSlim, LockType Type, bool Lock = true, string Name = "unknown") : this(LockSlim, Type, 10000, Lock, Name) { }

        public Lock(KeyValuePair<ReaderWriterLockSlim, string> LockSlim, LockType Type, int Timeout, bool Lock = true) : this(LockSlim.Key, Type, Timeout, Lock, LockSlim.Value) { }

        public Lock(ReaderWriterLockSlim LockSlim, LockType Type, int Timeout, bool Lock = true, string Name = "unknown")
        {
            m_Lock = Lock;

            if (!m_Lock)
                return;

            if (LockSlim == null)
                return;

            m_ReaderWriterLockSlim = LockSlim;
            m_LockType = Type;
            m_Name = Name;

            if (WaitHandlesExtensionMethods.TraceLocks)
            {
                m_Watch = new Stopwatch();
                m_Watch.Start();
            }

            if (m_LockType == LockType.Reader && !m_ReaderWriterLockSlim.TryEnterReadLock(Timeout))
                throw new TimeoutException("Timeout acquiring read lock");

            // Write locks ignore the timeout and wait without limit.
            if (m_LockType == LockType.Writer)
                m_ReaderWriterLockSlim.EnterWriteLock();

            else if (m_LockType == LockType.UpgradableReader && !m_ReaderWriterLockSlim.TryEnterUpgradeableReadLock(Timeout))
                throw new TimeoutException("Timeout acquiring upgradeable read lock");

            if (!WaitHandlesExtensionMethods.TraceLocks)
                return;
   
            // Skips the frames of the chained constructors so the recorded method is the one that
            // created the Lock.
            foreach (StackFrame frame in new StackTrace().GetFrames())
            {
                m_Method = frame.GetMethod();

                if (!m_Method.IsConstructor)
                    break;
            }

            // Including the thread id keeps separate entries when the same method holds the lock
            // on several threads.
            Identifier = new Tuple<MethodBase, string, string, int>(m_Method, m_Name, m_LockType.ToString(), Thread.CurrentThread.ManagedThreadId);
            WaitHandlesExtensionMethods.LocksTable[Identifier] = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff");
        }

        public void Dispose()
        {
            if (!m_Lock)
                return;

            if (m_ReaderWriterLockSlim == null) return;
            if (m_LockType == LockType.Reader)
                m_ReaderWriterLockSlim.ExitReadLock();

            else if (m_LockType == LockType.Writer)
                m_ReaderWriterLockSlim.ExitWriteLock();

            else if (m_LockType == LockType.UpgradableReader)
                m_ReaderWriterLockSlim.ExitUpgradeableReadLock();

            if (!WaitHandlesExtensionMethods.TraceLocks)
                return;
     
            m_Watch?.Stop();

            // Identifier is null if TraceLocks was off when the lock was taken.
            if (Identifier == null)
                return;

            WaitHandlesExtensionMethods.LocksTable.TryRemove(Identifier, out _);
        }
    }
    
    internal static class FileLocks
    {
        /// <summary>
        /// Lock objects are created on first use per file name, ignoring case.
        /// </summary>
        public static readonly ConcurrentDictionary<string, ReaderWriterLockSlim> Locks = new ConcurrentDictionary<string, ReaderWriterLockSlim>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Always takes the write lock. NoRecursion makes a nested FileLock on the same name from the
    /// same thread throw LockRecursionException.
    /// </summary>
    public class FileLock : IDisposable
    {
        private readonly string m_FileName;

        private ReaderWriterLockSlim m_ReaderWriterLockSlim = null;
        private readonly bool m_Lock;

        public FileLock(string FileName, bool Lock = true)
        {
            m_Lock = Lock;

            if (!m_Lock)
                return;

            m_FileName = FileName;

            m_ReaderWriterLockSlim = FileLocks.Locks.GetOrAdd(m_FileName, Name => new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion));

            m_ReaderWriterLockSlim.EnterWriteLock();
        }

        public void Dispose()
        {
            if (!m_Lock)
                return;

            m_ReaderWriterLockSlim.ExitWriteLock();
        }
    }
}
