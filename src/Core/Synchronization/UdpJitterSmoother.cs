using System.Collections.Concurrent;

namespace TeamPing.Core.Synchronization;

/// <summary>
/// UDP Jitter Smoothing Buffer
/// Receive UDP packets within a certain time window and align/deliver them
/// Target delivery delay: 50ms (maintaining 20Hz at default settings)
/// </summary>
public sealed class UdpJitterSmoother : IDisposable
{
    private readonly Queue<BufferedPacket> _buffer = new();
    private readonly int _bufferSize;
    private int _targetDelayMs;
    private readonly Timer _renderTimer;
    private readonly int _renderIntervalMs;
    private readonly object _lock = new();
    private readonly JitterBuffer _rfc3550JitterBuffer;
    private bool _disposed;
    private bool _isRunning = true; // Timer starts running by default
    private DateTime _lastRenderTime = DateTime.UtcNow;

    /// <summary>
    /// Smoothed packet delivery event
    /// </summary>
    public event Action<byte[], DateTime>? PacketReady;

    /// <summary>
    /// Buffer packet count (current count)
    /// </summary>
    public int BufferSize
    {
        get
        {
            lock (_lock)
            {
                return _buffer.Count;
            }
        }
    }

    /// <summary>
    /// Average jitter (milliseconds)
    /// </summary>
    public double AverageJitter
    {
        get
        {
            lock (_lock)
            {
                return _averageJitter;
            }
        }
        private set
        {
            lock (_lock)
            {
                _averageJitter = value;
            }
        }
    }

    /// <summary>
    /// Set jitter value directly (external calculation)
    /// </summary>
    public void SetJitter(double jitter)
    {
        lock (_lock)
        {
            _averageJitter = jitter;
        }
    }

    /// <summary>
    /// Set target delay dynamically
    /// </summary>
    public void SetTargetDelay(int targetDelayMs)
    {
        lock (_lock)
        {
            // An external setting is clamped to 10..200 ms, while the RTP-driven update below caps
            // it at 100 ms.
            _targetDelayMs = Math.Max(10, Math.Min(200, targetDelayMs));
        }
    }

    // Average jitter estimate (for RFC 3550-based smoothing)
    private double _averageJitter;

    /// <summary>
    /// Initialize UDP Jitter Smoother
    /// </summary>
    /// <param name="bufferSize">Buffer size (default: 5 packets)</param>
    /// <param name="targetDelayMs">Target waiting time before delivery (default: 50ms)</param>
    /// <param name="renderIntervalMs">Render tick interval (default: 16ms = 60Hz)</param>
    public UdpJitterSmoother(int bufferSize = 5, int targetDelayMs = 50, int renderIntervalMs = 16)
    {
        _bufferSize = bufferSize;
        _targetDelayMs = targetDelayMs;
        // At least 1 ms, so the timer period is always valid.
        _renderIntervalMs = Math.Max(1, renderIntervalMs);
        _rfc3550JitterBuffer = new JitterBuffer();

        // The timer starts at once to match _isRunning = true; owners that want it idle must call
        // Stop.
        _renderTimer = new Timer(OnRenderTick, null, _renderIntervalMs, _renderIntervalMs);
    }

