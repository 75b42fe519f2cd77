using System;
using System.Collections.Generic;

namespace TeamPing.Core.Statistics;

/// <summary>
/// Logarithmic-bucket HDR histogram. Memory is O(significant-bucket) regardless of
/// sample count, making it feasible to record tens of millions of RTTs and still
/// answer percentile queries. Bucket lower bounds give ~1 significant-digit
/// resolution, which is enough for jitter buffer sizing and audio SLOs.
///
/// Thread safety: this implementation is NOT thread-safe — protect externally or
/// maintain one histogram per producer thread and merge on query.
/// </summary>
public sealed class HdrHistogram
{
    private readonly double _minVal;
    private readonly double _maxVal;
    private readonly int _sig;
    private readonly Dictionary<int, int> _buckets = new();

    public int Count { get; private set; }
    private double _total;
    private double _sumSq;

    public HdrHistogram(double minVal = 0.1, double maxVal = 10000.0,
                        int significantDigits = 2)
    {
        // Non-positive bounds are replaced because BucketIndex divides by _minVal and takes a log.
        if (minVal <= 0) minVal = 0.1;
        if (maxVal <= minVal) maxVal = minVal * 1000.0;
        _minVal = minVal;
        _maxVal = maxVal;
        _sig = Math.Max(0, significantDigits);
    }

    private int BucketIndex(double v)
    {
        if (v <= _minVal) return 0;
        // Bucket width is one part in 10^_sig of natural log; with the defaults, 1.0 ms gives
        // (int)(ln(10) * 100) = 230.
        return (int)(Math.Log(v / _minVal) * Math.Pow(10.0, _sig));
    }

    private double BucketValue(int b)
        => _minVal * Math.Exp(b / Math.Pow(10.0, _sig));

    public void Record(double v)
    {
        // Only the bucket uses the clamped value; Mean and StdDev use the raw sample, so
        // out-of-range values still shift them.
        double clamped = Math.Min(Math.Max(v, _minVal), _maxVal);
        int idx = BucketIndex(clamped);
        _buckets[idx] = _buckets.TryGetValue(idx, out int c) ? c + 1 : 1;
        Count++;
        _total += v;
        _sumSq += v * v;
    }

    public void RecordAll(IEnumerable<double> values)
    {
        foreach (var v in values) Record(v);
    }

    public double Mean => Count > 0 ? _total / Count : 0.0;

    public double StdDev
    {
        get
        {
            if (Count < 2) return 0.0;
            double mean = Mean;
            // Single-pass sum-of-squares variance; cancellation can push it slightly negative,
            // hence the zero floor below.
            double variance = (_sumSq - Count * mean * mean) / (Count - 1);
            return variance > 0 ? Math.Sqrt(variance) : 0.0;
        }
    }

    /// <summary>Percentile with q in [0, 1].</summary>
    public double Percentile(double q)
    {
        if (Count == 0) return 0.0;
        if (q < 0) q = 0;
        if (q > 1) q = 1;
        // Returns the lower bound of the first bucket whose cumulative count reaches Count*q; q =
        // 0 gives the lowest bucket.
        double target = Count * q;
        double cum = 0;
        var keys = new List<int>(_buckets.Keys);
        keys.Sort();
        foreach (var k in keys)
        {
            cum += _buckets[k];
            if (cum >= target) return BucketValue(k);
        }
        return keys.Count > 0 ? BucketValue(keys[keys.Count - 1]) : 0.0;
    }
}
