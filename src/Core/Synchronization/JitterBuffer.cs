using System;

namespace TeamPing.Core.Synchronization;

/// <summary>
/// Jitter Buffer calculator based on RFC 3550 (Real-time Transport Protocol).
/// 
/// RFC 3550 jitter formula: J = J + (|D(i-1, i)| - J) / 16
/// where D(i-1, i) = (RxTime_i - RxTime_(i-1)) - (LocalTime_i - LocalTime_(i-1))
/// </summary>
public class JitterBuffer
{
    private double _jitter;
    private long _prevTransit;
    private const double Gain = 1.0 / 16; // RFC 3550 algorithm gain = 1/16
    private bool _isActive;

    /// <summary>
    /// Update jitter calculation based on packet timestamps.
    /// </summary>
    public void UpdateStats(long rtpTimestamp, long arrivalTime)
    {
        // Transit is the arrival time minus the sender timestamp; both must use the same units,
        // and any constant clock offset cancels out in the difference.
        var transit = arrivalTime - rtpTimestamp;

        if (_isActive)
        {
            // With J = 0 and |D| = 32, the first update gives J = 2, so jitter rises gradually at
            // a gain of 1/16.
            var difference = Math.Abs(transit - _prevTransit);
            // RFC 3550: J = J + (|D| - J) / 16
            _jitter = _jitter + ((difference - _jitter) * Gain);
        }

        _prevTransit = transit;
        _isActive = true;
    }

    /// <summary>
    /// Calculate optimal playout delay based on current jitter.
    /// </summary>
    public int GetOptimalDelayMs(bool gameMode = true)
    {
        if (!_isActive || _jitter <= 0) return 0;

        // Buffer delay = jitter * factor: 1.5 in game mode, 2.0 otherwise
        var factor = gameMode ? 1.5 : 2.0;
        // Truncated toward zero; jitter 10 gives 15 ms in game mode and 20 ms otherwise, and
        // jitter below 1 in game mode gives 0.
        var delay = (int)(_jitter * factor);
        
        return delay;
    }

    /// <summary>
    /// Get current jitter value.
    /// </summary>
    public double CurrentJitter => _jitter;

    /// <summary>
    /// Whether the jitter buffer has received any samples.
    /// </summary>
    public bool IsActive => _isActive;

    /// <summary>
    /// Reset jitter buffer state.
    /// </summary>
    public void Reset()
    {
        _jitter = 0;
        _prevTransit = 0;
        _isActive = false;
    }
}
