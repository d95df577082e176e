/*
 * Converts each drive's analysis, health and configuration results into one ReportDocument in
 * which everything the writers show is already a localized string. Build walks the inputs once and
 * hands each one to BuildDrive. BuildDrive reads texts and culture from the Formatter's
 * ITextSource and attribute names from the AttributeDatabase. Raw numbers are kept beside their
 * formatted forms, so the JSON carries both, while the text and HTML writers read only the
 * strings.
 */
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Database;
using DiskGuard.Core.Health;
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;

namespace DiskGuard.Reporting;

/// <summary>
/// Berechnet aus den Messwerten eines Laufs das vollständige Berichtsmodell:
/// alle Texte in der gewählten Sprache, alle Einheiten formatiert.
/// </summary>
public static class ReportBuilder
{
    /// <summary>
    /// The drive list is materialized here, so the inputs are enumerated exactly once, at build
    /// time; Language is the culture name of the text source, e.g. "de".
    /// </summary>
    public static ReportDocument Build(IEnumerable<DriveReportInput> inputs,
        Formatter fmt, AttributeDatabase db, string version, DateTimeOffset generated)
        => new()
        {
            Version = version,
            Generated = generated,
            Language = fmt.Text.Culture.Name,
            Drives = inputs.Select(i => BuildDrive(i, fmt, db)).ToList(),
        };

    public static ReportDrive BuildDrive(DriveReportInput input, Formatter fmt, AttributeDatabase db)
    {
        ITextSource t = fmt.Text;
        PhysicalDrive d = input.Drive;
        DriveMetrics m = input.Analysis.Metrics;
        HealthResult health = input.Health;
        SmartReport? smart = d.Smart;

        // Localized labels come from keys built from enum names, such as Status_Critical,
        // Source_{Source} or Notice_{Kind}, so every enum member needs a matching text key. An
        // empty firmware becomes null, and so does a masked serial or one that is empty or only
        // whitespace; the JSON then omits the field and the writers print dots for the serial.
        var drive = new ReportDrive
        {
            Index = d.Index,
            Model = d.DisplayModel,
            Firmware = string.IsNullOrEmpty(d.DisplayFirmware) ? null : d.DisplayFirmware,
            Serial = fmt.Units.MaskSerials ? null : NullIfEmpty(d.DisplaySerial),
            CapacityBytes = d.CapacityBytes,
            Capacity = fmt.Capacity(d.CapacityBytes),
            Bus = fmt.Bus(d.Bus),
            TransferMode = d.Identity?.Link?.ToString(),
            Standard = d.Identity?.Standard,
            Features = DriveTexts.Features(t, d),
            Rotation = DriveTexts.Rotation(t, d.Identity?.RotationRate),
            Status = health.Status.ToString(),
            StatusText = t[$"Status_{health.Status}"],
            Score = health.Score,
            TemperatureCelsius = m.TemperatureCelsius,
            Temperature = fmt.Temperature(m.TemperatureCelsius),
            PowerOnHours = m.PowerOnHours,
            PowerCycles = m.PowerCycles,
            HostReadBytes = m.HostBytesRead is { } r ? (double)r : null,
            HostWrittenBytes = m.HostBytesWritten is { } w ? (double)w : null,
            HostReads = fmt.DataAmount(m.HostBytesRead),
            HostWrites = fmt.DataAmount(m.HostBytesWritten),
            LifeRemainingPercent = m.LifeRemainingPercent,
            DataSource = smart is null ? t["Smart_NoSource"]
                : $"{t[$"Source_{smart.Source}"]} · {smart.SourceDetail}",
            Letters = d.DriveLetters.ToList(),
            Notices = d.Notices.Select(n => t[$"Notice_{n.Kind}"]).ToList(),
            Factors = health.Factors.Select(f => new ReportFactor(
                f.Kind.ToString(), f.Severity.ToString(), f.Penalty,
                DriveTexts.Factor(fmt, db, f))).ToList(),
            Findings = input.Findings.Select(f => new ReportFinding(
                f.Kind.ToString(), f.Severity.ToString(),
                DriveTexts.Finding(t, f))).ToList(),
        };

        // Values are rounded for display: years and remaining TBW to one decimal, written TB to
        // two. The headline uses the unrounded years: none gives Life_Unknown, above 20 is capped
        // as Life_YearsMore with 20, under 10 shows one decimal (7.46 → "7.5"), otherwise whole
        // years (12.6 → "13"). A history basis shows the day count rounded to whole days in the
        // report culture, e.g. 412.6 → "413".
        LifetimeEstimate? life = health.Lifetime;
        drive.Lifetime = life is null ? null : new ReportLifetime(
            YearsRemaining: life.YearsRemaining is { } y ? Math.Round(y, 1) : null,
            RatedTbw: life.RatedTbw,
            WrittenTb: Math.Round(life.WrittenTb, 2),
            RemainingTbw: life.RemainingTbw is { } rem ? Math.Round(rem, 1) : null,
            Confidence: t[$"Confidence_{life.Confidence}"],
            Basis: life.Basis == EstimateBasis.History
                ? t.Format("Life_Basis_History", Math.Round(life.HistoryDays).ToString("N0", t.Culture))
                : t.Format("Life_Basis_PowerOnHours", LifetimeEstimator.AssumedHoursPerDay),
            Headline: life.YearsRemaining is not { } ys ? t["Life_Unknown"]
                : ys > 20 ? t.Format("Life_YearsMore", 20)
                : t.Format("Life_Years", ys.ToString(ys < 10 ? "0.0" : "0", t.Culture)));

        // Attribute names come from the database in the report culture; when a row has a text
        // argument, the database name serves as the format string for it. The raw value is written
        // as hex at the row's byte width.
        drive.Attributes = input.Analysis.Rows.Select(r =>
        {
            AttributeText text = db.GetText(r.TextKey, t.Culture);
            string name = r.TextArgument is null ? text.Name
                : string.Format(t.Culture, text.Name, r.TextArgument);
            return new ReportAttribute(
                r.Id, r.TextKey, name, r.Current, r.Worst, r.Threshold,
                Formatter.Hex(r.Raw, r.RawByteWidth), fmt.Decoded(r.Decoded),
                r.Severity.ToString(), t[$"Severity_{r.Severity}"]);
        }).ToList();

        // Letters are joined with spaces, and a volume without letters gets an empty string.
        // Unknown sizes become a dash, and the used percent keeps at most one decimal, e.g. 42.0 →
        // "42 %" and 37.46 → "37.5 %".
        drive.Volumes = d.Volumes.Select(v => new ReportVolume(
            string.Join(" ", v.DriveLetters),
            v.Label,
            v.FileSystem,
            v.TotalBytes,
            v.FreeBytes,
            v.TotalBytes is { } tb ? fmt.Capacity(tb) : "—",
            v.FreeBytes is { } fb ? fmt.Capacity(fb) : "—",
            v.UsedPercent is { } up ? up.ToString("0.#", t.Culture) + " %" : null,
            t[$"BitLocker_{v.BitLocker}"])).ToList();

        return drive;
    }

    /// <summary>
    /// Whitespace-only input counts as empty as well.
    /// </summary>
    private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
