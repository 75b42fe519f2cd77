/*
 * Keeps a per-user rolling history of packet timing records in memory and summarises it on
 * request. RecordPacketMetrics appends one record per call. It creates a user's list the first
 * time that user is seen, and once 256 users are held it first evicts the user whose latest record
 * is oldest. Each list keeps at most its newest 1000 records. GetRecentMetrics and GetStats read
 * those same lists, and every public method does its dictionary work under the single _lock, so
 * readers never see a list mid-update.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeamPing.Core.Synchronization
{
    /// <summary>
    /// Records packet-level timing metrics for diagnostics and callibration.
    /// Thread-safe with bounded memory footprint.
    /// </summary>
    public sealed class PacketTelemetry : IDisposable
    {
        /// <summary>
        /// Keyed by user id; every id in this map also has an entry in _lastActivity.
        /// </summary>
        private readonly Dictionary<string, List<PacketMetrics>> _metricsHistory = new();
        /// <summary>
        /// UTC time of each user's latest recorded packet; it is used only to choose the user to
        /// evict when the user cap is reached.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastActivity = new();
        private readonly object _lock = new();
        private bool _disposed;
        private const int MAX_HISTORY_SIZE = 1000; // Max records per user
        /// <summary>
        /// Cap on distinct users: adding a new user at this count first removes one, so the count
        /// never goes above 256.
        /// </summary>
        private const int MAX_USERS = 256;

        public class PacketMetrics
        {
            public DateTime SendTimestamp { get; set; }
            public DateTime ScheduledTimestamp { get; set; }
            public double OwEstimate { get; set; }
            public double ArrivalDelta { get; set; }
            public double Jitter { get; set; }
            public double LossRate { get; set; }
            public bool IsRollback { get; set; }
            public DateTime Timestamp { get; set; }
        }

        public class TelemetryStats
        {
            public double AvgOwEstimate { get; set; }
            public double AvgArrivalDelta { get; set; }
            public double AvgJitter { get; set; }
            public double AvgLossRate { get; set; }
            public double MaxOwEstimate { get; set; }
            public double MaxArrivalDelta { get; set; }
            public int RollbackCount { get; set; }
            public int SampleCount { get; set; }
        }

        public void RecordPacketMetrics(string userId, DateTime sendTimestamp, DateTime scheduledTimestamp,
            double owEstimate, double arrivalDelta, double jitter = 0.0, double lossRate = 0.0,
            bool isRollback = false)
        {
            // Calls after Dispose and calls with a null or empty id are dropped silently rather
            // than throwing.
            if (_disposed || string.IsNullOrEmpty(userId))
                return;

            lock (_lock)
            {
                if (!_metricsHistory.ContainsKey(userId))
                {
                    // Implement LRU eviction if we're full
                    if (_metricsHistory.Count >= MAX_USERS && _lastActivity.Count > 0)
                    {
                        // Sorts all activity entries and takes the oldest; for example, a user
                        // last seen 10 minutes ago is evicted before one seen 1 second ago.
                        var oldestUser = _lastActivity.OrderBy(kv => kv.Value).First().Key;
                        _metricsHistory.Remove(oldestUser);
                        _lastActivity.Remove(oldestUser);
                    }
                    _metricsHistory[userId] = new List<PacketMetrics>();
                }

                // Refreshed on every record, so a user who keeps sending is never evicted ahead of
                // an idle one.
                _lastActivity[userId] = DateTime.UtcNow;

                // Timestamp is when this call ran, in UTC, separate from the caller's send and
                // scheduled times; GetStats filters its time windows by it.
                var metrics = new PacketMetrics
                {
                    SendTimestamp = sendTimestamp,
                    ScheduledTimestamp = scheduledTimestamp,
                    OwEstimate = owEstimate,
                    ArrivalDelta = arrivalDelta,
                    Jitter = jitter,
                    LossRate = lossRate,
                    IsRollback = isRollback,
                    Timestamp = DateTime.UtcNow
                };

                _metricsHistory[userId].Add(metrics);

                // Implement ring buffer: remove old metrics if we exceed capacity
                if (_metricsHistory[userId].Count > MAX_HISTORY_SIZE)
                {
                    // Drops the oldest record once the list reaches 1001 entries, so after the
                    // 1001st call for a user the list holds records 2 to 1001.
                    _metricsHistory[userId].RemoveAt(0);
                }
            }
        }

        public List<PacketMetrics> GetRecentMetrics(string userId, int count = 100)
        {
            lock (_lock)
            {
                // An unknown id yields an empty list rather than null.
                if (!_metricsHistory.ContainsKey(userId))
                    return new List<PacketMetrics>();

                // Newest first by recording time; a count larger than the list returns every
                // record. The list is new, but the PacketMetrics objects in it are the stored
                // ones.
                return _metricsHistory[userId]
                    .OrderByDescending(m => m.Timestamp)
                    .Take(count)
                    .ToList();
            }
        }

        public TelemetryStats GetStats(string userId, TimeSpan timeWindow)
        {
            lock (_lock)
            {
                if (!_metricsHistory.ContainsKey(userId))
                    return new TelemetryStats();

                // The window is measured back from now, not from the newest record: with a 10 s
                // window, a record made 12 s ago is excluded even if it is the user's latest.
                var cutoffTime = DateTime.UtcNow - timeWindow;
                var metricsInWindow = _metricsHistory[userId]
                    .Where(m => m.Timestamp >= cutoffTime)
                    .ToList();

                // No records in the window gives all-zero stats with SampleCount 0, which also
                // keeps Average and Max from throwing on an empty sequence.
                if (metricsInWindow.Count == 0)
                    return new TelemetryStats();

                return new TelemetryStats
                {
                    AvgOwEstimate = metricsInWindow.Average(m => m.OwEstimate),
                    AvgArrivalDelta = metricsInWindow.Average(m => m.ArrivalDelta),
                    AvgJitter = metricsInWindow.Average(m => m.Jitter),
                    AvgLossRate = metricsInWindow.Average(m => m.LossRate),
                    MaxOwEstimate = metricsInWindow.Max(m => m.OwEstimate),
                    MaxArrivalDelta = metricsInWindow.Max(m => m.ArrivalDelta),
                    RollbackCount = metricsInWindow.Count(m => m.IsRollback),
                    SampleCount = metricsInWindow.Count
                };
            }
        }

        public void ClearMetrics(string userId)
        {
            lock (_lock)
            {
                _metricsHistory.Remove(userId);
                _lastActivity.Remove(userId);
            }
        }

        public void ClearAll()
        {
            lock (_lock)
            {
                _metricsHistory.Clear();
                _lastActivity.Clear();
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // Set before clearing, so records arriving afterwards hit the early return in
            // RecordPacketMetrics, and reads see empty results.
            _disposed = true;
            lock (_lock)
            {
                _metricsHistory.Clear();
                _lastActivity.Clear();
            }
        }
    }
}
