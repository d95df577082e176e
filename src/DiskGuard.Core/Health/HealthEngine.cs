/*
 * Turns one drive's SMART report and analysed rows into penalty factors, a 0–100 score, a status
 * band and a lifetime estimate. Evaluate runs one source-specific builder (NVMe, ATA or WMI), then
 * adds trend factors from history. All of them append to one shared list, which Rate scores and
 * which is finally sorted by severity, then penalty.
 */
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;

namespace DiskGuard.Core.Health;

/// <summary>Penalties are explainable; no factor is hidden. Integer penalties
/// are subtracted from 100 and the score is clamped to 0–100; the worst factor severity wins over the numeric band.</summary>
public static class HealthEngine
{
    /// <summary>
    /// Lower bounds of the Good, Watch and Caution bands; one less than each is the cap Rate
    /// applies when a factor's severity forces a worse band.
    /// </summary>
    public const int GoodFrom = 80, WatchFrom = 60, CautionFrom = 35;

    public static HealthResult Evaluate(SmartReport report, SmartAnalysis analysis, MediaKind media,
        string model, HistoryContext? history = null, TbwDatabase? tbw = null)
    {
        history ??= HistoryContext.Empty;
        tbw ??= TbwDatabase.Default;
        if (report == null || analysis.Rows.Count == 0) return HealthResult.Unknown;
        // A rotation rate of 1 marks a solid-state drive and any other positive rate a spinning
        // one; zero or a missing identity leaves the kind Unknown.
        if (media == MediaKind.Unknown && report.Identity?.RotationRate is { } rot && rot > 0)
            media = rot == 1 ? MediaKind.Ssd : MediaKind.Hdd;

        var factors = new List<HealthFactor>();
        var m = analysis.Metrics;

        // Only the first available source is used, in the order NVMe, ATA, WMI.
        if (report.Nvme is { } nvme) AddNvmeFactors(factors, nvme, m);
        else if (report.Ata is not null) AddAtaFactors(factors, analysis, media, m);
        else if (report.Wmi is { } wmi) AddWmiFactors(factors, wmi, media, m);

        var counters = CriticalCounters.Extract(analysis);
        AddTrendFactors(factors, counters, history, analysis);

        var isSsd = media == MediaKind.Ssd || report.Nvme != null;
        var lifetime = LifetimeEstimator.Estimate(m, model, isSsd, history, tbw);

        var (score, status) = Rate(factors);
        // Without NVMe or ATA data a Good result is not trusted: the score becomes null and the
        // status Unknown, with a zero-penalty LimitedData note. A worse status from WMI data
        // stands.
        if (report.Nvme == null && report.Ata == null && status == HealthStatus.Good)
        {
            factors.Add(new HealthFactor(FactorKind.LimitedData, 0, Severity.Info));
            return new HealthResult { Score = null, Status = HealthStatus.Unknown,
                Factors = factors.OrderByDescending(f => f.Severity).ThenByDescending(f => f.Penalty).ToList(),
                Lifetime = lifetime, Counters = counters };
        }
        return new HealthResult { Score = score, Status = status,
            Factors = factors.OrderByDescending(f => f.Severity).ThenByDescending(f => f.Penalty).ToList(),
            Lifetime = lifetime, Counters = counters };
    }

    /// <summary>Numeric rule banded by score; the worst factor severity overrides and caps the score below its band.</summary>
    public static (int Score, HealthStatus Status) Rate(IReadOnlyCollection<HealthFactor> factors)
    {
        // Penalties can sum past 100, so the score is clamped; e.g. 60 + 50 gives 0, not -10.
        var score = Math.Clamp(100 - factors.Sum(f => f.Penalty), 0, 100);
        var status = score >= GoodFrom ? HealthStatus.Good : score >= WatchFrom ? HealthStatus.Watch
            : score >= CautionFrom ? HealthStatus.Caution : HealthStatus.Critical;
        // Appending Good keeps Max from failing when there are no factors; Info maps to Good, so
        // it never worsens the status.
        var worst = factors.Select(f => f.Severity switch
        {
            Severity.Critical => HealthStatus.Critical, Severity.Caution => HealthStatus.Caution,
            Severity.Watch => HealthStatus.Watch, _ => HealthStatus.Good,
        }).Append(HealthStatus.Good).Max();
        // Example: one Critical factor of 60 gives score 40, which bands as Caution; the severity
        // wins, so the status becomes Critical and the score drops to 34.
        if (worst > status) { status = worst; score = Math.Min(score, status switch
        {
            HealthStatus.Watch => GoodFrom - 1, HealthStatus.Caution => WatchFrom - 1, _ => CautionFrom - 1,
        }); }
        return (score, status);
    }