    /// <summary>
    /// Start rendering
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_disposed || _isRunning)
                return;

            _isRunning = true;
            _renderTimer?.Change(_renderIntervalMs, _renderIntervalMs);
        }
    }

    /// <summary>
    /// Stop rendering
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (_disposed || !_isRunning)
                return;

            _isRunning = false;
            _renderTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Expose internal RFC 3550 jitter buffer
    /// </summary>
    public JitterBuffer Rfc3550JitterBuffer => _rfc3550JitterBuffer;

    /// <summary>
    /// Process UDP packet reception
    /// Optionally use RFC 3550 jitter buffer with RTP timestamp
    /// </summary>
    /// <param name="data">Packet data</param>
    /// <param name="receivedAt">Reception time</param>
    /// <param name="rtpTimestamp">RTP timestamp (optional, enables RFC 3550 jitter calculation)</param>
    public void OnPacketReceived(byte[] data, DateTime receivedAt, long? rtpTimestamp = null)
    {
        if (_disposed)
            return;

        lock (_lock)
        {
            // If RTP timestamp is available, use RFC 3550 jitter buffer
            if (rtpTimestamp.HasValue)
            {
                // RTP mode replaces the target delay with the jitter buffer's suggestion on every
                // packet. That overwrites any value set through SetTargetDelay, but only when the
                // suggestion is positive.
                long arrivalMs = (long)(receivedAt - DateTime.UnixEpoch).TotalMilliseconds;
                _rfc3550JitterBuffer.UpdateStats(rtpTimestamp.Value, arrivalMs);

                // Update target delay based on RFC 3550 calculation
                int optimalDelayMs = _rfc3550JitterBuffer.GetOptimalDelayMs(true);
                if (optimalDelayMs > 0)
                {
                    _targetDelayMs = Math.Max(10, Math.Min(100, optimalDelayMs));
                }

                // Update average jitter from RFC 3550
                _averageJitter = _rfc3550JitterBuffer.CurrentJitter;
            }

            // Store packet in buffer
            _buffer.Enqueue(new BufferedPacket
            {
                Data = data,
                ReceivedAt = receivedAt,
                Processed = false
            });

            // Drop oldest packets if buffer is full
            while (_buffer.Count > _bufferSize)
            {
                _buffer.Dequeue();
            }

            // Update jitter calculation for non-RTP scenario (legacy method)
            if (!rtpTimestamp.HasValue && _buffer.Count >= 2)
            {
                var bufferedPackets = _buffer.ToArray();
                double totalJitter = 0;

                // Calculate inter-arrival time deltas between consecutive packets
                double avgInterval = (bufferedPackets[^1].ReceivedAt - bufferedPackets[0].ReceivedAt).TotalMilliseconds
                    / (bufferedPackets.Length - 1);

                for (int i = 1; i < bufferedPackets.Length; i++)
                {
                    double interval = (bufferedPackets[i].ReceivedAt - bufferedPackets[i - 1].ReceivedAt).TotalMilliseconds;
                    double deviation = interval - avgInterval;
                    totalJitter += Math.Abs(deviation);
                }

                _averageJitter = totalJitter / (bufferedPackets.Length - 1);
            }
            // If RTP timestamp is available, RFC 3550 jitter has already been calculated above
        }
    }

    /// <summary>
    /// Process on render tick (60Hz = 16ms)
    /// Check and deliver packets with expired wait times in buffer
    /// </summary>
    private void OnRenderTick(object? state)
    {
        if (_disposed)
            return;

        DateTime now = DateTime.UtcNow;
        // _lastRenderTime is written outside the lock and only on the timer thread.
        double elapsedSinceLastRender = (now - _lastRenderTime).TotalMilliseconds;
        _lastRenderTime = now;

        // Collect packet lists ready for delivery (to avoid deadlock inside lock)
        List<(byte[] data, DateTime receivedAt)>? packetsReady = null;

        lock (_lock)
        {
            // Check packets in buffer for delay completion
            while (_buffer.Count > 0)
            {
                var packet = _buffer.Peek();
                double waitTime = (now - packet.ReceivedAt).TotalMilliseconds;

                // Deliver only if target delay has been reached
                if (waitTime >= _targetDelayMs)
                {
                    _buffer.Dequeue();
                    packetsReady ??= new List<(byte[], DateTime)>();
                    packetsReady.Add((packet.Data, packet.ReceivedAt));
                }
                else
                {
                    break;
                }
            }
        }

        // Invoke event outside of lock
        if (packetsReady != null)
        {
            foreach (var (data, receivedAt) in packetsReady)
            {
                // Handlers run outside the lock, so they can call back into the smoother, for
                // example BufferSize or SetTargetDelay, without deadlocking.
                PacketReady?.Invoke(data, receivedAt);
            }
        }
    }

    /// <summary>
    /// Clear buffer
    /// </summary>
    public void ClearBuffer()
    {
        lock (_lock)
        {
            _buffer.Clear();
            _averageJitter = 0;
            // Resetting the RTP statistics along with the buffer keeps jitter from an earlier
            // session from carrying over.
            _rfc3550JitterBuffer.Reset();
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        _renderTimer?.Dispose();

        lock (_lock)
        {
            _buffer.Clear();
        }
    }

    /// <summary>
    /// Buffered packet (including reception time)
    /// </summary>
    private class BufferedPacket
    {
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public DateTime ReceivedAt { get; set; }
        public bool Processed { get; set; }
    }
}
