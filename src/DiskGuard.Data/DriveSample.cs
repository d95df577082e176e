/*
 * Immutable records for drive history: a timestamped sample whose readings are set by initializers
 * and stay null when missing, and a per-day byte total.
 */
using DiskGuard.Core.Assessment;

namespace DiskGuard.Data;

/// <summary>One point of drive history. Null fields mean that reading was not available.</summary>
public sealed record DriveSample(DateTimeOffset Timestamp)
{
    public int? TemperatureCelsius { get; init; }
    public double? HostWrittenBytes { get; init; }
    public double? HostReadBytes { get; init; }
    public double? WearUsedPercent { get; init; }
    public ulong? PowerOnHours { get; init; }
    public ulong? PowerCycles { get; init; }
    public int? HealthScore { get; init; }
    /// <summary>
    /// Unlike the other readings, Status is not nullable, so an unset one takes the enum's default
    /// value.
    /// </summary>
    public HealthStatus Status { get; init; }
}

/// <summary>One day's amount, in bytes.</summary>
public sealed record DailyAmount(DateOnly Day, double Bytes);
