/*
 * Exercises StableMetrics summaries, HdrHistogram percentiles, three significance tests, and
 * AbTestVerifier, which combines them into a verdict. The shared fixtures Before and After differ
 * by exactly 10 ms at every index, so both the paired and the unpaired tests see a clean shift.
 */
using TeamPing.Core.Statistics;

namespace TeamPing.Tests;

public class StatisticsTests
{
    /// <summary>
    /// Sorted, Before has the median (34 + 35) / 2 = 34.5 and After has 24.5, which are the figures
    /// Analyze reports below.
    /// </summary>
    private static readonly double[] Before = { 30, 32, 35, 31, 40, 33, 36, 38, 34, 37 };
    private static readonly double[] After = { 20, 22, 25, 21, 30, 23, 26, 28, 24, 27 };

    [Fact]
    public void From_SummarisesSamples()
    {
        var m = StableMetrics.From(new double[] { 20, 22, 21, 23, 22 });
        Assert.Equal(5, m.N);
        Assert.Equal(22, m.MedianMs);
        Assert.Equal(0, m.SpikeRatePercent);
        Assert.Equal("Excellent", m.Grade);
    }

    [Fact]
    public void From_CountsSpikesOverThreeTimesMedian()
    {
        // With nine 10s and one 40 the median is 10, and 40 is above 3 × 10, so one sample in ten
        // is a spike (10%); the mean is 130 / 10 = 13.
        var m = StableMetrics.From(new double[] { 10, 10, 10, 10, 10, 10, 10, 10, 10, 40 });
        Assert.Equal(10, m.MedianMs);
        Assert.Equal(10, m.SpikeRatePercent);
        Assert.Equal(13, m.MeanMs);
        Assert.Equal("Poor", m.Grade);
    }

    [Fact]
    public void From_EmptyIsUnknown()
    {
        Assert.Equal("Unknown", StableMetrics.From(Array.Empty<double>()).Grade);
        // A null array gives N = 0, like an empty one, rather than throwing.
        Assert.Equal(0, StableMetrics.From(null!).N);
    }

    [Fact]
    public void HdrHistogram_PercentileAndClamping()
    {
        var h = new HdrHistogram();
        h.RecordAll(Enumerable.Range(1, 100).Select(i => (double)i));
        Assert.InRange(h.Percentile(0.5), 49.5, 50.0);
        // Quantiles above 1 clamp to the top of the distribution.
        Assert.Equal(h.Percentile(1), h.Percentile(2));

        var c = new HdrHistogram();
        c.Record(0.001);
        c.Record(1e6);
        // Percentiles must stay between 0.1 and about 10000, while Mean uses the raw values:
        // (0.001 + 1e6) / 2 = 500000.0005.
        Assert.Equal(0.1, c.Percentile(-1), 6);
        Assert.InRange(c.Percentile(1), 9900, 10000);
        Assert.Equal(500000.0005, c.Mean, 6);
        Assert.Equal(0, new HdrHistogram().Percentile(0.5));
    }

    [Fact]
    public void Tests_ClearShiftIsSignificant()
    {
        var mw = StatisticalTests.MannWhitneyU(Before, After);
        var welch = StatisticalTests.WelchTTestLog(Before, After);
        var wil = StatisticalTests.WilcoxonSignedRank(Before, After);
        Assert.All(new[] { mw, welch, wil }, t => Assert.True(t.Significant));
        Assert.All(new[] { mw, welch, wil }, t => Assert.True(t.EffectSize > 0));
        // 28.99 is (34.5 − 24.5) / 34.5 as a percentage, rounded to two places.
        Assert.Equal(28.99, mw.ImprovementPercent);
    }

    [Fact]
    public void MannWhitney_EffectSizePositiveWhenBeforeRanksHigher()
    {
        var mw = StatisticalTests.MannWhitneyU(Before, After);
        // Of the 100 before/after pairs, 99 favour Before and one (30 vs 30) ties, so (99.5 − 0.5)
        // / 100 = 0.99; the interpretation prints this to three decimals.
        Assert.Equal(0.99, mw.EffectSize);
        Assert.Contains("(0.990)", mw.Interpretation);
    }

