using System;
using System.Collections.Generic;
using System.Linq;

namespace TeamPing.Core.Statistics;

/// <summary>
/// Result of one of the three hypothesis tests this library reports. All three are
/// needed because each has different power characteristics on RTT data:
/// <list type="bullet">
///   <item><see cref="StatisticalTests.MannWhitneyU"/> — group-level shift (recommended headline test).</item>
///   <item><see cref="StatisticalTests.WilcoxonSignedRank"/> — paired before/after (most powerful when both sides are the same network).</item>
///   <item><see cref="StatisticalTests.WelchTTestLog"/> — parametric check using log-transformed data.</item>
/// </list>
/// </summary>
public readonly struct StatTestResult
{
    public string Method { get; }
    public double PValue { get; }
    public bool Significant { get; }
    public double EffectSize { get; }
    /// <summary>Median-based improvement percentage. Only meaningful when after &lt; before is considered faster.</summary>
    public double ImprovementPercent { get; }
    public string Interpretation { get; }

    public StatTestResult(string method, double pValue, bool significant,
                          double effectSize, double improvementPercent,
                          string interpretation)
    {
        Method = method;
        PValue = pValue;
        Significant = significant;
        EffectSize = effectSize;
        ImprovementPercent = improvementPercent;
        Interpretation = interpretation;
    }

    public static StatTestResult Insufficient(string method)
        => new(method, 1.0, false, 0.0, 0.0, "insufficient data");
}

/// <summary>
/// Dependency-free hypothesis tests for comparing latency
/// distributions. All routines are deterministic and reproducible across
/// runs — the same inputs always print the same verdict.
/// </summary>
public static class StatisticalTests
{
    /// <summary>
    /// Mann-Whitney U test comparing two RTT distributions.
    /// Detects a shift in either location or scale — robust against outliers
    /// and applicable to heavy-tailed latency data.
    /// Null hypothesis H0: samples are drawn from the same distribution.
    /// </summary>
    public static StatTestResult MannWhitneyU(IReadOnlyList<double> before, IReadOnlyList<double> after)
    {
        int n1 = before.Count, n2 = after.Count;
        // Fewer than five per side is treated as too small for the normal approximation.
        if (n1 < 5 || n2 < 5) return StatTestResult.Insufficient("Mann-Whitney U");

        int n = n1 + n2;
        var combined = new double[n];
        for (int i = 0; i < n1; i++) combined[i] = before[i];
        for (int i = 0; i < n2; i++) combined[n1 + i] = after[i];

        // Ranks the pooled samples, so index i < n1 belongs to before; tieTerm shrinks the
        // variance for tied RTTs.
        var ranks = AverageRanks(combined, out double tieTerm);
        double r1 = 0;
        for (int i = 0; i < n1; i++) r1 += ranks[i];
        // U for the before sample; for example n1 = 5 with r1 = 40 gives U = 40 - 15 = 25.
        double u1 = r1 - n1 * (n1 + 1) / 2.0;

        double meanU = n1 * n2 / 2.0;
        double sd = Math.Sqrt(n1 * n2 / 12.0 * ((n + 1) - tieTerm / ((double)n * (n - 1))));
        double p;
        if (sd <= 0) p = 1.0;
        else
        {
            double d = u1 - meanU;
            double z = (d > 0 ? d - 0.5 : d + 0.5) / sd; // continuity correction
            p = Math.Min(1.0, 2.0 * StatMath.NormalSf(Math.Abs(z)));
        }

        // Rank-biserial correlation in [-1, 1]; positive when before values tend to rank higher
        // than after values.
        double r = 2.0 * u1 / ((double)n1 * n2) - 1.0;
        double medWhite = Median(before), medAfter = Median(after);
        // Positive percentage means the after median is lower; a zero or negative before median
        // reports 0.
        double imp = medWhite > 0 ? (medWhite - medAfter) / medWhite * 100.0 : 0.0;

        string interp = $"median {medWhite:F2}ms -> {medAfter:F2}ms ({imp:+0.00;-0.00}%); r = {EffectLabel(Math.Abs(r))} ({r:F3})";
        return new StatTestResult("Mann-Whitney U", Round4(p), p < 0.05, Round3(r), Round2(imp), interp);
    }

