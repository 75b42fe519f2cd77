using System.Collections.Concurrent;

namespace TeamPing.Core.Synchronization;

/// <summary>
/// Wi-Fi Correction Optimizer
/// Packet loss dynamic correction for cases where jitter is irregular with packet loss on Wi-Fi environments
/// </summary>
public sealed class WiFiCorrectionOptimizer : IDisposable
{
    private readonly UdpJitterSmoother _jitterSmoother;
    private readonly FecOptimizer? _fecOptimizer;
    private readonly object _lock = new();
    private bool _disposed;
    private bool _isWiFiMode;
    /// <summary>
    /// Target correction range (5~15ms)
    /// </summary>
    private const double TARGET_CORRECTION_MS_MIN = 5.0;
    private const double TARGET_CORRECTION_MS_MAX = 15.0;

    /// <summary>
    /// Current applied correction value (milliseconds)
    /// </summary>
    public double CurrentCorrectionMs
    {
        get
        {
            lock (_lock)
            {
                return _currentCorrectionMs;
            }
        }
    }

    /// <summary>
    /// Current packet loss rate (%)
    /// </summary>
    public double CurrentLossRate
    {
        get
        {
            lock (_lock)
            {
                int totalSent = _windowPacketsSent + _windowPacketsLost;
                if (totalSent == 0)
                    return 0;

                // The rate covers only the last LOSS_HISTORY_SIZE events, sent and lost together.
                // For example, 1 lost among 20 events is 5%.
                return (_windowPacketsLost / (double)totalSent) * 100;
            }
        }
    }

    /// <summary>
    /// Whether Optimized for Wi-Fi mode is activated
    /// </summary>
    public bool IsWiFiMode
    {
        get
        {
            lock (_lock)
            {
                return _isWiFiMode;
            }
        }
    }

    private double _currentCorrectionMs = 0;
    private const int LOSS_HISTORY_SIZE = 20; // Analyze recent 20 packets
    private readonly Queue<bool> _packetLossHistory = new();
    private int _windowPacketsSent;
    private int _windowPacketsLost;

    /// <summary>
    /// Constructor - Inject UdpJitterSmoother and FEC optimizer
    /// </summary>
    /// <param name="jitterSmoother">UDP jitter smoother</param>
    /// <param name="fecOptimizer">FEC optimizer (optional)</param>
    public WiFiCorrectionOptimizer(
        UdpJitterSmoother jitterSmoother,
        FecOptimizer? fecOptimizer = null)
    {
        _jitterSmoother = jitterSmoother ?? throw new ArgumentNullException(nameof(jitterSmoother));
        _fecOptimizer = fecOptimizer;

        // Subscribe to jitter smoother events
        _jitterSmoother.PacketReady += OnJitterSmootherPacketReady;
    }

    /// <summary>
    /// Activate Optimized for Wi-Fi mode (automatic loss correction)
    /// </summary>
    /// <param name="initialCorrectionMs">Initial correction value (default: 10ms)</param>
    public void EnableWiFiMode(double initialCorrectionMs = 10.0)
    {
        lock (_lock)
        {
            _isWiFiMode = true;
            _currentCorrectionMs = Math.Clamp(initialCorrectionMs, TARGET_CORRECTION_MS_MIN, TARGET_CORRECTION_MS_MAX);
            // The target delay is the 50 ms base plus the correction, as in AdjustCorrection.
            _jitterSmoother.SetTargetDelay(50 + (int)_currentCorrectionMs);
        }
    }

    /// <summary>
    /// Deactivate Optimized for Wi-Fi mode
    /// </summary>
    public void DisableWiFiMode()
    {
        lock (_lock)
        {
            _isWiFiMode = false;
            _currentCorrectionMs = 0;
            _jitterSmoother.SetTargetDelay(50); // Restore default delay
        }
    }