    [Fact]
    public void Tests_IdenticalSamplesAreNotSignificant()
    {
        Assert.False(StatisticalTests.MannWhitneyU(Before, Before).Significant);
        Assert.Equal(1.0, StatisticalTests.WelchTTestLog(Before, Before).PValue);
        // Every paired difference is zero here, and the signed-rank test must report insufficient
        // data.
        Assert.Equal("insufficient data", StatisticalTests.WilcoxonSignedRank(Before, Before).Interpretation);
    }

    [Fact]
    public void Tests_FewerThanFiveValuesIsInsufficient()
    {
        var few = new double[] { 1, 2, 3, 4 };
        Assert.Equal("insufficient data", StatisticalTests.MannWhitneyU(few, Before).Interpretation);
        Assert.Equal("insufficient data", StatisticalTests.WelchTTestLog(Before, few).Interpretation);
        Assert.Equal(1.0, StatisticalTests.WilcoxonSignedRank(few, Before).PValue);
    }

    [Fact]
    public void RankTests_TiesUseAverageRanksAndCorrection()
    {
        var before = new double[] { 10, 10, 10, 10, 10, 20, 20, 20, 20, 20 };
        var after = Enumerable.Repeat(10.0, 10).ToArray();
        var mw = StatisticalTests.MannWhitneyU(before, after);
        var wil = StatisticalTests.WilcoxonSignedRank(before, after);
        Assert.Equal(0.0137, mw.PValue, 3);
        // Ties count as half: 50 pairs tie at 10 and 50 favour Before, so (75 − 25) / 100 = 0.5.
        // The p-values are compared to three decimal places.
        Assert.Equal(0.5, mw.EffectSize);
        Assert.Equal(0.0369, wil.PValue, 3);
        Assert.True(mw.Significant && wil.Significant);
    }

    [Fact]
    public void Analyze_ReportsImprovement()
    {
        var r = AbTestVerifier.Analyze(Before, After);
        Assert.Equal(10, r.Pairs);
        Assert.Equal("HIGHLY SIGNIFICANT: improvement detected", r.Verdict);
        Assert.Equal(34.5, r.Before.MedianMs);
        Assert.Equal(24.5, r.After.MedianMs);
        Assert.True(r.ImprovementPercent > 25);
    }

    [Fact]
    public void Analyze_RegressionNoiseAndDominantTest()
    {
        var regression = AbTestVerifier.Analyze(After, Before);
        // Swapping the arguments turns the same shift into a regression.
        Assert.Equal("HIGHLY SIGNIFICANT: regression detected", regression.Verdict);
        Assert.Equal("Welch t-test (log)", regression.DominantTest);

        var noise = AbTestVerifier.Analyze(Before, Before.Reverse().ToArray());
        Assert.Equal("Not significant: sample noise dominates", noise.Verdict);
    }

    [Fact]
    public async Task RunAsync_DropsBadSamplesAndPairsTheRest()
    {
        var baseline = new double?[] { 30, null, 32, 35, -1, 31, 40, 33, 0, 36 };
        int b = 0, a = 0;
        var r = await AbTestVerifier.RunAsync(
            _ => Task.FromResult(baseline[b++]),
            _ => Task.FromResult<double?>(20 + a++),
            pairs: 10, intervalMs: 0);
        // Dropping null, -1 and 0 leaves 7 pairs. The median of 25 shows that the After delegate
        // still runs on every round, so the surviving After values are 20, 22, 23, 25, 26, 27 and
        // 29.
        Assert.Equal(7, r.Pairs);
        Assert.Equal(7, r.Before.N);
        Assert.Equal(7, r.After.N);
        Assert.Equal(25, r.After.MedianMs);
    }
}
