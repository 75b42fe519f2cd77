/*
 * Watches network samples pushed in through UpdateStats and raises RollbackRequired when send hold
 * time, packet loss or a sustained rise in effective delay over a baseline crosses its limit.
 * SetBaseline supplies the reference delay that later samples are compared with. Each sample is
 * judged under one lock, and a latched flag makes the event fire once per episode until a healthy
 * sample or Reset clears it. A 100 ms timer is created in the constructor and stopped by Dispose.
 */
using System;
using System.Threading;

namespace TeamPing.Core.Networking
{
    /// <summary>
    /// セーフティネット（自動ロールバック機構）
    /// 以下の異常を検知すると、最適化を即座に無効化します:
    /// 1. Send側で40ms以上の滞留が発生
    /// 2. パケットロス率が3%を超えた
    /// 3. 遅延増加によって実効遅延が増加した
    /// </summary>
    public class SafetyRollbackMonitor : IDisposable
    {
        /// <summary>
        /// Each limit is tested with a strict greater-than, so exactly 40 ms of hold or exactly 3%
        /// loss does not trigger.
        /// </summary>
        private const double MAX_SEND_HOLD_MS = 40.0;
        private const double MAX_PACKET_LOSS_PERCENT = 3.0;
        /// <summary>
        /// This limit applies to effective delay minus baseline, and the excess must last across
        /// samples spanning at least MIN_DELAY_INCREASE_DURATION_SEC before it counts.
        /// </summary>
        private const double MAX_EFFECTIVE_DELAY_INCREASE_MS = 30.0;
        private const double MIN_DELAY_INCREASE_DURATION_SEC = 0.5;

        private readonly object _lock = new object();
        private Timer? _monitoringTimer;
        /// <summary>
        /// Set by TriggerRollback and cleared only by a sample within all limits or by Reset; while
        /// it is set, further breaches raise no event.
        /// </summary>
        private bool _shouldRollback;
        private bool _disposed;

        /// <summary>
        /// Only BaselineDelayMs is read back; until SetBaseline runs it is 0, so the raw effective
        /// delay is compared with the 30 ms limit, and a 35 ms sample already counts as excess.
        /// </summary>
        private NetworkStats _baseline = new NetworkStats();
        /// <summary>
        /// MinValue marks that no run of excess delay is in progress.
        /// </summary>
        private DateTime _delayIncreaseStartTime = DateTime.MinValue;

        public event EventHandler<RollbackRequiredEventArgs>? RollbackRequired;