    /// <summary>
    /// Packet received processing, sync decision integrated with jitter smoother
    /// </summary>
    /// <param name="data">Packet data</param>
    /// <param name="receivedAt">Reception time</param>
    /// <param name="rtpTimestamp">RTP timestamp (optional)</param>
    public void OnPacketReceived(byte[] data, DateTime receivedAt, long? rtpTimestamp = null)
    {
        // A null packet is dropped here before it can reach the smoother's queue.
        if (_disposed || data == null)
            return;

        lock (_lock)
        {
            if (!_isWiFiMode)
            {
                // Pass through to jitter buffer without wifi optimization
                _jitterSmoother.OnPacketReceived(data, receivedAt, rtpTimestamp);
                return;
            }

            // Record success for packet loss analysis
            RecordPacketReceived();

            // Pass to jitter buffer
            _jitterSmoother.OnPacketReceived(data, receivedAt, rtpTimestamp);

            if (_fecOptimizer != null)
            {
                double currentLossRate = CurrentLossRate;
            }

            // Fine-tune correction value (automatic adjustment based on packet loss rate)
            AdjustCorrection();
        }
    }

    /// <summary>
    /// Outgoing packet recording (for packet loss calculation)
    /// </summary>
    public void OnPacketSent()
    {
        lock (_lock)
        {
            _windowPacketsSent++;
            _packetLossHistory.Enqueue(false);

            // Maintain history window size
            while (_packetLossHistory.Count > LOSS_HISTORY_SIZE)
            {
                var old = _packetLossHistory.Dequeue();
                if (old)
                    _windowPacketsLost--;
                else
                    _windowPacketsSent--;
            }
        }
    }

    /// <summary>
    /// Packet loss record (detected by gap detection)
    /// </summary>
    public void OnPacketLost()
    {
        lock (_lock)
        {
            _windowPacketsLost++;
            _packetLossHistory.Enqueue(true);

            // Maintain history window size
            while (_packetLossHistory.Count > LOSS_HISTORY_SIZE)
            {
                var old = _packetLossHistory.Dequeue();
                if (old)
                    _windowPacketsLost--;
                else
                    _windowPacketsSent--;
            }
        }
    }

    private void RecordPacketReceived()
    {
        // Packet reception complete, assume no loss (lost packets are recorded separately by gap detection)
    }

    private void AdjustCorrection()
    {
        if (!_isWiFiMode)
            return;

        // Automatic correction adjustment based on packet loss rate
        double lossRate = CurrentLossRate;

        // Adjust correction value based on loss rate
        if (lossRate > 5)
        {
            // High loss rate → increase buffer (maintain 15ms)
            _currentCorrectionMs = TARGET_CORRECTION_MS_MAX;
        }
        else if (lossRate > 2)
        {
            // Moderate loss rate → adjust moderately (10ms)
            _currentCorrectionMs = 10.0;
        }
        else if (lossRate > 0.5)
        {
            // Low loss rate → minimal correction (5ms)
            _currentCorrectionMs = 5.0;
        }
        else
        {
            // Normal or excellent (maintain minimum correction)
            _currentCorrectionMs = TARGET_CORRECTION_MS_MIN;
        }

        // Constraint: 5~15ms range
        _currentCorrectionMs = Math.Clamp(_currentCorrectionMs, TARGET_CORRECTION_MS_MIN, TARGET_CORRECTION_MS_MAX);

        // Apply correction (reflect to jitter buffer delay calculation)
        int newTargetDelayMs = 50 + (int)_currentCorrectionMs;
        _jitterSmoother.SetTargetDelay(newTargetDelayMs);
    }

    private void OnJitterSmootherPacketReady(byte[] data, DateTime receivedAt)
    {
        if (_disposed)
            return;

        lock (_lock)
        {
            if (_isWiFiMode)
            {
                var correctionMs = _currentCorrectionMs;
            }

            // Notify jitter smoother's packets to external receivers
            PacketReady?.Invoke(data, receivedAt);
        }
    }

    /// <summary>
    /// Reset statistics
    /// </summary>
    public void ResetStats()
    {
        lock (_lock)
        {
            _packetLossHistory.Clear();
            _windowPacketsSent = 0;
            _windowPacketsLost = 0;
        }
    }

    /// <summary>
    /// Smoothed packet delivery event
    /// </summary>
    public event Action<byte[], DateTime>? PacketReady;

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        if (_jitterSmoother != null)
        {
            _jitterSmoother.PacketReady -= OnJitterSmootherPacketReady;
        }

        lock (_lock)
        {
            _packetLossHistory.Clear();
        }
    }
}
