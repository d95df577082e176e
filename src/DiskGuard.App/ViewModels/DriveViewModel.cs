/*
 * Turns one drive snapshot into localized display texts and item lists for binding in the panel.
 * The constructor stores the snapshot with the formatter, settings and attribute database, builds
 * one row view model per SMART analysis row, and then calls Refresh. Refresh can run again at any
 * time; each run overwrites every text and list from the same snapshot. It fills the simple texts
 * first, because the chip, the accessible name and the info list reuse them, and then hands off to
 * the Build methods for the info columns, notices, factors, findings, lifetime and volumes. The
 * rows those lists hold are the records in InfoItem.cs, NoticeItem.cs and DashboardModels.cs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DiskGuard.App.Localization;
using DiskGuard.App.Services;
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Database;
using DiskGuard.Core.Health;
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;
using DiskGuard.Data;

namespace DiskGuard.App.ViewModels;

/// <summary>
/// Eine Festplatte im Panel. Darf Datendichte zeigen: Standardansicht plus aufklappbares SMART-Raster.
/// </summary>
public sealed partial class DriveViewModel : ObservableObject
{
    private readonly ValueFormatter _formatter;
    private readonly SettingsStore _settings;
    private readonly AttributeDatabase _db;

    public DriveViewModel(DriveSnapshot snapshot, ValueFormatter formatter, SettingsStore settings, AttributeDatabase db)
    {
        Snapshot = snapshot;
        _formatter = formatter;
        _settings = settings;
        _db = db;
        // The rows are built only here and Refresh only reformats them, so a different analysis
        // needs a new view model. Refresh loops over Rows, so this assignment has to come before
        // the Refresh call.
        Rows = new ObservableCollection<SmartRowViewModel>(
            Analysis.Rows.Select(r => new SmartRowViewModel(r, formatter, db)));
        Refresh();
    }

    public DriveSnapshot Snapshot { get; }

    public PhysicalDrive Drive => Snapshot.Drive;
    public SmartAnalysis Analysis => Snapshot.Analysis;
    public HealthResult Health => Snapshot.Health;

    public ObservableCollection<SmartRowViewModel> Rows { get; }

    public int Index => Drive.Index;
    /// <summary>Geräteschlüssel für die Chronik.</summary>
    public string Key => Drive.HistoryKey;
    public string Model => Drive.DisplayModel;
    public string Letters => string.Join(" ", Drive.DriveLetters);
    public bool HasSmart => Analysis.Rows.Count > 0;
    public bool HasNormalizedValues => Drive.Smart?.Ata is not null;
    /// <summary>
    /// Gives 0 when there is no score, while Score keeps the null.
    /// </summary>
    public int ScoreValue => Health.Score.GetValueOrDefault();

    public string StatusKey => StatusVisuals.Key(Health.Status);
    public string StatusGlyph => StatusVisuals.Glyph(Health.Status);
    /// <summary>
    /// Only Watch, Caution and Critical count; every other status gives false.
    /// </summary>
    public bool NeedsAttention => Health.Status is HealthStatus.Watch or HealthStatus.Caution or HealthStatus.Critical;

    /// <summary>
    /// An NVMe bus counts as SSD even when the media kind says otherwise.
    /// </summary>
    public bool IsSsd => Drive.Media == MediaKind.Ssd || Drive.Bus == BusKind.Nvme;
    public int? Score => Health.Score;
    public int? TemperatureCelsius => Analysis.Metrics.TemperatureCelsius;
    /// <summary>
    /// Falls back to 0 for gauges when no percentage is known, while LifeText shows the formatter's
    /// text for the missing value.
    /// </summary>
    public double LifeValue => Analysis.Metrics.LifeRemainingPercent ?? 0;

    // ── Texte ──────────────────────────────────────────────────────

    [ObservableProperty] public partial string StatusText { get; private set; } = "";
    [ObservableProperty] public partial string ScoreText { get; private set; } = "";
    [ObservableProperty] public partial string TemperatureText { get; private set; } = "";
    [ObservableProperty] public partial string CapacityText { get; private set; } = "";
    [ObservableProperty] public partial string BusText { get; private set; } = "";
    [ObservableProperty] public partial string LifeText { get; private set; } = "";
    [ObservableProperty] public partial string SourceText { get; private set; } = "";
    [ObservableProperty] public partial string ChipLabel { get; private set; } = "";
    [ObservableProperty] public partial string ChipDetail { get; private set; } = "";
    [ObservableProperty] public partial string AccessibleName { get; private set; } = "";
    [ObservableProperty] public partial IReadOnlyList<InfoItem> InfoLeft { get; private set; } = Array.Empty<InfoItem>();
    [ObservableProperty] public partial IReadOnlyList<InfoItem> InfoRight { get; private set; } = Array.Empty<InfoItem>();
    [ObservableProperty] public partial IReadOnlyList<NoticeItem> Notices { get; private set; } = Array.Empty<NoticeItem>();
    [ObservableProperty] public partial IReadOnlyList<FactorItem> Factors { get; private set; } = Array.Empty<FactorItem>();
    [ObservableProperty] public partial IReadOnlyList<FindingItem> Findings { get; private set; } = Array.Empty<FindingItem>();
    [ObservableProperty] public partial IReadOnlyList<VolumeItem> Volumes { get; private set; } = Array.Empty<VolumeItem>();
    [ObservableProperty] public partial IReadOnlyList<PartitionItem> Partitions { get; private set; } = Array.Empty<PartitionItem>();
    [ObservableProperty] public partial IReadOnlyList<InfoItem> LifetimeItems { get; private set; } = Array.Empty<InfoItem>();
    [ObservableProperty] public partial string LifetimeHeadline { get; private set; } = "";
    [ObservableProperty] public partial string? LifetimeBasis { get; private set; }
    [ObservableProperty] public partial string PartitionStyleText { get; private set; } = "";

    /// <summary>Meist gefüllter Datenträger des Laufwerks in Prozent, oder <c>null</c>, wenn keine Kennung vorliegt.</summary>
    public double? MaxUsedPercent =>
        Drive.Volumes.Where(v => v.MountPoints.Count > 0).Select(v => v.UsedPercent).Max();

    [ObservableProperty] public partial string UsageText { get; private set; } = "";
    [ObservableProperty] public partial string RadioHull { get; private set; } = "";
    [ObservableProperty] public partial string RadioReactor { get; private set; } = "";

    public void Refresh()
    {
        var l = LocalizationManager.Instance;
        var m = Analysis.Metrics;
        var settings = _settings.Current;

        // The resource key comes from the enum name, so a Caution status reads the key
        // Status_Caution.
        StatusText = l[$"Status_{Health.Status}"];
        ScoreText = Health.Score is { } s ? l.Format("Health_ScoreValue", s) : "—";
        TemperatureText = _formatter.Temperature(m.TemperatureCelsius);
        CapacityText = _formatter.Capacity(Drive.CapacityBytes);
        BusText = _formatter.Bus(Drive.Bus);
        LifeText = _formatter.Percent(m.LifeRemainingPercent);
        SourceText = Drive.Smart is { } smart
            ? $"{l[$"Source_{smart.Source}"]} · {smart.SourceDetail}"
            : l["Smart_NoSource"];

        // With no drive letters the chip reads the localized disk word plus the index, e.g. disk
        // 2; with letters "C: D:" it shows exactly that.
        ChipLabel = string.IsNullOrEmpty(Letters) ? $"{l["Drive_Disk"]} {Index}" : Letters;
        ChipDetail = $"{CapacityText} · {BusText}";

        // Needs StatusText, TemperatureText, ChipLabel and CapacityText to be set already, which
        // the order above ensures.
        AccessibleName = l.Format("Drive_AccessibleName",
            Model, StatusText, TemperatureText, $"{ChipLabel}, {CapacityText}");

        // MaxUsedPercent only looks at volumes with a mount point and is null when there are none
        // or none reports a percentage, which shows "—"; 73.6 becomes "74 %".
        UsageText = MaxUsedPercent is { } used ? string.Format(l.Culture, "{0:0} %", used) : "—";

        RadioHull = Health.Score is { } score ? l.Format("Radio_Hull", score) : l["Radio_HullUnknown"];
        RadioReactor = l.Format("Radio_Reactor", TemperatureText);

        // Einzelwerte-Raster (aufgeklappt)
        foreach (var row in Rows)
        {
            // Each SMART row reformats its raw value using the current raw value format setting.
            row.Refresh(settings.RawValueFormat);
        }

        // Standardansicht: zwei gewichtete Spalten wie das bisherige Panel — statt einer langen Einzelliste.
        var info = BuildInfo(l, m, settings);
        // Rounds up so the left column takes the odd item: the 17 info items split into 9 left and
        // 8 right.
        var split = (info.Count + 1) / 2;
        InfoLeft = info.Take(split).ToList();
        InfoRight = info.Skip(split).ToList();
        Notices = BuildNotices(l);
        Factors = Health.Factors.Select(f => BuildFactor(l, f)).ToList();
        Findings = Snapshot.Findings.Select(f => new FindingItem(
            StatusVisuals.Key(f.Severity), StatusVisuals.Glyph(f.Severity), FindingText(l, f))).ToList();

        // These two set their own properties and use none of the lists built above.
        BuildLifetime(l);
        BuildVolumes(l);
    }

    /// <summary>Dateisysteme, Bitlocker, Datenträgerbelegung und Partitionierung.</summary>
    private void BuildVolumes(LocalizationManager l)
    {
        PartitionStyleText = Drive.PartitionStyle is { } style ? l[$"PartitionStyle_{style}"] : "—";

        // Volumes without a letter all share the key "~", so they group together. OrderBy is
        // stable, so they keep their original order among themselves.
        Volumes = Drive.Volumes
            .OrderBy(v => v.DriveLetters.FirstOrDefault() ?? "~")
            .Select(v =>
            {
                // Prefers the first drive letter, then the first mount point, then the localized
                // no-letter text.
                var letter = v.DriveLetters.FirstOrDefault()
                    ?? v.MountPoints.FirstOrDefault() ?? l["Volumes_NoLetter"];
                return new VolumeItem(
                    letter,
                    v.Label ?? "—",
                    v.FileSystem ?? "—",
                    v.TotalBytes is { } total ? _formatter.Capacity(total) : "—",
                    v.FreeBytes is { } free ? _formatter.Capacity(free) : "—",
                    v.UsedPercent ?? 0,
                    v.UsedPercent is { } p ? string.Format(l.Culture, "{0:0.#} %", p) : "—",
                    l[$"BitLocker_{v.BitLocker}"]);
            })
            .ToList();

        // Alignment gives both a localized yes/no and a fixed status key, "Good" or "Watch", for
        // styling. The type column prefers the partition name, then the mapped type, then "—".
        Partitions = Drive.Partitions.Select(p => new PartitionItem(
            p.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _formatter.Offset(p.StartingOffset),
            _formatter.DataAmountShort(p.Length),
            p.IsAligned4K ? l["Common_Yes"] : l["Common_No"],
            p.IsAligned4K ? "Good" : "Watch",
            p.Name ?? PartitionTypeName(l, p.Type) ?? "—"))
            .ToList();
    }

    /// <summary>
    /// Lowercasing makes the comparison ignore case. Four known type identifiers map to localized
    /// names, any other type is returned as it stands, and a null type stays null so the caller
    /// shows "—".
    /// </summary>
    private static string? PartitionTypeName(LocalizationManager l, string? type) => type?.ToLowerInvariant() switch
    {
        "c12a7328-f81f-11d2-ba4b-00a0c93ec93b" => l["PartitionType_Efi"],
        "e3c9e316-0b5c-4db8-817d-f92df00215ae" => l["PartitionType_Msr"],
        "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7" => l["PartitionType_Data"],
        "de94bba4-06d1-4d40-a16a-bfd50179d6ac" => l["PartitionType_Recovery"],
        _ => type,
    };

    /// <summary>Verschleiß und Lebensdauer-Abschätzung einer SSD.</summary>
    private void BuildLifetime(LocalizationManager l)
    {
        var life = Health.Lifetime;
        // Without an estimate an SSD reads as unknown and any other drive as not applicable, and
        // the items and basis are cleared.
        if (life is null)
        {
            LifetimeHeadline = IsSsd ? l["Life_Unknown"] : l["Life_NotApplicable"];
            LifetimeBasis = null;
            LifetimeItems = Array.Empty<InfoItem>();
            return;
        }

        // Above 20 years the text is capped at the 20-year form. Below 10 it shows one decimal,
        // otherwise whole years: 4.26 gives "4.3", 12.6 gives "13" and 25 gives the capped text.
        var years = life.YearsRemaining is { } y
            ? (y > 20 ? l.Format("Life_YearsMore", 20)
                : l.Format("Life_Years", y.ToString(y < 10 ? "0.0" : "0", l.Culture)))
            : l["Life_Unknown"];
        LifetimeHeadline = years;

        List<InfoItem> items =
        [
            new(l["Life_Tbw"], life.RatedTbw is { } tbw
                ? l.Format("Life_TbwValue", tbw.ToString("N0", l.Culture), life.TbwFamily)
                : l["Life_TbwUnknown"]),
            new(l["Life_Written"], _formatter.DataAmount((UInt128)Math.Max(0, life.WrittenTb * 1e12))),
        ];
        // The optional rows appear only when their value exists, so the list length varies;
        // confidence is always added last.
        if (life.RemainingTbw is { } remaining)
        {
            items.Add(new(l["Life_RemainingTbw"], $"{remaining.ToString("N1", l.Culture)} TB"));
        }
        if (life.WearUsedPercent is { } used)
        {
            items.Add(new(l["Life_WearUsed"], $"{used.ToString("0", l.Culture)} %"));
        }
        if (life.TbPerDay is { } perDay)
        {
            // The daily rate is also held in terabytes and is scaled to bytes before short
            // formatting.
            items.Add(new(l["Life_WriteRate"], l.Format("Life_PerDay", _formatter.DataAmountShort(perDay * 1e12))));
        }
        items.Add(new(l["Life_Confidence"], l[$"Confidence_{life.Confidence}"]));
        LifetimeItems = items;

        // History-based estimates name the rounded number of history days; every other basis uses
        // the power-on-hours text.
        var basis = life.Basis == EstimateBasis.History
            ? l.Format("Life_Basis_History", Math.Round(life.HistoryDays).ToString("N0", l.Culture))
            : l.Format("Life_Basis_PowerOnHours", LifetimeEstimator.AssumedHoursPerDay);
        // The limiting cause is only named when a year figure exists, and it carries its own
        // leading space so the join stays single-spaced. The disclaimer is always appended.
        var limited = life.YearsRemaining is null ? "" : " " +
            (life.LimitedByTbw ? l["Life_LimitedByTbw"] : l["Life_LimitedByWear"]);
        LifetimeBasis = $"{basis}{limited} {l["Life_Disclaimer"]}";
    }

    private List<InfoItem> BuildInfo(LocalizationManager l, DriveMetrics m, AppSettings s)
    {
        // Identity may be null, in which case the transfer mode, standard and rotation fall back
        // to the formatter's or helper's empty text or to "—".
        var identity = Drive.Identity;
        List<InfoItem> items =
        [
            new(l["Info_Model"], Model),
            new(l["Info_Firmware"], string.IsNullOrEmpty(Drive.DisplayFirmware) ? "—" : Drive.DisplayFirmware),
            new(l["Info_Serial"], _formatter.MaskSerial(Drive.DisplaySerial, s.MaskSerialNumbers)),
            new(l["Info_Capacity"], CapacityText),
            new(l["Info_Interface"], BusText),
            new(l["Info_TransferMode"], ValueFormatter.LinkLabel(identity?.Link),
                l["Info_TransferModeHint"]),
            new(l["Info_Standard"], identity?.Standard ?? "—"),
            new(l["Info_Features"], FeatureText(l)),
            new(l["Info_HostReads"], _formatter.DataAmount(m.HostBytesRead)),
            new(l["Info_HostWrites"], _formatter.DataAmount(m.HostBytesWritten)),
            new(l["Info_PowerOnHours"], _formatter.Hours(m.PowerOnHours)),
            new(l["Info_PowerCycles"], _formatter.Number(m.PowerCycles)),
            new(l["Info_Temperatures"], TemperaturesText(l, m)),
            new(l["Info_RotationRate"], RotationText(l, identity?.RotationRate)),
            new(l["Info_LifeRemaining"],
                m.LifeRemainingPercent is { } life ? l.Format("Info_LifeRemainingValue", LifeText) : "—"),
            new(l["Info_DriveLetters"], string.IsNullOrEmpty(Letters) ? "—" : Letters),
            new(l["Info_DataSource"], SourceText),
        ];
        return items;
    }

    private string FeatureText(LocalizationManager l) =>
        DiskGuard.Reporting.DriveTexts.Features(l, Drive);

    private string TemperaturesText(LocalizationManager l, DriveMetrics m)
    {
        // Without a main temperature the whole cell is "—", even if additional sensors report
        // values.
        if (m.TemperatureCelsius is null)
        {
            return "—";
        }
        // The main reading comes first, followed by one sensor-labelled reading per additional
        // sensor, joined with " · ".
        List<string> parts = [_formatter.Temperature(m.TemperatureCelsius)];
        parts.AddRange(m.AdditionalTemperatures.Select(t => l.Format("Value_Sensor", t.SensorId, _formatter.Temperature(t.Celsius))));
        return string.Join(" · ", parts);
    }

    private static string RotationText(LocalizationManager l, int? rpm)
        => DiskGuard.Reporting.DriveTexts.Rotation(l, rpm);

    private List<NoticeItem> BuildNotices(LocalizationManager l)
    {
        var result = new List<NoticeItem>();
        // SmartUnsupported and NotElevated share the "Unknown" style and glyph, and every other
        // kind is shown as "Info".
        foreach (var notice in Drive.Notices)
        {
            var (kind, glyph) = notice.Kind is DriveNoticeKind.SmartUnsupported or DriveNoticeKind.NotElevated
                ? ("Unknown", StatusVisuals.GlyphUnknown)
                : ("Info", StatusVisuals.GlyphInfo);
            result.Add(new NoticeItem(kind, glyph, l[$"Notice_{notice.Kind}"], notice.Detail));
        }
        return result;
    }

    private FactorItem BuildFactor(LocalizationManager l, HealthFactor f)
    {
        // The detail text is built from the formatter's Current value and the attribute database,
        // and the penalty text from the localizer, while severity picks the status key and glyph.
        var detail = DiskGuard.Reporting.DriveTexts.Factor(_formatter.Current, _db, f);
        return new FactorItem(StatusVisuals.Key(f.Severity), StatusVisuals.Glyph(f.Severity),
            DiskGuard.Reporting.DriveTexts.PenaltyText(l, f), detail);
    }

    private static string FindingText(LocalizationManager l, ConfigFinding f)
        => DiskGuard.Reporting.DriveTexts.Finding(l, f);
}
