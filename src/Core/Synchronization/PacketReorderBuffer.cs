using System;
using System.Collections.Generic;
using System.Linq;

namespace TeamPing.Core.Synchronization;

/// <summary>
/// Packet reordering buffer applied before decode.
/// </summary>
public class PacketReorderBuffer
{
    /// <summary>
    /// Event raised when packets are ready to be decoded in order.
    /// </summary>
    public event Action<byte[], ushort>? PacketReady; // Data, SequenceId

    /// <summary>
    /// Event raised when a packet loss/gap is detected.
    /// </summary>
    public event Action<List<ushort>>? GapDetected; // Missing sequence IDs

    /// <summary>
    /// Event raised when duplicate packets are detected.
    /// </summary>
    public event Action<ushort>? DuplicateDetected; // Sequence ID

    private readonly Dictionary<ushort, BufferedPacket> _buffer = new();
    private ushort _expectedSequence;
    private bool _started;
    private readonly object _lock = new();
    private readonly int _reorderWindowMs;
    private readonly int _maxBufferSize;
    private DateTimeOffset _lastReceivedTime = DateTimeOffset.UtcNow;

    private class BufferedPacket
    {
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public ushort Sequence { get; set; }
        public DateTimeOffset ReceivedAt { get; set; }
        public bool Processed { get; set; }
    }

    public PacketReorderBuffer(int reorderWindowMs = 15, int maxBufferSize = 100)
    {
        _reorderWindowMs = reorderWindowMs;
        _maxBufferSize = maxBufferSize;
    }

    /// <summary>
    /// Distance from <paramref name="from"/> to <paramref name="to"/> along ushort wraparound.
    /// e.g. ForwardDistance(65535, 0) == 1.
    /// </summary>
    private static ushort ForwardDistance(ushort from, ushort to) => (ushort)(to - from);

    /// <summary>
    /// True if <paramref name="a"/> is strictly before <paramref name="b"/> in ushort-wraparound order.
    /// Uses the half-range rule: a before b iff forward-distance is in (0, 32768).
    /// </summary>
    private static bool IsBefore(ushort a, ushort b)
    {
        // Wraparound order: IsBefore(65535, 0) is true because (ushort)(0 - 65535) = 1; a distance
        // of 32768 or more counts as behind.
        var diff = (ushort)(b - a);
        return diff != 0 && diff < 32768;
    }

    /// <summary>
    /// Add a received packet to the reorder buffer.
    /// </summary>
    public void OnPacketReceived(byte[] data, ushort sequence, DateTimeOffset receivedAt)
    {
        if (data == null) return;

        lock (_lock)
        {
            // The first packet sets the expected sequence, so earlier packets that arrive later
            // are reported as duplicates.
            if (!_started)
            {
                _started = true;
                _expectedSequence = sequence;
            }

            // Too old packet (before expected sequence) — drop as duplicate/reordered
            if (IsBefore(sequence, _expectedSequence))
            {
                DuplicateDetected?.Invoke(sequence);
                return;
            }

            // Already buffered — drop as duplicate
            if (_buffer.ContainsKey(sequence))
            {
                DuplicateDetected?.Invoke(sequence);
                return;
            }

            // An entry's ReceivedAt, not the call time, decides when it becomes stale against the
            // reorder window.
            _lastReceivedTime = receivedAt;
            _buffer[sequence] = new BufferedPacket
            {
                Data = data,
                Sequence = sequence,
                ReceivedAt = receivedAt,
                Processed = false
            };

            // Cap buffer: evict the entry with the oldest ReceivedAt (earliest wall-clock, possibly the
            // smallest key if a stream's tail hasn't arrived) rather than nearest-forward — nearest-forward
            // would evict the entry we're about to deliver, breaking normal in-order playback.
            if (_buffer.Count > _maxBufferSize)
            {
                var oldestKey = _buffer.OrderBy(kvp => kvp.Value.ReceivedAt).First().Key;
                _buffer.Remove(oldestKey);
            }

            ProcessReorderBuffer(receivedAt);
        }
    }

    private void ProcessReorderBuffer(DateTimeOffset currentTime)
    {
        var processedList = new List<(ushort Sequence, byte[] Data)>();
        var missingSequences = new List<ushort>();
        // An entry received at or before this instant has waited the full window, so the gap in
        // front of it is given up on.
        var reorderDeadline = currentTime.AddMilliseconds(-_reorderWindowMs);

        // Deliver everything contiguous from _expectedSequence forward.
        while (_buffer.Count > 0)
        {
            if (_buffer.TryGetValue(_expectedSequence, out var brBuffered))
            {
                processedList.Add((_expectedSequence, brBuffered.Data));
                _buffer.Remove(_expectedSequence);
                _expectedSequence++;
                continue;
            }

            // _expectedSequence isn't present. Find the nearest forward key.
            var nextSeq = NearestForwardKey();
            var gap = ForwardDistance(_expectedSequence, nextSeq);

            // Forward distance is unsigned, so this only triggers at 0, which cannot happen once
            // the expected key is found missing.
            if (gap <= 0)
            {
                // nextSeq is behind/equal on the modular circle — wait.
                break;
            }

            // A gap wider than the buffer capacity is skipped without reporting any missing
            // sequences.
            if (gap > _maxBufferSize)
            {
                // Gap so wide it's unrecoverable: advance straight to the next contiguous run rather than
                // flooding GapDetected with tens of thousands of entries (which would drive the caller into a
                // massive synchronous retransmit burst) or looping record-by-record.
                _expectedSequence = nextSeq;
                continue;
            }

            if (_buffer[nextSeq].ReceivedAt <= reorderDeadline)
            {
                // Stale far-future entry: a gap forms behind it. Record the missing sequences
                // before nextSeq (bounded by _maxBufferSize) and jump.
                for (int i = 0; i < gap; i++)
                    missingSequences.Add((ushort)(_expectedSequence + i));
                _expectedSequence = nextSeq;
                continue;
            }

            // Gap is recent — wait within the reorder window for out-of-order delivery.
            for (int i = 0; i < gap; i++)
                missingSequences.Add((ushort)(_expectedSequence + i));
            // The still-recent gap is reported on every call until it fills or goes stale, so
            // listeners can receive the same ids repeatedly.
            break;
        }

        // Gaps are raised before ready packets, and both events fire inside the caller's lock.
        if (missingSequences.Count > 0)
            GapDetected?.Invoke(missingSequences);

        foreach (var (seq, data) in processedList)
            PacketReady?.Invoke(data, seq);
    }

    private ushort NearestForwardKey()
    {
        // _buffer is non-empty when called and lock is held.
        var seedSeq = _expectedSequence;
        var nearestDistance = int.MaxValue;
        foreach (var seq in _buffer.Keys)
        {
            // Keys behind the expected sequence measure as large forward distances, so keys ahead
            // always win.
            var dist = ForwardDistance(_expectedSequence, seq);
            if (dist < nearestDistance)
            {
                nearestDistance = dist;
                seedSeq = seq;
            }
        }
        return seedSeq;
    }

    /// <summary>
    /// Clear the reorder buffer.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _buffer.Clear();
            // _lastReceivedTime is left as is; only sequence state is reset, and the next packet
            // reseeds it.
            _expectedSequence = 0;
            _started = false;
        }
    }

    /// <summary>
    /// Current buffer size.
    /// </summary>
    public int BufferSize
    {
        get { lock (_lock) { return _buffer.Count; } }
    }

    /// <summary>
    /// Expected next sequence number.
    /// </summary>
    public ushort ExpectedSequence
    {
        get { lock (_lock) { return _expectedSequence; } }
    }
}