        public SafetyRollbackMonitor()
        {
            // 定期的なモニタリング（100ms間隔）
            _monitoringTimer = new Timer(OnMonitoringTick, null, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
        }

        public void SetBaseline(double baselineDelayMs)
        {
            lock (_lock)
            {
                _baseline.BaselineDelayMs = baselineDelayMs;
                _baseline.EffectiveDelayMs = baselineDelayMs;
                _baseline.Timestamp = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// The whole evaluation, including any RollbackRequired handlers, runs synchronously on the
        /// caller's thread while _lock is held.
        /// </summary>
        public void UpdateStats(double sendHoldTimeMs, double packetLossPercent, double effectiveDelayMs)
        {
            lock (_lock)
            {
                var stats = new NetworkStats
                {
                    SendHoldTimeMs = sendHoldTimeMs,
                    PacketLossPercent = packetLossPercent,
                    EffectiveDelayMs = effectiveDelayMs,
                    BaselineDelayMs = _baseline.BaselineDelayMs,
                    Timestamp = DateTime.UtcNow
                };

                CheckRollbackRequired(stats);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first breach, so a sample with 50 ms hold
        /// and 5% loss reports only SendHoldTimeExceeded and leaves the delay run timer untouched.
        /// </summary>
        private void CheckRollbackRequired(NetworkStats stats)
        {
            var reason = RollbackReason.None;

            // 1. Send側40ms以上滞留
            if (stats.SendHoldTimeMs > MAX_SEND_HOLD_MS)
            {
                reason = RollbackReason.SendHoldTimeExceeded;
                TriggerRollback(reason, $"Send holding time exceeded: {stats.SendHoldTimeMs:F1}ms > {MAX_SEND_HOLD_MS}ms");
                return;
            }

            // 2. パケットロス率3%超過
            if (stats.PacketLossPercent > MAX_PACKET_LOSS_PERCENT)
            {
                reason = RollbackReason.PacketLossExceeded;
                TriggerRollback(reason, $"Packet loss exceeded: {stats.PacketLossPercent:F1}% > {MAX_PACKET_LOSS_PERCENT}%");
                return;
            }

            // 3. 実効遅延が増加
            double delayIncrease = stats.EffectiveDelayMs - stats.BaselineDelayMs;
            // Example: baseline 20 ms and effective 55 ms give +35 ms; the first such sample only
            // records the start time, and a later one at least 0.5 s after it fires the rollback,
            // while any sample at or below +30 ms restarts the count.
            if (delayIncrease > MAX_EFFECTIVE_DELAY_INCREASE_MS)
            {
                // 遅延増加が一定時間継続しているか確認
                if (_delayIncreaseStartTime == DateTime.MinValue)
                {
                    _delayIncreaseStartTime = DateTime.UtcNow;
                }
                else
                {
                    double increaseDurationSec = (DateTime.UtcNow - _delayIncreaseStartTime).TotalSeconds;
                    if (increaseDurationSec >= MIN_DELAY_INCREASE_DURATION_SEC)
                    {
                        reason = RollbackReason.EffectiveDelayIncrease;
                        TriggerRollback(reason, $"Effective delay increased: +{delayIncrease:F1}ms for {increaseDurationSec:F1}s");
                        // Clearing the start time means another excess run must again last 0.5 s
                        // before it is reported.
                        _delayIncreaseStartTime = DateTime.MinValue;
                        return;
                    }
                }
            }
            else
            {
                _delayIncreaseStartTime = DateTime.MinValue;
            }

            // 正常性が確認できたらリセット
            if (reason == RollbackReason.None && delayIncrease <= MAX_EFFECTIVE_DELAY_INCREASE_MS)
            {
                // C# lock is reentrant, so taking _lock again inside UpdateStats' lock succeeds.
                lock (_lock)
                {
                    _shouldRollback = false;
                }
            }
        }

        private void TriggerRollback(RollbackReason reason, string message)
        {
            // The test-and-set under the lock is what limits the event to one firing per episode.
            lock (_lock)
            {
                if (_shouldRollback)
                    return; // 既にロールバック中

                _shouldRollback = true;
            }

            RollbackRequired?.Invoke(this, new RollbackRequiredEventArgs
            {
                Reason = reason,
                Message = message,
                Timestamp = DateTime.UtcNow
            });
        }

        private void OnMonitoringTick(object? state)
        {
            if (_disposed) return;
        }

        public bool ShouldRollback
        {
            get
            {
                lock (_lock)
                {
                    return _shouldRollback;
                }
            }
        }

        /// <summary>
        /// Clears both the latched flag and any pending delay run, so the next breach raises the
        /// event again.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _shouldRollback = false;
                _delayIncreaseStartTime = DateTime.MinValue;
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _monitoringTimer?.Dispose();
            _monitoringTimer = null;
        }

        public enum RollbackReason
        {
            None,
            SendHoldTimeExceeded,      // 40ms以上滞留
            PacketLossExceeded,        // 3%超過
            EffectiveDelayIncrease     // 実効遅延増加
        }

        /// <summary>
        /// Per-sample snapshot built by UpdateStats; _baseline reuses the type only to hold the
        /// baseline delay.
        /// </summary>
        public class NetworkStats
        {
            public double SendHoldTimeMs { get; set; }
            public double PacketLossPercent { get; set; }
            public double EffectiveDelayMs { get; set; }
            public double BaselineDelayMs { get; set; }
            public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// ロールバック要求イベント引数
    /// </summary>
    public class RollbackRequiredEventArgs : EventArgs
    {
        public SafetyRollbackMonitor.RollbackReason Reason { get; set; }
        public string Message { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
    }
}
