/*
 * Reacts to rollback requests from SafetyRollbackMonitor by turning off the delay buffer and the
 * optional Wi-Fi correction. It then checks every 15 seconds until the monitor clears, and turns
 * the buffer back on. The handler is attached in the constructor, but requests are ignored until
 * StartMonitoring sets the flag. Each rollback disposes any pending recovery timer and starts a
 * fresh one-shot timer, and the recovery callback reschedules itself while the rollback condition
 * holds. Both events are raised after _lock is released.
 */
using System;
using System.Threading;
using TeamPing.Core.Networking;

namespace TeamPing.Core.Synchronization
{
    /// <summary>
    /// Top-level end-to-end synchronization lifecycle manager with safety features.
    /// Integrates with SafetyRollbackMonitor for graceful degradation.
    /// </summary>
    public sealed class SynchronizationSafetyManager : IDisposable
    {
        private readonly SafetyRollbackMonitor _rollbackMonitor;
        private readonly DelayBuffer _delayBuffer;
        private readonly WiFiCorrectionOptimizer? _wifiCorrector;
        private readonly object _lock = new();
        private bool _disposed;
        private Timer? _recoveryTimer;
        /// <summary>
        /// Wait between a rollback and each recovery check; 15.0 s becomes 15000 ms for the timer.
        /// </summary>
        private const double ROLLBACK_RECOVERY_WAIT_SEC = 15.0;
        private DateTime _lastRollbackTime = DateTime.MinValue;
        private bool _isMonitoring;

        public event Action<SafetyRollbackMonitor.RollbackReason, string>? RollbackTriggered;
        public event Action? RecoveryAttempted;

        public SynchronizationSafetyManager(SafetyRollbackMonitor rollbackMonitor,
            DelayBuffer delayBuffer,
            WiFiCorrectionOptimizer? wifiCorrector = null)
        {
            _rollbackMonitor = rollbackMonitor ?? throw new ArgumentNullException(nameof(rollbackMonitor));
            _delayBuffer = delayBuffer ?? throw new ArgumentNullException(nameof(delayBuffer));
            _wifiCorrector = wifiCorrector;

            _rollbackMonitor.RollbackRequired += OnRollbackRequired;
        }

        public void StartMonitoring()
        {
            lock (_lock)
            {
                if (_isMonitoring)
                    return;

                _isMonitoring = true;
            }
        }

        public void StopMonitoring()
        {
            lock (_lock)
            {
                if (!_isMonitoring)
                    return;

                _isMonitoring = false;
                // Cancels any pending recovery, so a buffer turned off by a rollback stays off
                // after monitoring stops.
                _recoveryTimer?.Dispose();
                _recoveryTimer = null;
            }
        }

        private void OnRollbackRequired(object? sender, RollbackRequiredEventArgs e)
        {
            if (_disposed || !_isMonitoring)
                return;

            SafetyRollbackMonitor.RollbackReason reason;
            string message;
            
            lock (_lock)
            {
                // Done under the lock so that a recovery callback, which re-enables the buffer
                // under the same lock, cannot interleave with this step.
                _delayBuffer.SetEnabled(false);
                _lastRollbackTime = DateTime.UtcNow;
                _wifiCorrector?.DisableWiFiMode();

                reason = e.Reason;
                message = e.Message;

                // A second rollback during the wait restarts it: rollbacks at 0 s and 10 s put the
                // first check at 25 s.
                _recoveryTimer?.Dispose();
                var delay = (int)(ROLLBACK_RECOVERY_WAIT_SEC * 1000);
                // A period of Infinite makes the timer one-shot; OnRecoveryTimer does any
                // rescheduling itself.
                _recoveryTimer = new Timer(OnRecoveryTimer, null, delay, Timeout.Infinite);
            }
            
            // Raise outside of lock to prevent ABBA deadlock
            RollbackTriggered?.Invoke(reason, message);
        }

        private void OnRecoveryTimer(object? state)
        {
            if (_disposed || !_isMonitoring)
                return;

            bool shouldNotify = false;
            
            lock (_lock)
            {
                // Checked under the lock so that this decision cannot interleave with a concurrent
                // rollback's buffer change.
                if (!_rollbackMonitor.ShouldRollback)
                {
                    _delayBuffer.SetEnabled(true);
                    shouldNotify = true;
                }
                else
                {
                    // Still rolling back: the current timer is replaced by a fresh 15 s one-shot,
                    // so checks repeat in 15 s steps until the monitor clears.
                    _recoveryTimer?.Dispose();
                    var delay = (int)(ROLLBACK_RECOVERY_WAIT_SEC * 1000);
                    _recoveryTimer = new Timer(OnRecoveryTimer, null, delay, Timeout.Infinite);
                }
            }
            
            if (shouldNotify)
                RecoveryAttempted?.Invoke();
        }

        public bool IsRollbackActive
        {
            get
            {
                lock (_lock)
                {
                    return _rollbackMonitor.ShouldRollback;
                }
            }
        }

        public bool IsDelayBufferEnabled
        {
            get
            {
                // The buffer's own state, so it reads false until the recovery timer re-enables it,
                // even when the monitor already reports healthy.
                return _delayBuffer.IsEnabled;
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            // StopMonitoring disposes any pending timer. The handler is detached after that, so
            // the monitor no longer reaches this object through its event.
            StopMonitoring();

            if (_rollbackMonitor != null)
            {
                _rollbackMonitor.RollbackRequired -= OnRollbackRequired;
            }

            _recoveryTimer?.Dispose();
        }
    }
}
