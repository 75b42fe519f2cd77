using System;

namespace TeamPing.Core.Synchronization;

/// <summary>
/// EWMA (Exponentially Weighted Moving Average) RTT calculator.
/// 
/// EWMA formula: EWMA_new = alpha * sample + (1 - alpha) * EWMA_old
/// </summary>
public class EwmaRttCalculator
{
    /// <summary>
    /// Alpha stays in [0.001, 1.0]; at 0.2, samples 100 then 200 give 0.2*200 + 0.8*100 = 120.
    /// </summary>
    private double _alpha = 0.2;
    private double _ewmaRtt;
    private bool _isActive;
    private readonly object _lock = new();

    /// <summary>
    /// The EWMA alpha coefficient (default 0.2).
    /// Higher alpha = more weight on new samples.
    /// </summary>
    public double Alpha
    {
        get { lock (_lock) { return _alpha; } }
        set 
        { 
            lock (_lock) 
            { 
                // NaN or infinite values are ignored and keep the old alpha, because Math.Min/Max
                // would pass NaN through and corrupt every later average.
                if (double.IsNaN(value) || double.IsInfinity(value)) return;
                _alpha = Math.Max(0.001, Math.Min(1.0, value)); 
            } 
        }
    }

    /// <summary>
    /// Update EWMA RTT with a new sample.
    /// </summary>
    public void UpdateRtt(double rttSample)
    {
        // Negative, NaN and infinite samples are dropped without changing state, so a bad sample
        // can never poison the average.
        if (double.IsNaN(rttSample) || double.IsInfinity(rttSample) || rttSample < 0) return;

        lock (_lock)
        {
            if (!_isActive)
            {
                // The first sample seeds the average directly; blending it with the initial 0
                // would drag the estimate low for many samples.
                _ewmaRtt = rttSample;
                _isActive = true;
            }
            else
            {
                // EWMA formula: EWMA_new = alpha * sample + (1 - alpha) * EWMA_old
                _ewmaRtt = _alpha * rttSample + (1 - _alpha) * _ewmaRtt;
            }
        }
    }

    /// <summary>
    /// Get current EWMA RTT value in milliseconds.
    /// </summary>
    public double CurrentRtt
    {
        get { lock (_lock) { return _ewmaRtt; } }
    }

    /// <summary>
    /// Whether the calculator has received at least one sample.
    /// </summary>
    public bool IsActive
    {
        get { lock (_lock) { return _isActive; } }
    }

    /// <summary>
    /// Reset the calculator state.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _ewmaRtt = 0;
            _isActive = false;
        }
    }
}
