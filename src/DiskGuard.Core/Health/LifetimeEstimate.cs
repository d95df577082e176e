/*
 * Turns an SSD's current counters, its rated TBW from the database and any recorded history into a
 * lifetime estimate. Estimate converts bytes to terabytes and remaining-life percent to wear used.
 * It then derives a daily write rate and a daily wear rate, from history fits or else from
 * power-on hours, and projects years to exhaustion for each, keeping the smaller. The returned
 * record carries every intermediate value plus the basis and a confidence level. No clock or state
 * beyond the arguments is read.
 */
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Decoding;

namespace DiskGuard.Core.Health;

/// <summary>
/// A drive model family and its manufacturer's rated TBW (terabytes written).
/// </summary>
public sealed record TbwEntry(string Family, int Tbw);

/// <summary>
/// Answers "how much life is left on this drive?" by combining the manufacturer's rated TBW, the
/// drive's wear tracking, and — when enough history exists — the fitted write/wear rate.
/// </summary>
/// <remarks>
/// The result shows its working: besides the years remaining it carries the rated budget, the
/// write rate, the basis of the rate, the history span and a confidence level, so the number can
/// be acted on or sanity-checked.
/// </remarks>
public sealed record LifetimeEstimate
{
    /// <summary>The normalized drive model family (e.g. <c>Samsung 980</c>), if matched.</summary>
    public string? TbwFamily { get; init; }

    /// <summary>The manufacturer's rated TBW, if the model matched the database.</summary>
    public int? RatedTbw { get; init; }

    /// <summary>Terabytes written by the host so far.</summary>
    public double WrittenTb { get; init; }

    /// <summary>Remaining endurance against the rated TBW, if the model matched. Never negative.</summary>
    public double? RemainingTbw { get; init; }

    /// <summary>Percent of rated life consumed, from the device's own wear tracking.</summary>
    public double? WearUsedPercent { get; init; }

    /// <summary>Host terabytes written per day, used for the extrapolation.</summary>
    public double? TbPerDay { get; init; }

    /// <summary>Estimated years of life remaining. The smaller of the two methods, when both exist.</summary>
    public double? YearsRemaining { get; init; }

    /// <summary>True when the rated TBW, not the wear extrapolation, is the lower estimate.</summary>
    public bool LimitedByTbw { get; init; }

    /// <summary>Which input drove the throughput basis.</summary>
    public EstimateBasis Basis { get; init; }

    /// <summary>How much the caller should trust the numbers.</summary>
    public Confidence Confidence { get; init; }

    /// <summary>Days spanned by the recorded history (0 with fewer than two points).</summary>
    public double HistoryDays { get; init; }
}

/// <summary>
/// Computes a <see cref="LifetimeEstimate"/>. A pure function of its inputs — no clock, no file
/// system — so it is unit-testable and safe to call from a background sweep.
/// </summary>
public static class LifetimeEstimator
{
    /// <summary>Hours assumed per day when converting power-on hours into days (consumer-drive bias).</summary>
    public const double AssumedHoursPerDay = 8.0;

    /// <summary>The history span below which a fitted estimate is considered too noisy to use.</summary>
    public const double MinHistoryDays = 7.0;

