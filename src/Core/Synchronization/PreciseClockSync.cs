/*
 * Periodically asks a subscriber for a four-timestamp clock exchange and feeds the answer into a
 * ClockOffsetCorrector, which holds the current offset and delay. Start arms a timer whose ticks
 * run OnSyncTick. Each tick may skip a round while the offset is within the threshold; otherwise
 * it awaits RequestSync and hands the result to OnSyncReceived, which callers can also invoke
 * directly. Every read and time conversion goes through the corrector under _lock, and
 * SyncCompleted is raised only after that lock is released.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TeamPing.Core.Synchronization
{
    /// <summary>
    /// Orchestrates clock synchronization at 1-5s intervals with offset correction.
    /// While the offset stays within the threshold, syncs are skipped if the last one was under 1s ago.
    /// </summary>
    public sealed class PreciseClockSync : IDisposable
    {
        private readonly ClockOffsetCorrector _offsetCorrector;
        private readonly Timer _syncTimer;
        private readonly object _lock = new();
        /// <summary>
        /// Overwritten by the clamped constructor argument, so this initial value never takes
        /// effect.
        /// </summary>
        private int _syncIntervalMs = 2000; // 2 second default
        /// <summary>
        /// Updated only when a sync result arrives, not when a request is sent; the MinValue start
        /// means the first tick is never skipped.
        /// </summary>
        private DateTime _lastSyncAttempt = DateTime.MinValue;
        private double _targetMaxOffsetMs = 2.0; // 2ms threshold
        private bool _disposed;
        private bool _isActive;

        public class SyncResult
        {
            public DateTime T1 { get; set; }
            public DateTime T2 { get; set; }
            public DateTime T3 { get; set; }
            public DateTime T4 { get; set; }
        }

        /// <summary>
        /// Invoking the multicast delegate runs every handler, but only the task returned by the
        /// last one is awaited and used.
        /// </summary>
        public event Func<Task<SyncResult>>? RequestSync;
        public event Action<double, double>? SyncCompleted; // (offset, delay)

        public PreciseClockSync(int syncIntervalMs = 2000, double targetMaxOffsetMs = 2.0)
        {
            _offsetCorrector = new ClockOffsetCorrector(8);
            // Interval is forced into 1000–5000 ms: 500 becomes 1000 and 10000 becomes 5000.
            _syncIntervalMs = Math.Clamp(syncIntervalMs, 1000, 5000);
            _targetMaxOffsetMs = targetMaxOffsetMs;

            // Start with sync timer disabled, will activate when needed
            _syncTimer = new Timer(OnSyncTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        public double CurrentOffset
        {
            get
            {
                lock (_lock)
                {
                    return _offsetCorrector.Offset;
                }
            }
        }

        public double CurrentDelay
        {
            get
            {
                lock (_lock)
                {
                    return _offsetCorrector.Delay;
                }
            }
        }

        public bool IsOffsetInRange
        {
            get
            {
                lock (_lock)
                {
                    return IsOffsetInRangeUnsafe();
                }
            }
        }

        /// <summary>
        /// Caller must already hold _lock. The comparison is strict, so with the default 2.0 ms
        /// threshold an offset of exactly ±2.0 ms counts as out of range.
        /// </summary>
        private bool IsOffsetInRangeUnsafe()
        {
            return Math.Abs(_offsetCorrector.Offset) < _targetMaxOffsetMs;
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_isActive)
                    return;

                _isActive = true;
                // Due time 0 fires the first tick immediately, then once per interval.
                _syncTimer.Change(0, _syncIntervalMs);
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (!_isActive)
                    return;

                _isActive = false;
                _syncTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        public void OnSyncReceived(DateTime t1, DateTime t2, DateTime t3, DateTime t4)
        {
            double offset, delay;
            lock (_lock)
            {
                _offsetCorrector.OnSyncReceived(t1, t2, t3, t4);
                _lastSyncAttempt = DateTime.UtcNow;
                // Offset and delay are copied while still locked, so the event reports the pair
                // left by this update.
                offset = _offsetCorrector.Offset;
                delay = _offsetCorrector.Delay;
            }
            
            // Raise outside of lock to prevent ABBA deadlock
            SyncCompleted?.Invoke(offset, delay);
        }

        private async void OnSyncTick(object? state)
        {
            // The try wraps the whole async void body because an exception escaping it would go
            // unhandled on the thread pool.
            try
            {
                if (_disposed || !_isActive)
                    return;

                lock (_lock)
                {
                    // If offset is in range, reduce frequency
                    if (IsOffsetInRangeUnsafe())
                    {
                        // Example: an offset of 0.5 ms with the last result 0.4 s ago skips this
                        // tick, while an offset of 3 ms never skips.
                        var timeSinceLastAttempt = DateTime.UtcNow - _lastSyncAttempt;
                        if (timeSinceLastAttempt.TotalSeconds < 1.0)
                            return;
                    }
                }

                // Request sync from remote
                if (RequestSync != null)
                {
                    var result = await RequestSync();
                    if (result != null)
                    {
                        OnSyncReceived(result.T1, result.T2, result.T3, result.T4);
                    }
                }
            }
            catch (Exception)
            {
                // Sync errors are ignored; the next tick retries
            }
        }

        public DateTime GetCorrectedTime(DateTime localTime)
        {
            lock (_lock)
            {
                // Each conversion is delegated to the corrector under the lock, so it uses the
                // offset from a completed update.
                return _offsetCorrector.GetCorrectedTime(localTime);
            }
        }

        public DateTime RemoteToLocal(DateTime remoteTime)
        {
            lock (_lock)
            {
                return _offsetCorrector.RemoteToLocal(remoteTime);
            }
        }

        public DateTime LocalToRemote(DateTime localTime)
        {
            lock (_lock)
            {
                return _offsetCorrector.LocalToRemote(localTime);
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // The flag is set first so that queued ticks return early; Stop then disarms the timer
            // before it is disposed.
            _disposed = true;
            Stop();
            _syncTimer?.Dispose();
        }
    }
}