    private static void AddNvmeFactors(List<HealthFactor> f, NvmeHealthLog n, DriveMetrics m)
    {
        var cw = n.CriticalWarning;
        // Each set warning bit adds its own 60-point Critical factor, so two bits already bring
        // the score to 0.
        void Bit(NvmeCriticalWarning bit, FactorKind kind) { if (cw.HasFlag(bit)) f.Add(new(kind, 60, Severity.Critical)); }
        Bit(NvmeCriticalWarning.AvailableSpareBelowThreshold, FactorKind.CriticalWarningSpare);
        Bit(NvmeCriticalWarning.TemperatureThreshold, FactorKind.CriticalWarningTemperature);
        Bit(NvmeCriticalWarning.ReliabilityDegraded, FactorKind.CriticalWarningReliability);
        Bit(NvmeCriticalWarning.ReadOnlyMode, FactorKind.CriticalWarningReadOnly);
        Bit(NvmeCriticalWarning.VolatileBackupFailed, FactorKind.CriticalWarningVolatileBackup);
        Bit(NvmeCriticalWarning.PersistentMemoryReadOnly, FactorKind.CriticalWarningPersistentMemory);

        // A zero threshold skips both spare checks. With threshold 10: spare 8 gives 50
        // (Critical), spare 15 gives 15 (Caution), spare 21 adds nothing.
        if (n.AvailableSpareThreshold > 0 && n.AvailableSpare < n.AvailableSpareThreshold)
            f.Add(new HealthFactor(FactorKind.SpareBelowThreshold, 50, Severity.Critical) { Value = n.AvailableSpare });
        else if (n.AvailableSpareThreshold > 0 && n.AvailableSpare <= n.AvailableSpareThreshold + 10)
            f.Add(new HealthFactor(FactorKind.SpareLow, 15, Severity.Caution) { Value = n.AvailableSpare });

        AddWear(f, n.PercentageUsed);

        // Media errors cost 15 plus one each, capped at 35. Unsafe shutdowns cost one per started
        // block of 20, capped at 5 (45 give 3). Error-log entries cost 2 from 1000 upward, else 1.
        if (n.MediaErrors > 0) { var v = Clamp(n.MediaErrors); f.Add(new(FactorKind.MediaErrors, 15 + (int)Math.Min(20, v), Severity.Caution) { Value = (long)v }); }
        if (n.UnsafeShutdowns > 0) { var v = Clamp(n.UnsafeShutdowns); f.Add(new(FactorKind.UnsafeShutdowns, (int)Math.Min(5, (v + 19) / 20), Severity.Info) { Value = (long)v }); }
        if (n.ErrorLogEntries > 0) { var v = Clamp(n.ErrorLogEntries); f.Add(new(FactorKind.ErrorLogEntries, v >= 1000 ? 2 : 1, Severity.Info) { Value = (long)v }); }

        // Warning-temperature time costs one per full hour plus one, capped at 5 (90 minutes give
        // 2); critical time costs 5 plus one per 10 minutes, capped at 15.
        if (n.WarningTemperatureTimeMinutes > 0) { var t = n.WarningTemperatureTimeMinutes; f.Add(new(FactorKind.TimeAboveWarningTemperature, (int)Math.Min(5, t / 60 + 1), Severity.Info) { Value = t }); }
        if (n.CriticalTemperatureTimeMinutes > 0) { var t = n.CriticalTemperatureTimeMinutes; f.Add(new(FactorKind.TimeAboveCriticalTemperature, (int)Math.Min(15, 5 + t / 10), Severity.Watch) { Value = t }); }

        // NVMe temperature uses SSD defaults unless the drive reports its own limits.
        if (m.TemperatureCelsius is { } c) AddTemperature(f, c, MediaKind.Ssd, m.WarningTemperatureCelsius, m.CriticalTemperatureCelsius);
    }

