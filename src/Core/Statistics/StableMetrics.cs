/*
 * Summarizes a batch of latency samples into fixed statistics and a quality grade. From computes
 * the mean, standard deviation and percentiles from an HdrHistogram, and the median and spike
 * count from the raw samples. GradeFor then maps median, jitter and spike rate to a grade.
 */
namespace TeamPing.Core.Statistics;

/// <summary>
/// 샘플 집계 결과 (UI·리포트 공통 형식)
/// </summary>
public readonly struct StableMetrics
{
    /// <summary>샘플 수</summary>
    public int N { get; }
    /// <summary>평균</summary>
    public double MeanMs { get; }
    /// <summary>중앙값</summary>
    public double MedianMs { get; }
    /// <summary>지터 (표준편차)</summary>
    public double JitterMs { get; }
    /// <summary>P75</summary>
    public double P75Ms { get; }
    /// <summary>P90</summary>
    public double P90Ms { get; }
    /// <summary>P95</summary>
    public double P95Ms { get; }
    /// <summary>P99</summary>
    public double P99Ms { get; }
    /// <summary>스파이크율 (&gt; 3×중앙값, %)</summary>
    public double SpikeRatePercent { get; }
    /// <summary>등급 (Excellent/Good/Fair/Poor/Critical)</summary>
    public string Grade { get; }

    /// <summary>Initialize StableMetrics with all fields</summary>
    public StableMetrics(int n, double mean, double median, double jitter, double p75, double p90, double p95, double p99, double spikeRate, string grade)
    {
        N = n;
        MeanMs = mean;
        MedianMs = median;
        JitterMs = jitter;
        P75Ms = p75;
        P90Ms = p90;
        P95Ms = p95;
        P99Ms = p99;
        SpikeRatePercent = spikeRate;
        Grade = grade;
    }

    /// <summary>샘플 목록에서 StableMetrics 생성</summary>
    public static StableMetrics From(IReadOnlyList<double> samples)
    {
        // A null or empty list yields all zeros and the grade "Unknown", which GradeFor never
        // returns.
        if (samples == null || samples.Count == 0)
            return new StableMetrics(0, 0, 0, 0, 0, 0, 0, 0, 0, "Unknown");
        var hdr = new HdrHistogram(0.1, 10000, 2);
        hdr.RecordAll(samples);
        var median = StatisticalTests.Median(samples);
        // The comparison below is strict: with a median of 20 the threshold is 60, so a 60 ms
        // sample is not a spike but a 61 ms one is.
        var spikeThreshold = median * 3;
        int spikeCount = 0;
        for (int i = 0; i < samples.Count; i++)
        {
            if (samples[i] > spikeThreshold) spikeCount++;
        }
        // For example, 2 spikes in 40 samples gives 2 * 100.0 / 40 = 5.0 percent.
        double spikeRate = samples.Count > 0 ? spikeCount * 100.0 / samples.Count : 0;
        var jitter = hdr.StdDev;
        // The grade uses unrounded values, so it can differ from a grade recomputed from the
        // rounded fields below.
        string grade = GradeFor(median, jitter, spikeRate);
        return new StableMetrics(
            n: samples.Count,
            mean: Math.Round(hdr.Mean, 2),
            median: Math.Round(median, 2),
            jitter: Math.Round(jitter, 2),
            p75: Math.Round(hdr.Percentile(0.75), 2),
            p90: Math.Round(hdr.Percentile(0.90), 2),
            p95: Math.Round(hdr.Percentile(0.95), 2),
            p99: Math.Round(hdr.Percentile(0.99), 2),
            spikeRate: Math.Round(spikeRate, 2),
            grade: grade);
    }

    /// <summary>
    /// Tiers are tested from best to worst, and all three limits of a tier must hold. For example,
    /// median 25, jitter 4 and spike rate 0 fail Excellent on jitter and return Good.
    /// </summary>
    private static string GradeFor(double median, double jitter, double spikeRate)
    {
        if (median <= 30 && jitter <= 3 && spikeRate <= 1) return "Excellent";
        if (median <= 50 && jitter <= 6 && spikeRate <= 3) return "Good";
        if (median <= 80 && jitter <= 12 && spikeRate <= 6) return "Fair";
        if (median <= 120 && jitter <= 20 && spikeRate <= 10) return "Poor";
        return "Critical";
    }
}
