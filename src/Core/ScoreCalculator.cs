/*
 * Turns one set of network and PC measurements into a 0–100 quality score, a letter grade and a
 * recommendation pattern. Calculate subtracts a penalty for each metric from 100 and clamps the
 * total. It maps the total through ToGrade, then passes both the raw input and the grade to
 * DetectPattern, which uses its own cut-offs rather than the score. The result repeats every input
 * metric beside the three derived values, and the class keeps no state between calls.
 */
using System;

namespace TeamPing.Core
{
    public sealed class ScoreCalculator
    {
        public ScoreResult Calculate(ScoreInput input)
        {
            // Nothing else is validated, so out-of-range values such as negative ping simply land
            // in the best band.
            if (input == null) throw new ArgumentNullException(nameof(input));

            // Penalties are only ever subtracted, so 100 is reached only when every metric sits in
            // its zero-penalty band and the link is wired.
            var score = 100;

            // Ping is the most important factor for LoL.
            if (input.AveragePingMs <= 25) score -= 0;
            else if (input.AveragePingMs <= 40) score -= 5;
            else if (input.AveragePingMs <= 60) score -= 15;
            else if (input.AveragePingMs <= 80) score -= 25;
            else if (input.AveragePingMs <= 110) score -= 35;
            else score -= 45;

            // Each band's upper bound is inclusive: jitter of exactly 10 costs 5, while 11 costs
            // 10.
            if (input.JitterMs <= 5) score -= 0;
            else if (input.JitterMs <= 10) score -= 5;
            else if (input.JitterMs <= 20) score -= 10;
            else if (input.JitterMs <= 30) score -= 20;
            else score -= 30;

            if (input.PacketLossPercent <= 0.1) score -= 0;
            else if (input.PacketLossPercent <= 0.5) score -= 10;
            else if (input.PacketLossPercent <= 1.0) score -= 20;
            else if (input.PacketLossPercent <= 2.0) score -= 30;
            else score -= 40;

            // FPS runs the other way, on lower bounds: 144 costs 3, 143 falls to the 120 band and
            // costs 7, and anything under 45 costs 40.
            if (input.FpsAverage >= 200) score -= 0;
            else if (input.FpsAverage >= 144) score -= 3;
            else if (input.FpsAverage >= 120) score -= 7;
            else if (input.FpsAverage >= 90) score -= 12;
            else if (input.FpsAverage >= 60) score -= 20;
            else if (input.FpsAverage >= 45) score -= 30;
            else score -= 40;

            // CPU pressure can cause input delay and FPS drops.
            if (input.CpuUsagePercent <= 40) score -= 0;
            else if (input.CpuUsagePercent <= 60) score -= 3;
            else if (input.CpuUsagePercent <= 80) score -= 8;
            else if (input.CpuUsagePercent <= 90) score -= 15;
            else score -= 25;

            // Memory pressure can cause hitching and stutter.
            if (input.MemoryUsagePercent <= 50) score -= 0;
            else if (input.MemoryUsagePercent <= 70) score -= 3;
            else if (input.MemoryUsagePercent <= 85) score -= 8;
            else if (input.MemoryUsagePercent <= 95) score -= 15;
            else score -= 25;

            // WiFi is less reliable than wired for competitive play.
            if (input.IsWifi) score -= 5;

            // The largest possible penalty sum is 45+30+40+40+25+25+5 = 210, so poor inputs can
            // drive the score far below zero without this floor.
            if (score < 0) score = 0;
            if (score > 100) score = 100;

            // Example: ping 50 (-15), jitter 8 (-5), loss 0.3 (-10), FPS 144 (-3), CPU 55 (-3),
            // memory 60 (-3) on WiFi (-5) gives 100-44 = 56, which grades D.
            var grade = ToGrade(score);
            // The pattern depends on the grade, so the grade must be computed first.
            var pattern = DetectPattern(input, grade);

            return new ScoreResult
            {
                Score = score,
                Grade = grade,
                Pattern = pattern,
                AveragePingMs = input.AveragePingMs,
                JitterMs = input.JitterMs,
                PacketLossPercent = input.PacketLossPercent,
                FpsAverage = input.FpsAverage,
                CpuUsagePercent = input.CpuUsagePercent,
                MemoryUsagePercent = input.MemoryUsagePercent,
                IsWifi = input.IsWifi
            };
        }

        /// <summary>
        /// Lower bounds are inclusive: 90 is S, 89 is A, and anything under 60, including a clamped
        /// 0, is D.
        /// </summary>
        private static ScoreGrade ToGrade(int score)
        {
            if (score >= 90) return ScoreGrade.S;
            if (score >= 80) return ScoreGrade.A;
            if (score >= 70) return ScoreGrade.B;
            if (score >= 60) return ScoreGrade.C;
            return ScoreGrade.D;
        }

        /// <summary>
        /// Rules are ordered; the first match wins and anything unmatched falls to Mixed. For
        /// example ping 75, jitter 22, no PC issue is neither poor flag but is unstable, so it
        /// skips AllGood and returns PingUnstable.
        /// </summary>
        private static RecommendationPattern DetectPattern(ScoreInput input, ScoreGrade grade)
        {
            var networkPoor =
                input.AveragePingMs > 80 ||
                input.JitterMs > 25 ||
                input.PacketLossPercent > 1.5;

            var pcPoor =
                input.FpsAverage < 60 ||
                input.CpuUsagePercent > 85 ||
                input.MemoryUsagePercent > 90;

            var pingUnstable =
                input.AveragePingMs > 70 ||
                input.JitterMs > 20;

            // AllExcellent needs no pingUnstable test: unstable ping costs at least 25 and
            // unstable jitter at least 20, capping the score at 80, so grade S cannot occur with
            // either.
            if (!networkPoor && !pcPoor && grade == ScoreGrade.S)
                return RecommendationPattern.AllExcellent;

            if (!networkPoor && !pcPoor && !pingUnstable)
                return RecommendationPattern.AllGood;

            if (networkPoor && !pcPoor)
                return RecommendationPattern.NetPoor;

            if (pcPoor && !networkPoor)
                return RecommendationPattern.PcPoor;

            if (pingUnstable && !pcPoor && !networkPoor)
                return RecommendationPattern.PingUnstable;

            if (networkPoor && pcPoor && grade == ScoreGrade.D)
                return RecommendationPattern.AllPoor;

            // Mixed remains for both flags set with a grade above D; for example jitter 26 (-20)
            // and CPU 86 (-15) with everything else ideal scores 65, grade C.
            return RecommendationPattern.Mixed;
        }
    }

    /// <summary>
    /// Percentages are on a 0–100 scale, not fractions, to match the band bounds in Calculate.
    /// </summary>
    public sealed class ScoreInput
    {
        public int AveragePingMs { get; set; }
        public int JitterMs { get; set; }
        public double PacketLossPercent { get; set; }
        public int FpsAverage { get; set; }
        public int CpuUsagePercent { get; set; }
        public int MemoryUsagePercent { get; set; }
        public bool IsWifi { get; set; }
    }

    public sealed class ScoreResult
    {
        public int Score { get; set; }
        public ScoreGrade Grade { get; set; }
        public RecommendationPattern Pattern { get; set; }
        public int AveragePingMs { get; set; }
        public int JitterMs { get; set; }
        public double PacketLossPercent { get; set; }
        public int FpsAverage { get; set; }
        public int CpuUsagePercent { get; set; }
        public int MemoryUsagePercent { get; set; }
        public bool IsWifi { get; set; }
    }
}