    private static void AddWear(List<HealthFactor> f, int usedPercent)
    {
        if (usedPercent <= 0) return;
        if (usedPercent >= 100) { f.Add(new HealthFactor(FactorKind.WearExhausted, 60, Severity.Caution) { Value = usedPercent }); return; }
        // Up to 80% used the penalty is 0.3 per point, with halves rounded up (50% gives 15, 80%
        // gives 24); above that each point costs 1.5 (90% gives 39). Below 2% the penalty rounds
        // to 0 and no factor is added.
        var p = usedPercent <= 80 ? (int)Math.Round(usedPercent * 0.3, MidpointRounding.AwayFromZero) : 24 + (int)Math.Round((usedPercent - 80) * 1.5, MidpointRounding.AwayFromZero);
        var sev = usedPercent >= 90 ? Severity.Caution : Severity.Watch;
        if (p > 0) f.Add(new HealthFactor(FactorKind.Wear, p, sev) { Value = usedPercent });
    }

    private static void AddAtaFactors(List<HealthFactor> f, SmartAnalysis analysis, MediaKind media, DriveMetrics m)
    {
        foreach (var row in analysis.Rows)
        {
            // This factor does not skip the counter checks below, so one attribute can be
            // penalised twice.
            if (row.Reason == AssessmentReason.BelowThreshold)
                f.Add(new HealthFactor(FactorKind.AttributeBelowThreshold, 60, Severity.Critical)
                { AttributeId = row.Id, AttributeKey = row.TextKey, Value = row.Current ?? 0 });

            // Saturates the count so the casts below stay in range.
            var v = row.Decoded.SignificantCount > (ulong)long.MaxValue ? long.MaxValue : (long)row.Decoded.SignificantCount;
            if (v <= 0) continue;
            // Guards run top to bottom: a reallocation count over 100 takes the flat 35; 11 to 100
            // costs 15 plus count/7 (50 gives 22); 1 to 10 costs 4 plus the count (3 gives 7).
            switch (row.TextKey)
            {
                case "reallocated_sectors" or "reallocated_nand_blocks" when v > 100:
                    f.Add(new(FactorKind.ReallocatedSectors, 35, Severity.Caution) { Value = v, AttributeId = row.Id, AttributeKey = row.TextKey }); break;
                case "reallocated_sectors" or "reallocated_nand_blocks" when v > 10:
                    f.Add(new(FactorKind.ReallocatedSectors, 15 + (int)(v / 7), Severity.Caution) { Value = v, AttributeId = row.Id, AttributeKey = row.TextKey }); break;
                case "reallocated_sectors" or "reallocated_nand_blocks":
                    f.Add(new(FactorKind.ReallocatedSectors, 4 + (int)v, Severity.Watch) { Value = v, AttributeId = row.Id, AttributeKey = row.TextKey }); break;
                case "current_pending_ecc" or "current_pending_sectors":
                    f.Add(new(FactorKind.PendingSectors, 20 + (int)Math.Min(20, v), Severity.Caution) { Value = v, AttributeId = row.Id, AttributeKey = row.TextKey }); break;
                case "offline_uncorrectable":
                    f.Add(new(FactorKind.UncorrectableSectors, 20 + (int)Math.Min(20, v), Severity.Caution) { Value = v, AttributeId = row.Id, AttributeKey = row.TextKey }); break;
                case "reported_uncorrectable":
                    f.Add(new(FactorKind.ReportedUncorrectable, 5 + (int)Math.Min(15, v), Severity.Watch) { Value = v, AttributeId = row.Id, AttributeKey = row.TextKey }); break;
                case "spin_retry_count":
                    f.Add(new(FactorKind.SpinRetries, 10, Severity.Watch) { Value = v, AttributeId = row.Id, AttributeKey = row.TextKey }); break;
                case "end_to_end_error":
                    f.Add(new(FactorKind.EndToEndErrors, 20, Severity.Caution) { Value = v, AttributeId = row.Id, AttributeKey = row.TextKey }); break;
                case "udma_crc_error_count":
                    f.Add(new(FactorKind.CrcErrors, 1, Severity.Info) { Value = v, AttributeId = row.Id, AttributeKey = row.TextKey }); break;
            }
        }

        // Load cycles count only for spinning drives: above 300,000 costs 5, above 600,000 costs
        // 15.
        if (media == MediaKind.Hdd && m.LoadCycles is { } lc)
        {
            if (lc > 600_000) f.Add(new(FactorKind.LoadCycles, 15, Severity.Caution) { Value = (long)lc });
            else if (lc > 300_000) f.Add(new(FactorKind.LoadCycles, 5, Severity.Watch) { Value = (long)lc });
        }
        // Remaining life becomes used wear: 30% left is scored as 70% used, which is 21 points.
        if (media == MediaKind.Ssd && m.LifeRemainingPercent is { } life) AddWear(f, 100 - life);
        if (m.TemperatureCelsius is { } c) AddTemperature(f, c, media, null, null);
    }