    /// <summary>Computes the estimate, or <c>null</c> when there is nothing meaningful to say.</summary>
    /// <remarks>
    /// Prefers the slope of the fitted write-rate history when it spans at least a week and is
    /// non-negative; otherwise falls back to averaging host bytes over power-on hours, which itself
    /// rests on the <see cref="AssumedHoursPerDay"/> bias.
    /// </remarks>
    public static LifetimeEstimate? Estimate(
        DriveMetrics metrics, string model, bool isSsd, HistoryContext history, TbwDatabase tbwDb)
    {
        // TBW budgets are an NVMe/SSD concept; on a spinning disk this stays blank.
        if (!isSsd) return null;

        // Decimal terabytes are used, so 2.5e12 bytes becomes 2.5; a missing counter stays null so
        // the following check can tell no data from zero.
        double? writtenTbytes = metrics.HostBytesWritten is { } written ? (double)written / ByteSize.TB : null;
        // Wear used is the complement of life remaining, so 93 percent remaining gives 7 percent
        // used.
        double? used = metrics.LifeRemainingPercent is { } l ? 100 - l : null;
        if (writtenTbytes is null && used is null) return null;

        // When only wear is known, written defaults to zero, so remaining TBW equals the full
        // rating and the power-on-hours fallback rate comes out zero, which leaves no TBW-based
        // years from that path.
        writtenTbytes ??= 0.0;

        var entry = tbwDb.Find(model);
        // Clamped at zero: 700 TB written against a 600 TBW rating gives 0, not -100.
        double? remainingTbw = entry is not null
            ? Math.Max(0, entry.Tbw - writtenTbytes.Value)
            : null;

        double? tbPerDay = null;
        double? wearPerDay = null;
        var basis = EstimateBasis.PowerOnHours;
        // Points are oldest first, so the span is last minus first timestamp; one or no points
        // gives 0, which never reaches MinHistoryDays.
        double historyDays = history.Points.Count < 2
            ? 0
            : (history.Points[^1].Timestamp - history.Points[0].Timestamp).TotalDays;

        // Basis 1: fit the write-rate history. Needs a real span and a non-negative trend — a
        // falling line is a stale counter, not evidence the drive writes less.
        if (historyDays >= MinHistoryDays)
        {
            // Bytes are scaled to terabytes before fitting, so the slope is used directly as
            // terabytes per day.
            var tbFit = TrendAnalyzer.FitOverDays(
                history.Points, p => p.HostWrittenBytes is { } bytes ? bytes / ByteSize.TB : null);
            var wearFit = TrendAnalyzer.FitOverDays(history.Points, p => p.WearUsedPercent);

            // A zero slope is accepted and marks the basis as History, which skips the fallback
            // and, since the rate is not positive, leaves the TBW years null.
            if (tbFit is not null && tbFit.Slope >= 0)
            {
                tbPerDay = tbFit.Slope;
                basis = EstimateBasis.History;
            }
            // Wear must strictly rise to count; a flat or falling wear fit leaves the wear rate
            // unset, and the fallback will not fill it when the write fit succeeded.
            if (wearFit is not null && wearFit.Slope > 0)
                wearPerDay = wearFit.Slope; // percent per day
        }

        // Fallback: average over power-on hours.
        if (tbPerDay is null &&
            metrics.PowerOnHours is { } poh && poh > 0)
        {
            // Average over assumed active days: 5 TB over 2000 hours gives 5 / 2000 * 8 = 0.02 TB
            // per day, and the wear rate below is percent per day the same way.
            tbPerDay = writtenTbytes.Value / poh * AssumedHoursPerDay;
            if (used is not null && used.Value > 0)
                wearPerDay = used.Value / poh * AssumedHoursPerDay;
        }

        // Remaining budget over yearly writes: 597.5 TB / (0.02 * 365.25) ≈ 81.8 years.
        double? yearsByTbwFinal = remainingTbw is not null && tbPerDay is > 0
            ? remainingTbw.Value / (tbPerDay.Value * 365.25)
            : null;

        // Remaining wear over yearly wear: with 7 percent used at 0.028 percent per day, 93 /
        // (0.028 * 365.25) ≈ 9.1 years.
        double? yearsByWearFinal = used is not null && wearPerDay is > 0
            ? Math.Max(0, 100.0 - used.Value) / (wearPerDay.Value * 365.25)
            : null;

        // The pessimistic estimate wins; in the example above 9.1 years from wear beats 81.8 from
        // TBW.
        double? years = (yearsByTbwFinal, yearsByWearFinal) switch
        {
            (var t, var w) when t is not null && w is not null => Math.Min(t.Value, w.Value),
            (var t, null) => t,
            (null, var w) => w,
            _ => null,
        };

        // Only a History basis can rise above Low; it is High when the span reaches 30 days and
        // either a rated TBW or a wear figure exists, otherwise Medium, while power-on-hours
        // estimates are always Low.
        var confidence = (basis, historyDays >= 30, entry is not null || used is not null) switch
        {
            (EstimateBasis.History, true, true) => Confidence.High,
            (EstimateBasis.History, _, _) => Confidence.Medium,
            _ => Confidence.Low,
        };

        // LimitedByTbw is also true on a tie, and whenever TBW years exist but wear years do not.
        return new LifetimeEstimate
        {
            TbwFamily = entry?.Family,
            RatedTbw = entry?.Tbw,
            WrittenTb = writtenTbytes.Value,
            RemainingTbw = remainingTbw,
            WearUsedPercent = used,
            TbPerDay = tbPerDay,
            YearsRemaining = years,
            LimitedByTbw = yearsByTbwFinal is not null &&
                           (yearsByWearFinal is null || yearsByTbwFinal <= yearsByWearFinal),
            Basis = basis,
            Confidence = confidence,
            HistoryDays = historyDays,
        };
    }
}
