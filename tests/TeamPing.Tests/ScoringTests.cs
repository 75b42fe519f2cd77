/*
 * Checks that ScoreCalculator turns ping, jitter, loss, frame rate, CPU, memory and Wi-Fi inputs
 * into a 0–100 score, a grade and a recommendation pattern. It also checks that
 * RecommendationEngine turns such a result into a title, a summary and tips. Every case builds
 * fresh objects, so no state carries between tests.
 */
using TeamPing.Core;

namespace TeamPing.Tests;

public class ScoringTests
{
    /// <summary>
    /// A new calculator on each call keeps the cases independent, and wifi defaults to false so
    /// only the tests that pass it include the Wi-Fi cost.
    /// </summary>
    private static ScoreResult Score(int ping, int jitter, double loss, int fps, int cpu, int mem, bool wifi = false) =>
        new ScoreCalculator().Calculate(new ScoreInput
        {
            AveragePingMs = ping, JitterMs = jitter, PacketLossPercent = loss,
            FpsAverage = fps, CpuUsagePercent = cpu, MemoryUsagePercent = mem, IsWifi = wifi
        });

    [Fact]
    public void Calculate_ScoresGoodConnection()
    {
        var r = Score(30, 8, 0.3, 150, 50, 60);
        // The expected 71 is written as 100 less six penalties, and it still counts as grade B
        // with the AllGood pattern.
        Assert.Equal(100 - 5 - 5 - 10 - 3 - 3 - 3, r.Score);
        Assert.Equal(ScoreGrade.B, r.Grade);
        Assert.Equal(RecommendationPattern.AllGood, r.Pattern);
    }

    [Fact]
    public void Calculate_BandBoundaryTakesMilderPenalty()
    {
        // Values exactly on a band edge take the milder band: 25 ms, 5 ms, 0.1%, 200 fps, 40% and
        // 50% cost nothing, and the next edges (40, 10, 0.5, 144, 60, 70) cost the same 29 points
        // as the mid-band case.
        Assert.Equal(100, Score(25, 5, 0.1, 200, 40, 50).Score);
        Assert.Equal(100 - 5 - 5 - 10 - 3 - 3 - 3, Score(40, 10, 0.5, 144, 60, 70).Score);
        // Wi-Fi alone costs 5 points on an otherwise perfect input.
        Assert.Equal(95, Score(25, 5, 0.1, 200, 40, 50, wifi: true).Score);
    }

    [Fact]
    public void Calculate_ClampsAtZero()
    {
        var r = Score(200, 50, 5, 30, 95, 99, wifi: true);
        // The score must stop at 0 rather than go negative.
        Assert.Equal(0, r.Score);
        Assert.Equal(ScoreGrade.D, r.Grade);
        Assert.Equal(RecommendationPattern.AllPoor, r.Pattern);
    }

    /// <summary>
    /// The rows land on the totals 90, 80, 70, 60 and 59, which pins each cutoff at its edge: 90 is
    /// S, 80 is A, 70 is B, 60 is C and 59 is already D.
    /// </summary>
    [Theory]
    [InlineData(40, 10, 200, 0, false, 90, ScoreGrade.S)]
    [InlineData(60, 10, 200, 0, false, 80, ScoreGrade.A)]
    [InlineData(60, 20, 200, 0, true, 70, ScoreGrade.B)]
    [InlineData(80, 20, 200, 0, true, 60, ScoreGrade.C)]
    [InlineData(80, 20, 144, 51, false, 59, ScoreGrade.D)]
    public void Calculate_GradeBands(int ping, int jitter, int fps, int mem, bool wifi, int score, ScoreGrade grade)
    {
        var r = Score(ping, jitter, 0, fps, 0, mem, wifi);
        Assert.Equal(score, r.Score);
        Assert.Equal(grade, r.Grade);
    }

    /// <summary>
    /// One poor PC metric (50 fps) gives PcPoor, a poor network metric (100 ms ping or 3% loss)
    /// gives NetPoor, and one poor of each (26 ms jitter with 86% CPU) gives Mixed.
    /// </summary>
    [Theory]
    [InlineData(20, 3, 0, 240, 20, 30, RecommendationPattern.AllExcellent)]
    [InlineData(20, 3, 0, 50, 20, 30, RecommendationPattern.PcPoor)]
    [InlineData(100, 10, 0, 240, 20, 30, RecommendationPattern.NetPoor)]
    [InlineData(20, 3, 3, 240, 30, 40, RecommendationPattern.NetPoor)]
    [InlineData(20, 26, 0, 240, 86, 40, RecommendationPattern.Mixed)]
    public void Calculate_DetectsPattern(int ping, int jitter, double loss, int fps, int cpu, int mem, RecommendationPattern pattern)
    {
        Assert.Equal(pattern, Score(ping, jitter, loss, fps, cpu, mem).Pattern);
    }

    [Fact]
    public void Calculate_UnstablePingWithoutPoorFlagsIsPingUnstable()
    {
        // A score of 52 with no single metric poor falls back to PingUnstable instead of a poor
        // pattern.
        var r = Score(75, 22, 0, 144, 30, 40);
        Assert.Equal(52, r.Score);
        Assert.Equal(ScoreGrade.D, r.Grade);
        Assert.Equal(RecommendationPattern.PingUnstable, r.Pattern);
    }

    [Fact]
    public void Build_GivesAdviceForScore()
    {
        var score = Score(30, 8, 0.3, 150, 50, 60);
        var r = new RecommendationEngine(new MultiLanguageLocalizationProvider("en-US")).Build(score);
        Assert.Equal((score.Score, score.Grade, score.Pattern), (r.Score, r.Grade, r.Pattern));
        Assert.Equal(dd.ec.f(), r.Title);
        Assert.Equal(dd.ec.g(), r.Summary);
        // The tips are compared as an ordered sequence, so both count and order must match.
        Assert.Equal(new[] { dd.ec.h(), dd.ec.i() }, r.Tips);
    }

    [Theory]
    [InlineData(RecommendationPattern.AllExcellent, 2)]
    [InlineData(RecommendationPattern.PcPoor, 3)]
    [InlineData(RecommendationPattern.NetPoor, 3)]
    [InlineData(RecommendationPattern.PingUnstable, 2)]
    [InlineData(RecommendationPattern.AllPoor, 10)]
    [InlineData(RecommendationPattern.Mixed, 2)]
    public void Build_TipCountPerPattern(RecommendationPattern pattern, int tips)
    {
        var engine = new RecommendationEngine(new MultiLanguageLocalizationProvider("en"));
        // Only Pattern is set, so the tip count depends on the pattern alone, and Distinct checks
        // that no tip repeats.
        var r = engine.Build(new ScoreResult { Pattern = pattern });
        Assert.Equal(tips, r.Tips.Count);
        Assert.Equal(tips, r.Tips.Distinct().Count());
        Assert.NotEqual(string.Empty, r.Title);
    }

    [Fact]
    public void Build_NullScoreThrows()
    {
        var engine = new RecommendationEngine(new MultiLanguageLocalizationProvider("en"));
        Assert.Throws<ArgumentNullException>(() => engine.Build(null!));
    }
}
