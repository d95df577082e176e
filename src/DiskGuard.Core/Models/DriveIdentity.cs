/*
 * Describes one physical drive as immutable values set through initializers: identity strings,
 * optional rotation rate and capacity, the interface link, features, temperature thresholds and
 * self-test and error-log support. DriveFeature pairs each feature kind with support and an
 * optional enabled state.
 */
namespace DiskGuard.Core.Models;

/// <summary>Immutable snapshot of a physical drive as seen by DiskGuard.</summary>
/// <param name="Model">Drive model string from the drive itself.</param>
/// <param name="SerialNumber">Serial number — primary part of the identity key.</param>
/// <param name="Firmware">Firmware / revision string.</param>
/// <param name="Standard">ATA, NVMe, SCSI, or Unknown.</param>
/// <param name="RotationRate">0 = SSD, null = unknown, otherwise RPM.</param>
/// <param name="CapacityBytes">Total capacity reported by the drive.</param>
public sealed record class DriveIdentity
{
    /// <summary>
    /// Strings default to empty rather than null, so callers can read them without null checks.
    /// </summary>
    public string Model { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public string Firmware { get; init; } = "";
    public string Standard { get; init; } = "";
    public int? RotationRate { get; init; }
    public long? CapacityBytes { get; init; }
    public InterfaceLink Link { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two identities with equal features in
    /// separate lists are not equal.
    /// </summary>
    public IReadOnlyList<DriveFeature> Features { get; init; } = Array.Empty<DriveFeature>();
    /// <summary>
    /// These thresholds are in kelvin, while WmiReliabilityCounters reports Celsius, so comparing
    /// the two needs a unit conversion.
    /// </summary>
    public int? WarningTemperatureKelvin { get; init; }
    public int? CriticalTemperatureKelvin { get; init; }
    public bool SupportsSelfTest { get; init; }
    public int? ErrorLogEntryCapacity { get; init; }
}

/// <summary>A single ATA/NVMe/SCSI feature with supported + enabled state.</summary>
/// <param name="Kind">Feature identifier.</param>
/// <param name="Supported">True if the drive advertises support.</param>
/// <param name="Enabled">True if currently enabled. Null when the drive doesn't report.</param>
public sealed record class DriveFeature(FeatureKind Kind, bool Supported, bool? Enabled = null);
