using DiskGuard.Core.Database;
using System.Collections.Immutable;

namespace DiskGuard.Core.Assessment;

/// <summary>
/// Easy telemetry snapshot extracted from a SMART dump.
/// <para>
/// All numeric fields are <c>null</c> when the underlying vendor + interface combination
/// did not expose the data; the matcher and abstract rule layers must handle that gracefully
/// (a missing field doesn't mean "fine", it means "unknown").
/// </para>
/// </summary>
public sealed record DriveMetrics
{
    /// <summary>Total hours the drive has been powered on (lifetime).</summary>
    public ulong? PowerOnHours { get; init; }

    /// <summary>How many times the drive has been power-cycled (lifetime).</summary>
    public ulong? PowerCycles { get; init; }

    /// <summary>
    /// Current drive temperature in °C.
    /// </summary>
    public int? TemperatureCelsius { get; init; }

    /// <summary>
    /// Additional sensors (id, celsius).
    /// </summary>
    public IReadOnlyList<(int SensorId, int Celsius)> AdditionalTemperatures { get; init; }
        = Array.Empty<(int, int)>();

    /// <summary>Host bytes read.</summary>
    public UInt128? HostBytesRead { get; init; }

    /// <summary>Host bytes written.</summary>
    public UInt128? HostBytesWritten { get; init; }

    /// <summary>Remaining-life percentage (0..100).</summary>
    public int? LifeRemainingPercent { get; init; }

    /// <summary>Cumulative unsafe-shutdown count.</summary>
    public ulong? UnsafeShutdowns { get; init; }

    /// <summary>Cumulative load-unload count.</summary>
    public ulong? LoadCycles { get; init; }

    /// <summary>Manufacturer-recorded warning temperature in °C.</summary>
    public int? WarningTemperatureCelsius { get; init; }

    /// <summary>Manufacturer-recorded critical temperature in °C.</summary>
    public int? CriticalTemperatureCelsius { get; init; }
}

/// <summary>
/// Everything the matcher/rule layer needs to make a recommendation.
/// </summary>
public sealed record SmartAnalysis(
    IReadOnlyList<SmartRow> Rows,
    DriveMetrics Metrics,
    HealthStatus PreliminaryStatus,
    VendorProfile? Profile);
