/*
 * Buffers incoming UDP payloads and releases them one at a time from a timer, holding back enough
 * packets to absorb arrival jitter. Each OnPacketReceived appends the packet and records its
 * arrival time. It then recomputes jitter as the mean absolute deviation of recent inter-arrival
 * gaps and turns that into a target queue depth. Each tick emits the oldest packet once the queue
 * reaches the target, or after 120 ms without an emit, and raises PacketReady outside the lock.
 */
using System.Collections.Concurrent;

namespace TeamPing.Core.Synchronization;

public sealed class AdaptiveUdpJitterBuffer : IDisposable
{
    private readonly object _lock = new();
    private readonly LinkedList<BufferedPacket> _buffer = new();
    private readonly Queue<DateTime> _recentArrivals = new();
    private readonly Timer _tick;
    private bool _disposed;
    
    private readonly int _minBuffer;
    private readonly int _maxBuffer;

    private int _targetBuffer;
    private DateTime _lastEmit = DateTime.UtcNow;
    private double _avgInterArrivalJitterMs;
    public event Action<byte[], DateTime>? PacketReady;
    public AdaptiveUdpJitterBuffer(int initialTarget = 4, int min = 2, int max = 16, int tickMs = 10)
    {
        _minBuffer = min;
        _maxBuffer = max;
        // initialTarget is clamped into [min, max]. Math.Clamp throws if min exceeds max, and
        // AdjustTarget runs the same clamp on every packet.
        _targetBuffer = Math.Clamp(initialTarget, _minBuffer, _maxBuffer);

        // The timer first fires after tickMs and then every tickMs on thread-pool threads, so
        // ticks can run alongside OnPacketReceived. Both of them take _lock.
        _tick = new Timer(OnTick, null, tickMs, tickMs);
    }

    public void OnPacketReceived(byte[] data, DateTime receivedAt)
    {
        if (_disposed) return;
        lock (_lock)
        {
            _buffer.AddLast(new BufferedPacket
            {
                Data = data,
                ReceivedAt = receivedAt
            });

            // When the queue is over max, the oldest packet is dropped rather than the new one, so
            // the queue never holds more than max entries.
            if (_buffer.Count > _maxBuffer)
                _buffer.RemoveFirst();

            // Arrival times are kept apart from the queue, so emitted packets still count.
            _recentArrivals.Enqueue(receivedAt);
            if (_recentArrivals.Count > 12)
                _recentArrivals.Dequeue();

            RecalcInterArrivalJitter();
            AdjustTarget();
        }
    }

    private void RecalcInterArrivalJitter()
    {
        // Uses only the last 12 arrivals, giving at most 11 gaps; with fewer than 3 arrivals the
        // previous jitter value is kept.
        var recent = _recentArrivals.ToArray();
        if (recent.Length < 3) return;

        var deltas = new List<double>();

        // Для inter-arrival jitter работаем по порядку прибытия пакетов
        for (int i = 1; i < recent.Length; i++)
        {
            // Gaps follow the order of OnPacketReceived calls, not timestamp order, so a
            // receivedAt earlier than the previous one gives a negative gap.
            var delta = (recent[i] - recent[i - 1]).TotalMilliseconds;
            deltas.Add(delta);
        }
        
        var avg = deltas.Average();
        // This is the mean absolute deviation of the gaps. For example, gaps 10, 30 and 20 have
        // mean 20 and deviations 10, 10 and 0, which gives 6.67 ms.
        _avgInterArrivalJitterMs = deltas.Sum(d => Math.Abs(d - avg)) / deltas.Count;
    }

    private void AdjustTarget()
    {
        // Более стабильная адаптация буфера
        var desired = _minBuffer + (int)Math.Ceiling(_avgInterArrivalJitterMs / 4d);
        _targetBuffer = Math.Clamp(desired, _minBuffer, _maxBuffer);
    }

    private void OnTick(object? _)
    {
        if (_disposed) return;
        
        BufferedPacket? packetToEmit = null;
        
        lock (_lock)
        {
            // Нормальный режим: отдаем пакет из ведущей очереди, если есть запас предзаполнения
            if (_buffer.Count >= _targetBuffer)
            {
                packetToEmit = _buffer.First!.Value;
                _buffer.RemoveFirst();
                _lastEmit = DateTime.UtcNow;
            }
            else if (_buffer.Count > 0)
            {
                // Fallback: если пакетов мало, но прошло много времени
                if ((DateTime.UtcNow - _lastEmit).TotalMilliseconds > 120d)
                {
                    packetToEmit = _buffer.First!.Value;
                    _buffer.RemoveFirst();
                    _lastEmit = DateTime.UtcNow;
                }
            }
        }
        
        if (packetToEmit != null)
            PacketReady?.Invoke(packetToEmit.Data, packetToEmit.ReceivedAt);
    }

    public int GetTargetBuffer()
    {
        lock (_lock)
            return _targetBuffer;
    }

    public double GetInterArrivalJitter()
    {
        lock (_lock)
            return _avgInterArrivalJitterMs;
    }

    public int GetCurrentBufferSize()
    {
        lock (_lock)
            return _buffer.Count;
    }

    public void Clear()
    {
        lock (_lock)
        {
            _buffer.Clear();
            _recentArrivals.Clear();
            _avgInterArrivalJitterMs = 0;
            _targetBuffer = _minBuffer;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _tick?.Dispose();

        lock (_lock)
        {
            _buffer.Clear();
        }
    }

    private sealed class BufferedPacket
    {
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public DateTime ReceivedAt { get; set; }
    }
}