    private static void AddWmiFactors(List<HealthFactor> f, WmiReliabilityCounters w, MediaKind media, DriveMetrics m)
    {
        // Uses the same scale as the ATA reported-uncorrectable counter: 5 plus one per error,
        // capped at 20.
        if (w.ReadErrorsUncorrected is > 0 and var rc)
            f.Add(new HealthFactor(FactorKind.ReportedUncorrectable, 5 + (int)Math.Min(15, rc), Severity.Watch) { Value = (long)Math.Min(rc, long.MaxValue) });
        if (media == MediaKind.Ssd && m.LifeRemainingPercent is { } life) AddWear(f, 100 - life);
        if (m.TemperatureCelsius is { } c) AddTemperature(f, c, media, null, null);
    }

    private static void AddTemperature(List<HealthFactor> f, int celsius, MediaKind media, int? warningC, int? criticalC)
    {
        // Reaching the critical limit adds 25 and returns, skipping the lower checks.
        if (criticalC is { } crit && celsius >= crit) { f.Add(new HealthFactor(FactorKind.TemperatureCritical, 25, Severity.Caution) { Celsius = celsius }); return; }
        // With a drive warning limit, elevated starts 5 below it and high at it; otherwise HDDs
        // use 50/55 and other media 70/80. An SSD at 75 with no limits is elevated (3 points).
        int warn = warningC is { } w ? w - 5 : media == MediaKind.Hdd ? 50 : 70;
        int high = warningC ?? (media == MediaKind.Hdd ? 55 : 80);
        if (celsius >= high) f.Add(new HealthFactor(FactorKind.TemperatureHigh, 10, Severity.Caution) { Celsius = celsius });
        else if (celsius >= warn) f.Add(new HealthFactor(FactorKind.TemperatureElevated, 3, Severity.Watch) { Celsius = celsius });
    }

    private static void AddTrendFactors(List<HealthFactor> f, IReadOnlyDictionary<string, ulong> counters,
        HistoryContext history, SmartAnalysis analysis)
    {
        foreach (var (key, now) in counters)
        {
            // Each counter that rose since the previous snapshot adds 15 whatever the size of the
            // rise; counters missing from that snapshot are skipped, so a first reading never
            // counts.
            if (!history.PreviousCounters.TryGetValue(key, out var prev) || now <= prev) continue;
            var attrId = analysis.Rows.FirstOrDefault(r => r.TextKey == key)?.Id;
            f.Add(new HealthFactor(FactorKind.NewErrors, 15, Severity.Caution)
            { Value = (long)Math.Min(now - prev, long.MaxValue), AttributeKey = key, AttributeId = attrId, Since = history.PreviousTimestamp });
        }
        // The window is the 30 days up to the last history point, which is taken as the newest.
        var cutoff = history.Points.Count > 0 ? history.Points[^1].Timestamp.AddDays(-30) : DateTimeOffset.MinValue;
        var recent = history.Points.Where(p => p.Timestamp >= cutoff).ToList();
        // A trend needs at least 10 points over at least 7 days, an R² of at least 0.5 and a slope
        // times 30 of at least 3; it carries no penalty.
        if (recent.Count >= 10 && (recent[^1].Timestamp - recent[0].Timestamp).TotalDays >= 7)
        {
            var fit = TrendAnalyzer.FitOverDays(recent, p => p.TemperatureCelsius is { } v ? v : null);
            if (fit != null && fit.RSquared >= 0.5 && fit.Slope * 30 >= 3)
                f.Add(new HealthFactor(FactorKind.TemperatureRising, 0, Severity.Info) { Value = (long)Math.Round(fit.Slope * 30) });
        }
    }

    /// <summary>
    /// Saturates 128-bit counters at ulong.MaxValue.
    /// </summary>
    private static ulong Clamp(UInt128 v) => v > ulong.MaxValue ? ulong.MaxValue : (ulong)v;
}