    /// <summary>
    /// Wilcoxon signed-rank test for paired (matched) observations.
    /// Requires <paramref name="before"/> and <paramref name="after"/> to be
    /// paired by index (e.g. same tunnel measured in both states).
    /// Null hypothesis H0: the median paired difference is zero.
    /// Zero differences are dropped (Pratt-style handling is overkill here).
    /// </summary>
    public static StatTestResult WilcoxonSignedRank(IReadOnlyList<double> before, IReadOnlyList<double> after)
    {
        // Pairs are matched by index; extra elements on the longer side are ignored.
        int paired = Math.Min(before.Count, after.Count);
        if (paired < 5) return StatTestResult.Insufficient("Wilcoxon signed-rank");

        var diffs = new List<double>(paired);
        for (int i = 0; i < paired; i++)
        {
            double d = before[i] - after[i];
            // Exact zero differences are dropped before ranking, which can push m below five.
            if (d != 0) diffs.Add(d);
        }
        int m = diffs.Count;
        if (m < 5) return StatTestResult.Insufficient("Wilcoxon signed-rank");

        var absArr = new double[m];
        for (int i = 0; i < m; i++) absArr[i] = Math.Abs(diffs[i]);
        var ranks = AverageRanks(absArr, out double tieTerm);

        double wPos = 0;
        for (int i = 0; i < m; i++) if (diffs[i] > 0) wPos += ranks[i];

        double meanW = m * (m + 1) / 4.0;
        // Normal-approximation variance of W+, reduced by the tie correction sum(t^3 - t)/48.
        double sdW = Math.Sqrt((double)m * (m + 1) * (2.0 * m + 1) / 24.0 - tieTerm / 48.0);
        double p;
        if (sdW <= 0) p = 1.0;
        else
        {
            double d = wPos - meanW;
            double z = (d > 0 ? d - 0.5 : d + 0.5) / sdW;
            p = Math.Min(1.0, 2.0 * StatMath.NormalSf(Math.Abs(z)));
        }

        // Maps W+ from [0, 2*meanW] onto [-1, 1]; 0 when positive and negative ranks balance.
        double r = wPos / (m * (m + 1) / 4.0) - 1.0;
        double medDiff = Median(diffs);
        double medWhite = Median(before);
        double imp = medWhite > 0 ? medDiff / medWhite * 100.0 : 0.0;

        string interp = $"paired median diff {medDiff:F3}ms ({imp:+0.00;-0.00}%); r = {EffectLabel(Math.Abs(r))}";
        return new StatTestResult("Wilcoxon signed-rank", Round4(p), p < 0.05, Round3(r), Round2(imp), interp);
    }

