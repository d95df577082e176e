using DiskGuard.Core.Assessment;

namespace DiskGuard.Core.Health;

/// <summary>One timestamped observation of a drive's health and usage.</summary>
public sealed record HistoryPoint(DateTimeOffset Timestamp)
{
    /// <summary>Composite temperature in °C, if known.</summary>
    public int? TemperatureCelsius { get; init; }

    /// <summary>Lifetime bytes written by the host, if known.</summary>
    public double? HostWrittenBytes { get; init; }

    /// <summary>Lifetime bytes read by the host, if known.</summary>
    public double? HostReadBytes { get; init; }

    /// <summary>Percent of the drive's rated life consumed.</summary>
    public double? WearUsedPercent { get; init; }

    /// <summary>Power-on hours.</summary>
    public ulong? PowerOnHours { get; init; }

    /// <summary>Health score (0–100) recorded at this point.</summary>
    public int? HealthScore { get; init; }
}

/// <summary>
/// Everything the drive-health layer knows about a drive's past: previous raw counters (for
/// error deltas), a previous status (for transition detection), and the recorded history.
/// </summary>
public sealed record HistoryContext
{
    /// <summary>The empty context for a drive with no history.</summary>
    public static readonly HistoryContext Empty = new();

    /// <summary>Raw counters from the previous scan, for delta-based error detection.</summary>
    public IReadOnlyDictionary<string, ulong> PreviousCounters { get; init; } =
        new Dictionary<string, ulong>();

    /// <summary>When the previous scan ran.</summary>
    public DateTimeOffset? PreviousTimestamp { get; init; }

    /// <summary>The status recorded at the previous scan.</summary>
    public HealthStatus? PreviousStatus { get; init; }

    /// <summary>Recorded history points, oldest first.</summary>
    public IReadOnlyList<HistoryPoint> Points { get; init; } = [];
}
