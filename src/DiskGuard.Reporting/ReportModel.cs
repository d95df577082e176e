/*
 * Defines the input handed to ReportBuilder and the output model that the three writers render.
 * DriveReportInput groups one drive with its analysis, health result and configuration findings.
 * ReportDocument and its nested types hold display-ready strings, plus the raw numbers that are
 * kept for JSON. Property names here become camelCase JSON keys, so renaming one changes the
 * machine-readable schema.
 */
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Database;
using DiskGuard.Core.Health;
using DiskGuard.Core.Models;

namespace DiskGuard.Reporting;

/// <summary>
/// Ein Laufergebnis als Eingabe für die Berichte: ein Laufwerk mit allem, was die
/// Diagnose zu ihm erkannt hat.
/// </summary>
public sealed record DriveReportInput(
    PhysicalDrive Drive,
    SmartAnalysis Analysis,
    HealthResult Health,
    IReadOnlyList<ConfigFinding> Findings);

/// <summary>
/// Das fertig formatierte Berichtsmodell: alle Texte in der gewählten Sprache,
/// alle Einheiten formatiert. Die drei Ausgabeformen rendern dieses eine Objekt.
/// </summary>
public sealed class ReportDocument
{
    /// <summary>Schema-Version des maschinenlesbaren JSON-Berichts.</summary>
    public const string SchemaVersion = "1.0";

    public string Schema => SchemaVersion;
    public string Application => "DiskGuard";
    public required string Version { get; init; }
    public required DateTimeOffset Generated { get; init; }
    public string Copyright => CopyrightText.Notice;
    /// <summary>Kulturname der Benutzersprache (en, de, …).</summary>
    public required string Language { get; init; }
    public required IReadOnlyList<ReportDrive> Drives { get; init; }
}

public sealed class ReportDrive
{
    public required int Index { get; init; }
    public required string Model { get; init; }
    public string? Firmware { get; init; }
    /// <summary>Seriennummer; null, wenn sie verdeckt wird.</summary>
    public string? Serial { get; init; }
    /// <summary>
    /// Raw size in bytes, kept beside the formatted Capacity text.
    /// </summary>
    public long CapacityBytes { get; init; }
    public required string Capacity { get; init; }
    public string? Bus { get; init; }
    public string? TransferMode { get; init; }
    public string? Standard { get; init; }
    public string? Features { get; init; }
    public string? Rotation { get; init; }
    /// <summary>
    /// Status holds the enum name, which serves as the JSON value and the CSS class; StatusText is
    /// its localized label.
    /// </summary>
    public required string Status { get; init; }
    public required string StatusText { get; init; }
    /// <summary>0–100; null, wenn die Diagnose ihn nicht liefern konnte.</summary>
    public int? Score { get; init; }
    public int? TemperatureCelsius { get; init; }
    public string? Temperature { get; init; }
    public ulong? PowerOnHours { get; init; }
    public ulong? PowerCycles { get; init; }
    /// <summary>Datenmenge als Rohwert neben der formatierten Fassung.</summary>
    public double? HostReadBytes { get; init; }
    public double? HostWrittenBytes { get; init; }
    public string? HostReads { get; init; }
    public string? HostWrites { get; init; }
    public int? LifeRemainingPercent { get; init; }
    public string? DataSource { get; init; }
    /// <summary>
    /// Lists default to empty, so the writers can loop and count without null checks, and the JSON
    /// always writes them as arrays.
    /// </summary>
    public IReadOnlyList<string> Letters { get; init; } = [];
    public IReadOnlyList<string> Notices { get; init; } = [];
    /// <summary>
    /// These have setters because ReportBuilder assigns some of them after the object initializer.
    /// </summary>
    public IReadOnlyList<ReportAttribute> Attributes { get; set; } = [];
    public IReadOnlyList<ReportFactor> Factors { get; set; } = [];
    public ReportLifetime? Lifetime { get; set; }
    public IReadOnlyList<ReportFinding> Findings { get; set; } = [];
    public IReadOnlyList<ReportVolume> Volumes { get; set; } = [];
}

/// <summary>
/// Severity carries the enum name for styling and SeverityText its translation; Current, Worst and
/// Threshold stay null when unknown.
/// </summary>
public sealed record ReportAttribute(
    string Id,
    string TextKey,
    string Name,
    int? Current,
    int? Worst,
    int? Threshold,
    string? RawHex,
    string? Decoded,
    string Severity,
    string SeverityText);

/// <summary>
/// Penalty is printed with a minus sign only when it is above zero.
/// </summary>
public sealed record ReportFactor(string Kind, string Severity, int Penalty, string Text);

/// <summary>
/// The numbers are already rounded for display, and Basis and Headline are finished sentences.
/// </summary>
public sealed record ReportLifetime(
    double? YearsRemaining,
    int? RatedTbw,
    double WrittenTb,
    double? RemainingTbw,
    string Confidence,
    string Basis,
    string Headline);

public sealed record ReportFinding(string Kind, string Severity, string Text);

/// <summary>
/// Size and Free are never null, since a dash stands for unknown, while UsedPercent stays null when
/// unknown; Letters is space-joined and may be empty.
/// </summary>
public sealed record ReportVolume(
    string Letters,
    string Label,
    string? FileSystem,
    long? TotalBytes,
    long? FreeBytes,
    string Size,
    string Free,
    string? UsedPercent,
    string BitLocker);
