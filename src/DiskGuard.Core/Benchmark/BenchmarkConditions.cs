namespace DiskGuard.Core.Benchmark;

/// <summary>
/// Whole-device conditions observed alongside the measurement, so that a
/// figure taken under strain is recorded as such rather than as a slow result.
/// </summary>
public sealed record BenchmarkConditions
{
    /// <summary>
    /// Hottest reading observed, or <c>null</c> when no sensor value is
    /// exposed at all.
    /// </summary>
    public int? MaxTemperatureCelsius { get; init; }

    /// <summary>The drive's own warning threshold, when the report gives one.</summary>
    public int? WarningTemperatureCelsius { get; init; }

    /// <summary>
    /// Whether the drive reported that it was throttling at all during the
    /// run, a flag distinct from temperature.
    /// </summary>
    public bool ThrottlingReported { get; init; }

    /// <summary>
    /// How full the volume was, in percent, or <c>null</c> when it could not
    /// be measured.
    /// </summary>
    public double? VolumeUsedPercent { get; init; }
}
