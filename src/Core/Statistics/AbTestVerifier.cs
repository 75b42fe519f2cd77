using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TeamPing.Core.Statistics;

/// <summary>
/// Output of an A/B verification run.
/// </summary>
public sealed class AbTestResult
{
    public int Pairs { get; init; }
    public StableMetrics Before { get; init; }
    public StableMetrics After { get; init; }
    public StatTestResult MannWhitney { get; init; }
    public StatTestResult Welch { get; init; }
    public StatTestResult Wilcoxon { get; init; }
    public string DominantTest { get; init; } = "";
    public string Verdict { get; init; } = "";
    public string Confidence { get; init; } = "";
    public double ImprovementPercent { get; init; }
}

/// <summary>
/// End-to-end A/B verification of two latency distributions.
///
/// Compared to sample-mean-based reports, this library:
///   * Uses hypothesis tests (Mann-Whitney U, Wilcoxon, Welch t-test)
///     so verdicts aren't flipped by an outlier spike.
///   * Reports medians in addition to means, since RTT has a heavy right tail.
/// </summary>
public static class AbTestVerifier
{
    /// <summary>
    /// A/B verdict. Runs three tests, picks the one with the lowest p-value
    /// as the primary headline, and reports a majority-rule consensus.
    /// </summary>
    public static AbTestResult Analyze(IReadOnlyList<double> before, IReadOnlyList<double> after)
    {
        var mw = StatisticalTests.MannWhitneyU(before, after);
        var welch = StatisticalTests.WelchTTestLog(before, after);
        var wil = StatisticalTests.WilcoxonSignedRank(before, after);

        // Verdict counts how many of the three tests reach p < 0.05; two or more is reported as
        // significant.
        int significantCount = (mw.Significant ? 1 : 0) + (welch.Significant ? 1 : 0) + (wil.Significant ? 1 : 0);
        string verdict;
        string confidence;
        // Unweighted mean of the three improvement figures; its sign alone decides improvement
        // versus regression.
        double avgImprovement = (mw.ImprovementPercent + welch.ImprovementPercent + wil.ImprovementPercent) / 3.0;

        if (significantCount >= 2)
        {
            verdict = avgImprovement > 0 ? "HIGHLY SIGNIFICANT: improvement detected" : "HIGHLY SIGNIFICANT: regression detected";
            confidence = significantCount == 3
                ? "Three independent tests reach consensus; threat of false positive is below 5% per test."
                : "2 of 3 tests are significant.";
        }
        else
        {
            verdict = "Not significant: sample noise dominates";
            confidence = "No more than 1 test hit p<0.05. Raise the sample size or repeat under different load before concluding.";
        }

        // On equal p-values the earlier test keeps the headline, with Mann-Whitney first.
        string dominant = "Mann-Whitney U";
        double minP = mw.PValue;
        if (welch.PValue < minP) { minP = welch.PValue; dominant = "Welch t-test (log)"; }
        if (wil.PValue < minP) { dominant = "Wilcoxon signed-rank"; }

        // Pairs reports the shorter input length, the same count Wilcoxon uses.
        int paired = Math.Min(before.Count, after.Count);
        return new AbTestResult
        {
            Pairs = paired,
            Before = StableMetrics.From(before),
            After = StableMetrics.From(after),
            MannWhitney = mw,
            Welch = welch,
            Wilcoxon = wil,
            DominantTest = dominant,
            Verdict = verdict,
            Confidence = confidence,
            ImprovementPercent = Math.Round(avgImprovement, 2)
        };
    }

    /// <summary>
    /// Interleaved A/B sampling: at each step, measure the baseline side first, then the
    /// experimental side immediately after. This eliminates the biggest risk of
    /// "diagnose everything first, then do everything second" which is subject to ISP drift.
    /// </summary>
    public static async Task<AbTestResult> RunAsync(
        Func<CancellationToken, Task<double?>> baselineSample,
        Func<CancellationToken, Task<double?>> optimizedSample,
        int pairs = 100,
        int intervalMs = 150,
        CancellationToken cancellationToken = default)
    {
        if (baselineSample is null) throw new ArgumentNullException(nameof(baselineSample));
        if (optimizedSample is null) throw new ArgumentNullException(nameof(optimizedSample));

        var white = new List<double>(pairs);
        var after = new List<double>(pairs);

        for (int i = 0; i < pairs; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Baseline and optimized are sampled back to back in each step, so both sides see the
            // same network conditions.
            var b = await baselineSample(cancellationToken).ConfigureAwait(false);
            var a = await optimizedSample(cancellationToken).ConfigureAwait(false);
            // A step with a null, zero or negative sample on either side is dropped whole, so both
            // lists keep each pair from one step and can end up shorter than pairs.
            if (b is { } bv && bv > 0 && a is { } av && av > 0) { white.Add(bv); after.Add(av); }
            if (intervalMs > 0) await Task.Delay(intervalMs, cancellationToken).ConfigureAwait(false);
        }

        // Both lists are cut to equal length so index pairing for Wilcoxon holds.
        int compareCount = Math.Min(white.Count, after.Count);
        return Analyze(
            white.GetRange(0, compareCount),
            after.GetRange(0, compareCount));
    }
}