    /// <summary>
    /// Welch's t-test on log-transformed samples (parametric, heteroscedastic).
    /// Running this alongside the rank tests lets readers see whether a purely
    /// parametric approach would reach a different conclusion.
    /// </summary>
    public static StatTestResult WelchTTestLog(IReadOnlyList<double> before, IReadOnlyList<double> after)
    {
        int n1 = before.Count, n2 = after.Count;
        if (n1 < 5 || n2 < 5) return StatTestResult.Insufficient("Welch t-test (log)");

        var after1 = new double[n1];
        var after2 = new double[n2];
        // Values are floored at 0.01 before the log so zero or negative samples cannot yield
        // -Infinity or NaN.
        for (int i = 0; i < n1; i++) after1[i] = Math.Log(Math.Max(before[i], 0.01));
        for (int i = 0; i < n2; i++) after2[i] = Math.Log(Math.Max(after[i], 0.01));

        double mean1 = Mean(after1), mean2 = Mean(after2);
        double v1 = Variance(after1, mean1), v2 = Variance(after2, mean2);
        double se = Math.Sqrt(v1 / n1 + v2 / n2);

        double p, t, df;
        if (se <= 0)
        {
            p = 1.0; t = 0; df = 0;
        }
        else
        {
            t = (mean1 - mean2) / se;
            double num = Math.Pow(v1 / n1 + v2 / n2, 2);
            double den = Math.Pow(v1 / n1, 2) / (n1 - 1) + Math.Pow(v2 / n2, 2) / (n2 - 1);
            // Welch-Satterthwaite degrees of freedom; falls back to pooled df when both variances
            // vanish.
            df = den > 0 ? num / den : (n1 + n2 - 2);
            p = StatMath.StudentTTwoSided(Math.Abs(t), df);
        }

        // Standardized mean difference on logs
        double pooled = Math.Sqrt((v1 + v2) / 2.0);
        double r = pooled > 0 ? (mean1 - mean2) / pooled : 0.0;

        // Exponentiated mean of logs is the geometric mean, reported here as a log-median.
        double medWhite = Math.Exp(mean1), medAfter = Math.Exp(mean2);
        double imp = medWhite > 0 ? (medWhite - medAfter) / medWhite * 100.0 : 0.0;

        string interp = $"log-median {medWhite:F2}ms -> {medAfter:F2}ms ({imp:+0.00;-0.00}%)";
        return new StatTestResult("Welch t-test (log)", Round4(p), p < 0.05, Round3(r), Round2(imp), interp);
    }

    // ---- helpers -----------------------------------------------------------

    /// <summary>Average-rank transform for ties; also returns the sum of (t^3 - t) across tie groups.</summary>
    private static double[] AverageRanks(double[] values, out double tieTerm)
    {
        int n = values.Length;
        var order = new int[n];
        for (int i = 0; i < n; i++) order[i] = i;
        // Sorts indices rather than values so ranks can be written back to original positions.
        Array.Sort(order, (x, y) => values[x].CompareTo(values[y]));

        var ranks = new double[n];
        tieTerm = 0;
        int i2 = 0;
        while (i2 < n)
        {
            int j = i2;
            while (j + 1 < n && values[order[j + 1]] == values[order[i2]]) j++;
            // Ranks are 1-based; a tie across sorted positions 2..4 gets (2+4)/2 + 1 = 4 for each.
            double avg = (i2 + j) / 2.0 + 1.0;
            for (int k = i2; k <= j; k++) ranks[order[k]] = avg;
            int t = j - i2 + 1;
            // A tie group of t = 3 adds 27 - 3 = 24 to the correction term.
            if (t > 1) tieTerm += (double)t * t * t - t;
            i2 = j + 1;
        }
        return ranks;
    }

    /// <summary>
    /// Thresholds apply to the absolute effect; anything at or below 0.3 is labelled small.
    /// </summary>
    private static string EffectLabel(double r)
        => r > 0.5 ? "large" : r > 0.3 ? "medium" : "small";

    internal static double Median(IReadOnlyList<double> values)
    {
        int n = values.Count;
        if (n == 0) return 0;
        var arr = new double[n];
        for (int i = 0; i < n; i++) arr[i] = values[i];
        Array.Sort(arr);
        int mid = n / 2;
        return n % 2 == 0 ? (arr[mid - 1] + arr[mid]) / 2.0 : arr[mid];
    }

    private static double Mean(double[] v)
    {
        double s = 0;
        for (int i = 0; i < v.Length; i++) s += v[i];
        return v.Length == 0 ? 0 : s / v.Length;
    }

    private static double Variance(double[] v, double mean)
    {
        if (v.Length < 2) return 0;
        double s = 0;
        for (int i = 0; i < v.Length; i++) { double d = v[i] - mean; s += d * d; }
        // Sample variance with n - 1 denominator, matching the df used in the t-test.
        return s / (v.Length - 1);
    }

    private static double Round2(double v) => Math.Round(v, 2);
    private static double Round3(double v) => Math.Round(v, 3);
    private static double Round4(double v) => Math.Round(v, 4);
}

