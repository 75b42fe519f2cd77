/*
 * Throttles outgoing traffic by choosing one of three transmission levels from recent link
 * quality. UpdateRtt and UpdateLossRate each push a sample into a ten-entry sliding window and
 * immediately re-evaluate the level. ShouldTransmit, the getters and BatchPackets then read the
 * interval, batch size and packet-size cap configured for that level. One lock guards all shared
 * state, and Reset or Dispose return it to Normal with empty windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeamPing.Core.Synchronization
{
    public sealed class AdaptiveTransmissionScheduler : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Queue<double> _recentRtts = new();
        private readonly Queue<double> _recentLossRates = new();
        private DateTime _lastTransmission = DateTime.MinValue;
        private bool _disposed;

        private const int SampleWindowSize = 10;

        public enum TransmissionLevel
        {
            Normal,
            Slow,
            Emergency
        }

        private class TransmissionConfig
        {
            public int IntervalMs { get; set; }
            public int BatchSize { get; set; }
            public int MaxPacketSize { get; set; }
        }

        /// <summary>
        /// Normal allows up to 5 packets of 1024 bytes every second, Slow 2 of 512 bytes every 3
        /// seconds, and Emergency 1 of 256 bytes every 5 seconds.
        /// </summary>
        private static readonly Dictionary<TransmissionLevel, TransmissionConfig> LevelConfigs = new()
        {
            [TransmissionLevel.Normal] = new TransmissionConfig { IntervalMs = 1000, BatchSize = 5, MaxPacketSize = 1024 },
            [TransmissionLevel.Slow] = new TransmissionConfig { IntervalMs = 3000, BatchSize = 2, MaxPacketSize = 512 },
            [TransmissionLevel.Emergency] = new TransmissionConfig { IntervalMs = 5000, BatchSize = 1, MaxPacketSize = 256 }
        };

        public TransmissionLevel CurrentLevel { get { lock (_lock) return _currentLevel; } }
        private TransmissionLevel _currentLevel = TransmissionLevel.Normal;

        public void UpdateRtt(double rttMs)
        {
            // Negative RTTs are dropped silently and do not count toward the three-sample minimum.
            if (_disposed || rttMs < 0)
                return;

            lock (_lock)
            {
                _recentRtts.Enqueue(rttMs);
                while (_recentRtts.Count > SampleWindowSize)
                    _recentRtts.Dequeue();
                UpdateTransmissionLevel();
            }
        }

        public void UpdateLossRate(double lossPercent)
        {
            if (_disposed || lossPercent < 0 || lossPercent > 100)
                return;

            lock (_lock)
            {
                _recentLossRates.Enqueue(lossPercent);
                while (_recentLossRates.Count > SampleWindowSize)
                    _recentLossRates.Dequeue();
                UpdateTransmissionLevel();
            }
        }

        private void UpdateTransmissionLevel()
        {
            // Both windows need at least three samples; until then the level stays Normal, so one
            // early spike cannot trigger throttling.
            if (_recentRtts.Count < 3 || _recentLossRates.Count < 3)
            {
                _currentLevel = TransmissionLevel.Normal;
                return;
            }

            var avgRtt = _recentRtts.Average();
            var maxRtt = _recentRtts.Max();
            var avgLoss = _recentLossRates.Average();
            var maxLoss = _recentLossRates.Max();

            // Either the average or the single worst sample can escalate: RTTs 90, 95 and 310
            // average about 165, under 200, but the 310 maximum exceeds 300 and forces Emergency.
            if (avgRtt > 200 || maxRtt > 300 || avgLoss > 5.0 || maxLoss > 10.0)
            {
                _currentLevel = TransmissionLevel.Emergency;
            }
            else if (avgRtt > 100 || maxRtt > 150 || avgLoss > 2.0 || maxLoss > 5.0)
            {
                _currentLevel = TransmissionLevel.Slow;
            }
            else
            {
                // The level drops straight back to Normal as soon as all four measures fall under
                // the Slow limits; no extra delay is applied.
                _currentLevel = TransmissionLevel.Normal;
            }
        }

        public bool ShouldTransmit()
        {
            lock (_lock)
            {
                if (_disposed)
                    return false;

                var config = LevelConfigs[_currentLevel];
                var now = DateTime.UtcNow;

                // _lastTransmission starts at DateTime.MinValue, so the first call after
                // construction or Reset succeeds at any level; each true result stamps the time,
                // so the next true comes only one full interval later, using the interval of the
                // level in force at that call.
                if ((now - _lastTransmission).TotalMilliseconds >= config.IntervalMs)
                {
                    _lastTransmission = now;
                    return true;
                }

                return false;
            }
        }

        public int GetCurrentIntervalMs()
        {
            lock (_lock)
                return LevelConfigs[_currentLevel].IntervalMs;
        }

        public int GetCurrentBatchSize()
        {
            lock (_lock)
                return LevelConfigs[_currentLevel].BatchSize;
        }

        public int GetCurrentMaxPacketSize()
        {
            lock (_lock)
                return LevelConfigs[_currentLevel].MaxPacketSize;
        }

        public List<byte[]> BatchPackets(List<byte[]> packets)
        {
            if (packets == null || packets.Count == 0)
                return new List<byte[]>();

            lock (_lock)
            {
                var config = LevelConfigs[_currentLevel];
                var batched = new List<byte[]>();

                // Walks the input in chunks of BatchSize but flattens every chunk into one list,
                // so the output keeps input order minus nulls. Example at Slow: five 600-byte
                // packets give chunks of 2, 2 and 1, and five 512-byte arrays.
                for (int i = 0; i < packets.Count; i += config.BatchSize)
                {
                    // Oversize packets become a new truncated copy; packets within the cap are
                    // returned as the same array instance.
                    var batch = packets
                        .Skip(i)
                        .Take(config.BatchSize)
                        .Where(p => p != null)
                        .Select(p => p.Length > config.MaxPacketSize ? p.Take(config.MaxPacketSize).ToArray() : p)
                        .ToList();

                    if (batch.Count > 0)
                        batched.AddRange(batch);
                }

                return batched;
            }
        }

        public class TransmissionStats
        {
            public TransmissionLevel CurrentLevel { get; set; }
            public double AverageRtt { get; set; }
            public double AverageLossRate { get; set; }
            public int SampleCount { get; set; }
            public int CurrentIntervalMs { get; set; }
            public int CurrentBatchSize { get; set; }
            public int CurrentMaxPacketSize { get; set; }
        }

        public TransmissionStats GetStats()
        {
            lock (_lock)
            {
                // SampleCount reports the smaller window, matching the three-sample rule used for
                // level selection; averages fall back to 0 when a window is empty.
                return new TransmissionStats
                {
                    CurrentLevel = _currentLevel,
                    AverageRtt = _recentRtts.Count > 0 ? _recentRtts.Average() : 0,
                    AverageLossRate = _recentLossRates.Count > 0 ? _recentLossRates.Average() : 0,
                    SampleCount = Math.Min(_recentRtts.Count, _recentLossRates.Count),
                    CurrentIntervalMs = LevelConfigs[_currentLevel].IntervalMs,
                    CurrentBatchSize = LevelConfigs[_currentLevel].BatchSize,
                    CurrentMaxPacketSize = LevelConfigs[_currentLevel].MaxPacketSize
                };
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _recentRtts.Clear();
                _recentLossRates.Clear();
                _currentLevel = TransmissionLevel.Normal;
                _lastTransmission = DateTime.MinValue;
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Setting the flag before Reset makes later ShouldTransmit calls return false and
            // later samples be ignored, while the getters keep reporting Normal.
            _disposed = true;
            Reset();
        }
    }
}
