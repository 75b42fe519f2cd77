using System;
using System.Collections.Generic;
using System.Linq;

namespace TeamPing.Core.Synchronization;

/// <summary>
/// NACK (Negative Acknowledgement) Retransmission Manager.
/// NACK-based retransmission with EWMA RTT + RTO.
/// 
/// On NACK, sender checks cache for packet and retransmits.
/// </summary>
public class NackRetransmissionManager
{
    /// <summary>
    /// Information about a packet that needs retransmission.
    /// </summary>
    private class CachedPacket
    {
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public ushort Sequence { get; set; }
        public string TargetUserId { get; set; } = string.Empty;
        public DateTimeOffset CachedAt { get; set; }
    }

    /// <summary>
    /// Keyed by sequence only, so one cached copy per sequence number exists across all targets.
    /// </summary>
    private readonly Dictionary<ushort, CachedPacket> _retransmissionCache = new();
    private readonly Dictionary<string, EwmaRttCalculator> _rttCalculators = new();
    private readonly Dictionary<string, double> _rtoValues = new();
    private readonly object _lock = new();
    private const int MaxCacheSize = 200;
    private readonly TimeSpan _cacheTimeout = TimeSpan.FromSeconds(2.0);
    private DateTimeOffset _lastCleanup = DateTimeOffset.UtcNow;

    /// <summary>
    /// Event raised when a NACK needs to be sent for missing sequences.
    /// </summary>
    public event Action<string, List<ushort>>? NackRequested; // targetUserId, missing sequences

    /// <summary>
    /// Event raised when a retransmission is requested (for logging/statistics).
    /// </summary>
    public event Action<string, ushort, byte[]>? RetransmissionRequested; // targetUserId, sequence, data

    /// <summary>
    /// Cache a packet for potential retransmission.
    /// </summary>
    public void CachePacket(string targetUserId, ushort sequence, byte[] data)
    {
        if (data == null) return;

        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow;
            
            // A fresh entry for a different non-empty target blocks re-caching; the same target,
            // or an entry past the timeout, is replaced.
            if (_retransmissionCache.TryGetValue(sequence, out var existing))
            {
                // If same sequence within timeout, skip re-caching
                if ((now - existing.CachedAt).TotalSeconds < _cacheTimeout.TotalSeconds
                    && !string.IsNullOrEmpty(existing.TargetUserId) && existing.TargetUserId != targetUserId)
                {
                    return; // Already cached for another target, skip
                }
            }

            _retransmissionCache[sequence] = new CachedPacket
            {
                Data = data,
                Sequence = sequence,
                TargetUserId = targetUserId,
                CachedAt = now
            };

            // Evict oldest if cache exceeds limit
            if (_retransmissionCache.Count > MaxCacheSize)
            {
                // Only one entry is evicted per insert, which is enough because each call adds at
                // most one entry.
                var oldest = _retransmissionCache.OrderBy(kvp => kvp.Value.CachedAt).First().Key;
                _retransmissionCache.Remove(oldest);
            }

            // Cleanup expired packets periodically
            if ((now - _lastCleanup).TotalSeconds >= 1.0)
            {
                CleanupExpiredPackets(now);
                _lastCleanup = now;
            }
        }
    }

    /// <summary>
    /// Send a NACK message for missing packet sequences.
    /// </summary>
    public void SendNack(string targetUserId, List<ushort> missingSequences)
    {
        if (missingSequences == null || missingSequences.Count == 0) return;

        lock (_lock)
        {
            // Handlers run while the lock is held, so a handler that calls back into this manager
            // on another thread can deadlock.
            var handler = NackRequested;
            if (handler == null) return; // Silent drop: no handler
            handler.Invoke(targetUserId, missingSequences);
        }
    }

    /// <summary>
    /// Handle incoming NACK request - retransmit cached packets if available.
    /// </summary>
    public void HandleNackRequest(string targetUserId, List<ushort> requestedSequences)
    {
        if (requestedSequences == null || requestedSequences.Count == 0) return;

        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow;

            foreach (var sequence in requestedSequences)
            {
                if (_retransmissionCache.TryGetValue(sequence, out var cached))
                {
                    // An entry with an empty target serves any requester; a wrong-target entry is
                    // kept for its own target, and only an expired entry is removed.
                    if ((string.IsNullOrEmpty(cached.TargetUserId) || cached.TargetUserId == targetUserId)
                        && (now - cached.CachedAt) <= _cacheTimeout)
                    {
                        RetransmissionRequested?.Invoke(targetUserId, sequence, cached.Data);
                    }
                    else if ((now - cached.CachedAt) > _cacheTimeout)
                    {
                        // Expired - remove from cache
                        _retransmissionCache.Remove(sequence);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Update RTT for RTO (Retransmission Timeout) calculation.
    /// Uses EWMA with adaptive RTO.
    /// </summary>
    public void UpdateRtt(string targetUserId, double rttSample)
    {
        // Negative samples are ignored here as well, before any per-target calculator is created.
        if (rttSample < 0) return;

        lock (_lock)
        {
            if (!_rttCalculators.TryGetValue(targetUserId, out var calculator))
            {
                calculator = new EwmaRttCalculator();
                _rttCalculators[targetUserId] = calculator;
            }

            calculator.UpdateRtt(rttSample);

            // RTO = 1.5 * RTT + 2 * |sample - RTT|
            var currentRtt = calculator.CurrentRtt;
            // The deviation uses the already-updated average; RTT 100 with sample 100 gives 150,
            // and the result is clamped to 50..300 ms.
            var rto = currentRtt * 1.5 + 2.0 * Math.Abs(rttSample - currentRtt);
            _rtoValues[targetUserId] = Math.Max(50.0, Math.Min(rto, 300.0)); // Clamp 50ms-300ms
        }
    }

    /// <summary>
    /// Get current RTO value for a target.
    /// </summary>
    public double GetRto(string targetUserId)
    {
        lock (_lock)
        {
            if (_rtoValues.TryGetValue(targetUserId, out var rto))
                return rto;
            // Targets with no RTT sample yet get 100 ms.
            return 100.0; // Default initial RTO
        }
    }

    private void CleanupExpiredPackets(DateTimeOffset now)
    {
        // Keys are collected into a list first because removing from a Dictionary while
        // enumerating it throws.
        var expiredKeys = _retransmissionCache
            .Where(kvp => (now - kvp.Value.CachedAt) > _cacheTimeout)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var key in expiredKeys)
        {
            _retransmissionCache.Remove(key);
        }
    }

    /// <summary>
    /// Clear the retransmission cache.
    /// </summary>
    public void ClearCache()
    {
        lock (_lock) { _retransmissionCache.Clear(); }
    }

    /// <summary>
    /// Clear cache and RTT state for a specific target.
    /// </summary>
    public void ClearCacheForUser(string targetUserId)
    {
        lock (_lock)
        {
            var keys = _retransmissionCache.Where(kvp => kvp.Value.TargetUserId == targetUserId).Select(kvp => kvp.Key).ToList();
            foreach (var k in keys) _retransmissionCache.Remove(k);
            _rttCalculators.Remove(targetUserId);
            _rtoValues.Remove(targetUserId);
        }
    }

    /// <summary>
    /// Current cache size.
    /// </summary>
    public int CacheSize
    {
        get { lock (_lock) { return _retransmissionCache.Count; } }
    }
}
