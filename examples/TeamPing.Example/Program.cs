/*
 * Parses every argument as an invariant-culture number and treats the values after the first four
 * as RTT samples, which StableMetrics summarises. It then scores the connection with
 * ScoreCalculator and prints advice localized to the current UI culture. It returns 2 on bad input
 * and 0 otherwise.
 */
using System.Globalization;
using TeamPing.Core;
using TeamPing.Core.Statistics;

// Scores a connection from the command line: FPS, CPU %, memory %, packet loss %, then RTT samples in ms.
var inv = CultureInfo.InvariantCulture;
var numbers = new List<double>();
foreach (var arg in args)
{
    // One unparsable argument empties the list, so the count check below fails and usage is
    // printed; "60 30 40 0 abc" leaves 0 numbers.
    if (!double.TryParse(arg, NumberStyles.Float, inv, out var value)) { numbers.Clear(); break; }
    numbers.Add(value);
}
if (numbers.Count < 5)
{
    Console.Error.WriteLine("usage: TeamPing.Example <fps> <cpu%> <memory%> <loss%> <rtt-ms> [<rtt-ms> ...]");
    return 2;
}

var metrics = StableMetrics.From(numbers.Skip(4).ToList());
Console.WriteLine(string.Format(inv, "RTT: n={0} median={1} ms jitter={2} ms p95={3} ms spikes={4}% grade={5}",
    metrics.N, metrics.MedianMs, metrics.JitterMs, metrics.P95Ms, metrics.SpikeRatePercent, metrics.Grade));

// Mean and jitter are rounded, but FPS, CPU and memory are truncated by the cast, so an FPS of
// 59.9 becomes 59; packet loss stays a double.
var score = new ScoreCalculator().Calculate(new ScoreInput
{
    AveragePingMs = (int)Math.Round(metrics.MeanMs),
    JitterMs = (int)Math.Round(metrics.JitterMs),
    FpsAverage = (int)numbers[0],
    CpuUsagePercent = (int)numbers[1],
    MemoryUsagePercent = (int)numbers[2],
    PacketLossPercent = numbers[3],
});
Console.WriteLine($"Score: {score.Score} grade={score.Grade} pattern={score.Pattern}");

var advice = new RecommendationEngine(new MultiLanguageLocalizationProvider(CultureInfo.CurrentUICulture.Name)).Build(score);
Console.WriteLine($"{advice.Title}: {advice.Summary}");
foreach (var tip in advice.Tips)
    Console.WriteLine($" - {tip}");
return 0;
