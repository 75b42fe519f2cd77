using TeamPing.Core;

namespace TeamPing.Tests;

public class ScoringTests
{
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
        Assert.Equal(100 - 5 - 5 - 10 - 3 - 3 - 3, r.Score);
        Assert.Equal(ScoreGrade.B, r.Grade);
        Assert.Equal(RecommendationPattern.AllGood, r.Pattern);
    }
}