/// <summary>
/// Numerically stable special functions (Abramowitz-Stegun / Numerical Recipes).
/// Self-contained so this library has no external scipy-style dependency.
/// </summary>
internal static class StatMath
{
    public static double Erf(double x)
    {
        int sign = x < 0 ? -1 : 1;
        x = Math.Abs(x);
        double t = 1.0 / (1.0 + 0.3275911 * x);
        // Polynomial approximation with absolute error around 1.5e-7, so very small tail p-values
        // lose relative precision.
        double y = 1.0 - (((((1.061405429 * t - 1.453152027) * t) + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x);
        return sign * y;
    }

    public static double NormalCdf(double z) => 0.5 * (1.0 + Erf(z / Math.Sqrt(2.0)));

    /// <summary>Upper-tail probability P(Z &gt; z) of the standard normal.</summary>
    public static double NormalSf(double z) => 1.0 - NormalCdf(z);

    public static double LnGamma(double x)
    {
        double[] c = { 76.18009172947146, -86.50532032941678, 24.01409824083091,
                       -1.231739572450155, 0.001208650973866179, -5.395239384953e-6 };
        double xx = x, t = x + 5.5;
        // Lanczos series; x must be positive, as the final log divides by x.
        t -= (x + 0.5) * Math.Log(t);
        double ser = 1.000000000190015;
        for (int j = 0; j < 6; j++) { xx += 1.0; ser += c[j] / xx; }
        return -t + Math.Log(2.5066282746310007 * ser / x);
    }

    public static double IncompleteBeta(double a, double b, double x)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        double bt = Math.Exp(LnGamma(a + b) - LnGamma(a) - LnGamma(b) + a * Math.Log(x) + b * Math.Log(1.0 - x));
        // Switches to the symmetric form when x is past the mean so the continued fraction
        // converges quickly.
        if (x < (a + 1.0) / (a + b + 2.0))
            return bt * BetaCf(a, b, x) / a;
        return 1.0 - bt * BetaCf(b, a, 1.0 - x) / b;
    }

    private static double BetaCf(double a, double b, double x)
    {
        const int MAX_ITER = 200;
        const double EPS = 3e-12;
        const double FPMIN = 1e-30;
        double qab = a + b, qap = a + 1.0, qam = a - 1.0;
        double c = 1.0, d = 1.0 - qab * x / qap;
        // FPMIN keeps the modified Lentz recurrence from dividing by zero.
        if (Math.Abs(d) < FPMIN) d = FPMIN;
        d = 1.0 / d;
        double h = d;
        for (int m = 1; m <= MAX_ITER; m++)
        {
            int m2 = 2 * m;
            double aa = m * (b - m) * x / ((qam + m2) * (a + m2));
            d = 1.0 + aa * d; if (Math.Abs(d) < FPMIN) d = FPMIN;
            c = 1.0 + aa / c; if (Math.Abs(c) < FPMIN) c = FPMIN;
            d = 1.0 / d; h *= d * c;
            aa = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));
            d = 1.0 + aa * d; if (Math.Abs(d) < FPMIN) d = FPMIN;
            c = 1.0 + aa / c; if (Math.Abs(c) < FPMIN) c = FPMIN;
            d = 1.0 / d;
            double del = d * c; h *= del;
            // Stops when one step changes h by less than EPS; after MAX_ITER the last estimate is
            // returned.
            if (Math.Abs(del - 1.0) < EPS) break;
        }
        return h;
    }

    /// <summary>Student's t survival function P(T &gt; t) with df degrees of freedom.</summary>
    public static double StudentTSf(double t, double df)
    {
        if (df <= 0) return 0.5;
        double x = df / (df + t * t);
        double ib = 0.5 * IncompleteBeta(df / 2.0, 0.5, x);
        return t >= 0 ? ib : 1.0 - ib;
    }

    /// <summary>Two-sided Student's t p-value for |t| with df degrees of freedom.</summary>
    public static double StudentTTwoSided(double t, double df)
    {
        if (df <= 0) return 1.0;
        double x = df / (df + t * t);
        // I_x(df/2, 1/2) with x = df/(df+t^2) already equals the two-sided tail, so no doubling is
        // needed.
        return IncompleteBeta(df / 2.0, 0.5, x);
    }
}
