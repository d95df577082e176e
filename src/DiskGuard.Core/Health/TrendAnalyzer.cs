/*
 * Fits straight lines to samples and flags outliers in a series, keeping no state between calls.
 * FitOverDays turns health-history records into pairs of days since the first record and the
 * selected value, then hands them to Fit. Fit does an ordinary least-squares fit in two passes:
 * first the means, then sums of centred products. Outliers scores each value by its distance from
 * the median. It switches to a mean-absolute-deviation scale when the median deviation collapses
 * to zero.
 */
using System.Linq;

namespace DiskGuard.Core.Health;

/// <summary>The least-squares line through a set of points, with its coefficient of determination.</summary>
/// <param name="Slope">Model units per model x unit.</param>
/// <param name="Intercept">Model value at x = 0.</param>
/// <param name="RSquared">Coefficient of determination, 0 to 1; 1 when the data is exactly linear.</param>
/// <param name="Count">The number of points behind the fit.</param>
public sealed record LinearFit(double Slope, double Intercept, double RSquared, int Count)
{
    /// <summary>The model value at <paramref name="x"/>.</summary>
    public double At(double x) => Slope * x + Intercept;
}

/// <summary>
/// The trending math: least-squares fits over timestamped samples and robust outlier detection.
/// Pure and stateless.
/// </summary>
public static class TrendAnalyzer
{
    /// <summary>
    /// The least-squares line through <paramref name="points"/> as (<c>x</c>, <c>y</c>) pairs, or
    /// <c>null</c> when there are fewer than two points or every <c>x</c> is equal (no slope to
    /// find). An exactly linear set reports <c>RSquared</c> 1.
    /// </summary>
    public static LinearFit? Fit(IReadOnlyList<(double X, double Y)> points)
    {
        int n = points.Count;
        if (n < 2)
            return null;

        double meanX = 0;
        double meanY = 0;
        // First pass: accumulate sums, which become the means.
        foreach ((double x, double y) in points)
        {
            meanX += x;
            meanY += y;
        }

        meanX /= n;
        meanY /= n;

        // Second pass: sums of products of deviations from the means. For (0,1), (1,3), (2,5) the
        // means are 1 and 3, giving sxx=2, sxy=4 and syy=8.
        double sxx = 0;
        double sxy = 0;
        double syy = 0;
        foreach ((double x, double y) in points)
        {
            double dx = x - meanX;
            double dy = y - meanY;
            sxx += dx * dx;
            sxy += dx * dy;
            syy += dy * dy;
        }

        if (sxx <= 0)
            return null; // all x equal; the slope is undefined

        // With those sums the slope is 4/2=2 and the intercept is 3−2·1=1.
        double slope = sxy / sxx;
        // This is the squared correlation, 16/(2·8)=1 in the example. When every y is equal the
        // flat line fits exactly, so 1 is reported instead of dividing by zero.
        double r2 = syy <= 0 ? 1.0 : sxy * sxy / (sxx * syy);
        return new LinearFit(slope, meanY - slope * meanX, r2, n);
    }

    /// <summary>
    /// The least-squares line through a drive's health history — x is fractional days from the FIRST
    /// record, y is <paramref name="selector"/>'s value — skipping points the selector leaves null.
    /// <c>null</c> when there is no history or fewer than two points with distinct times survive.
    /// </summary>
    public static LinearFit? FitOverDays(
        IReadOnlyList<HistoryPoint> points,
        Func<HistoryPoint, double?> selector)
    {
        if (points.Count == 0)
            return null;

        // The origin is the first record even when the selector drops that record, so the
        // surviving x values may start above zero.
        DateTimeOffset origin = points[0].Timestamp;
        return Fit(points
            .Select(p => (Point: p, Value: selector(p)))
            .Where(t => t.Value is not null)
            .Select(t => ((t.Point.Timestamp - origin).TotalDays, t.Value!.Value))
            .ToList());
    }

    /// <summary>
    /// Indices of outliers under the modified z-score (Iglewicz and Hoaglin): a value is flagged when
    /// its modified z-score exceeds <paramref name="limit"/>. The plain mean absolute deviation is
    /// the fallback when the MAD is zero — more than half the values sitting on the median — so a
    /// series with a single profound dip among constant values is still caught.
    /// </summary>
    /// <param name="values">The series.</param>
    /// <param name="limit">The flag threshold; 3.5 is the classical choice.</param>
    /// <returns>The flagged indices, ascending. Empty below five values, where the statistic is noise.</returns>
    public static IReadOnlyList<int> Outliers(IReadOnlyList<double> values, double limit = 3.5)
    {
        // Below five values nothing is flagged.
        if (values.Count < 5)
            return [];

        double median = Median(values);
        var deviations = values.Select(v => Math.Abs(v - median)).ToList();
        // The median of absolute deviations (MAD) is the robust spread used for scoring.
        double mad = Median(deviations);

        if (mad > 1e-9)
        {
            // The modified z-score is 0.6745·(v−median)/MAD. With median 10, MAD 2 and v=21, the
            // score is 0.6745·11/2≈3.71, which exceeds 3.5 and is flagged.
            return Enumerable.Range(0, values.Count)
                .Where(i => Math.Abs(0.6745 * (values[i] - median) / mad) > limit)
                .ToList();
        }

        // This is the fallback when MAD is zero. For [10,10,10,10,0] the median is 10, the
        // deviations are [0,0,0,0,10] and meanAd is 2, so scale≈2.507. The value 0 scores
        // 10/2.507≈3.99 and index 4 is flagged.
        double meanAd = deviations.Average();
        // All values equal: there is no spread and nothing is flagged.
        if (meanAd <= 1e-9)
            return [];

        // sqrt(pi/2) * meanAD is the mean absolute deviation's consistent estimate of sigma.
        double scale = 1.253314 * meanAd;
        return Enumerable.Range(0, values.Count)
            .Where(i => Math.Abs((values[i] - median) / scale) > limit)
            .ToList();
    }

    private static double Median(IReadOnlyList<double> values)
    {
        // Sorts a copy, so the caller's list is untouched. An even count averages the two middle
        // values, for example [1,2,3,4] gives 2.5.
        double[] sorted = values.OrderBy(v => v).ToArray();
        int mid = sorted.Length / 2;
        return sorted.Length % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }
}
