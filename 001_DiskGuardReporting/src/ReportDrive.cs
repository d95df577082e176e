/*
 * Describes one drive as an immutable record. Required members force callers to supply the display
 * strings in an object initializer, while the raw numeric values and the lists are optional.
 */
namespace DiskGuard.Reporting;

public sealed record ReportDrive
{
    public int Index { get; init; }
    public required string Model { get; init; }
    public string? Firmware { get; init; }
    public string? Serial { get; init; }
    /// <summary>
    /// Holds the raw byte count next to the Capacity display string; the two are set independently,
    /// so nothing here keeps them consistent.
    /// </summary>
    public long CapacityBytes { get; init; }
    public required string Capacity { get; init; }
    public required string Bus { get; init; }
    public string? TransferMode { get; init; }
    public string? Standard { get; init; }
    public required string Features { get; init; }
    public required string Rotation { get; init; }
    public required string Status { get; init; }
    public required string StatusText { get; init; }
    /// <summary>
    /// Nullable numbers such as Score stay null unless assigned, so a serialized report can tell an
    /// unset value from zero.
    /// </summary>
    public int? Score { get; init; }
    public int? TemperatureCelsius { get; init; }
    public required string Temperature { get; init; }
    public ulong? PowerOnHours { get; init; }
    public ulong? PowerCycles { get; init; }
    public double? HostReadBytes { get; init; }
    public double? HostWrittenBytes { get; init; }
    public required string HostReads { get; init; }
    public required string HostWrites { get; init; }
    public int? LifeRemainingPercent { get; init; }
    public required string DataSource { get; init; }
    /// <summary>
    /// List members default to empty arrays, so an initializer that leaves them out still yields
    /// empty collections rather than null.
    /// </summary>
    public IReadOnlyList<string> Letters { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Notices { get; init; } = Array.Empty<string>();
    public IReadOnlyList<ReportFactor> Factors { get; init; } = Array.Empty<ReportFactor>();
    public IReadOnlyList<ReportFinding> Findings { get; init; } = Array.Empty<ReportFinding>();
    public ReportLifetime Lifetime { get; init; }
    public IReadOnlyList<ReportAttribute> Attributes { get; init; } = Array.Empty<ReportAttribute>();
    public IReadOnlyList<ReportVolume> Volumes { get; init; } = Array.Empty<ReportVolume>();
}
