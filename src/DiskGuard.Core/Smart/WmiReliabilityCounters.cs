/*
 * Holds one reading of a drive's reliability counters as nullable values. HasAnyValue treats a
 * reading as usable only when temperature, wear or power-on hours is above zero. Cycle, error and
 * latency counts alone never make a reading count, even when they are non-zero.
 */
namespace DiskGuard.Core.Smart;

/// <summary>Decoded rows of <c>root/wmi MSStorageDriver_FailurePredictStatus.VendorSpecific</c>.</summary>
public sealed record class WmiReliabilityCounters
{
    public int? TemperatureCelsius    { get; init; }
    public int? TemperatureMaxCelsius { get; init; }
    /// <summary>
    /// The value is kept as given, with no clamp, so it can fall outside 0 to 100.
    /// </summary>
    public int? WearPercent            { get; init; }
    public ulong? PowerOnHours         { get; init; }
    public ulong? StartStopCycleCount  { get; init; }
    public ulong? LoadUnloadCycleCount { get; init; }
    /// <summary>
    /// The total, corrected and uncorrected counts are stored independently, and nothing here ties
    /// them together.
    /// </summary>
    public ulong? ReadErrorsTotal       { get; init; }
    public ulong? ReadErrorsCorrected    { get; init; }
    public ulong? ReadErrorsUncorrected  { get; init; }
    public ulong? WriteErrorsTotal       { get; init; }
    public ulong? WriteErrorsCorrected   { get; init; }
    public ulong? WriteErrorsUncorrected { get; init; }
    public ulong? ReadLatencyMaxMs  { get; init; }
    public ulong? WriteLatencyMaxMs { get; init; }
    public ulong? FlushLatencyMaxMs { get; init; }

    /// <summary>
    /// True if WMI returned at least one plausibly-populated field. WMI's structure is
    /// fixed-size; fields the drive doesn't report come back as zero, so we can't rely
    /// on null-ness alone — need at least one temperature, wear, or uptime reading.
    /// </summary>
    public bool HasAnyValue =>
        TemperatureCelsius is > 0
        || TemperatureMaxCelsius is > 0
        || WearPercent is > 0
        || PowerOnHours is > 0;
}
