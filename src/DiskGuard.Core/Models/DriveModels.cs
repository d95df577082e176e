/*
 * Turns raw link numbers and drive properties into display text, a degradation flag and a
 * persistence key. InterfaceLink maps SATA generations 1 to 3 to fixed labels and builds PCIe
 * labels from whichever of generation and lane count are positive. IsDegraded is true when either
 * the generation or the lane count is below its known maximum, so current 3 x4 against maximum 4
 * x4 counts, while a missing maximum never does. PhysicalDrive is filled through init-only
 * properties, and its display properties prefer Identity values over its own fields. HistoryKey is
 * computed from those display values, so whether Identity is present can change the key for the
 * same drive.
 */
using DiskGuard.Core.Smart;

namespace DiskGuard.Core.Models;

/// <summary>One link (SATA or PCIe) and its current/maximum characteristics.</summary>
public sealed record InterfaceLink(
    LinkKind Kind,
    int? CurrentGeneration,
    int? CurrentLanes,
    int? MaxGeneration,
    int? MaxLanes)
{
    /// <summary>SATA speed label from a negotiated SATA link rate (Gb/s).</summary>
    public static string SataLabel(int generation) => generation switch
    {
        1 => "SATA/150",
        2 => "SATA/300",
        3 => "SATA/600",
        _ => "SATA",
    };

    /// <summary>PCIe link label, e.g. <c>PCIe 4.0 x4</c>.</summary>
    public static string PcieLabel(int? generation, int? lanes) =>
        (generation is > 0 ? $"PCIe {generation}.0" : "PCIe")
        + (lanes is > 0 ? $" x{lanes}" : "");

    /// <summary>Human-readable current link, e.g. <c>PCIe 4.0 x4</c> or <c>SATA/600</c>.</summary>
    public string CurrentLabel => Kind != LinkKind.Pcie
        ? (CurrentGeneration.HasValue ? SataLabel(CurrentGeneration.Value) : "—")
        : PcieLabel(CurrentGeneration, CurrentLanes);

    /// <summary>Human-readable maximum link the device supports.</summary>
    public string MaxLabel => Kind != LinkKind.Pcie
        ? (MaxGeneration.HasValue ? SataLabel(MaxGeneration.Value) : "—")
        : PcieLabel(MaxGeneration, MaxLanes);

    /// <summary>
    /// True when the current link runs below a known maximum — narrow or slow (a slot or cable constraint).
    /// Only judged when both the current and maximum values are known; a lower generation or a
    /// narrower lane width both count.
    /// </summary>
    public bool IsDegraded =>
        CurrentGeneration is int cg && MaxGeneration is int mg && cg < mg
        || CurrentLanes is int cl && MaxLanes is int ml && cl < ml;

    /// <summary>
    /// Joins the current and maximum labels. For example, a PCIe link at generation 3 with 2 lanes
    /// and a maximum of generation 4 with 4 lanes gives "PCIe 3.0 x2 | PCIe 4.0 x4", and a non-PCIe
    /// link with no generations gives "— | —".
    /// </summary>
    public override string ToString() => CurrentLabel + " | " + MaxLabel;
}

/// <summary>
/// A physical drive enumerated from Windows, together with its SMART report,
/// volumes, partitions and notices.
/// </summary>
public sealed record PhysicalDrive
{
    /// <summary>
    /// Required members must be set in every object initializer. The other string members have no
    /// default and stay null when omitted, and the Display properties below fall back past those
    /// nulls.
    /// </summary>
    public required int Index { get; init; }            // PhysicalDriveN number
    public required string DevicePath { get; init; }    // \\.\PhysicalDriveN
    public string InstanceId { get; init; }             // PnP instance, e.g. SCSI\…
    public required string Model { get; init; }         // human marketing name
    public string Vendor { get; init; }                 // SCSI vendor ("NVMe" for NVMe) — diagnostic only
    public string Firmware { get; init; }               // firmware/product revision
    public string SerialNumber { get; init; }           // device serial
    public long CapacityBytes { get; init; }
    public BusKind Bus { get; init; }
    public MediaKind Media { get; init; }
    public bool IsRemovable { get; init; }
    public bool? TrimEnabled { get; init; }             // null when not queried
    public bool? WriteCacheEnabled { get; init; }       // null when not queried / unsupported
    /// <summary>
    /// When this is null, or one of its values is null, DisplayModel, DisplaySerial and
    /// DisplayFirmware fall back to Model, SerialNumber and Firmware.
    /// </summary>
    public DriveIdentity Identity { get; init; }        // ATA IDENTIFY strings, when available
    public SmartReport Smart { get; init; }             // live report; may be replaced by enrichment
    /// <summary>
    /// Defaults to an empty array, so DriveLetters enumerates nothing rather than failing when no
    /// volumes were set.
    /// </summary>
    public IReadOnlyList<VolumeInfo> Volumes { get; init; } = Array.Empty<VolumeInfo>();
    public PartitionStyle? PartitionStyle { get; init; }
    public IReadOnlyList<PartitionInfo> Partitions { get; init; } = Array.Empty<PartitionInfo>();

    /// <summary>The stable key under which this drive's state is persisted (model, serial and capacity).</summary>
    public string HistoryKey => DriveKey.Compute(DisplayModel, DisplaySerial, CapacityBytes);

    /// <summary>
    /// Caveats about this drive that individual reads can't see. See
    /// <see cref="DriveNoticeKind"/>. Empty when there's nothing to caveat beyond the SMART report.
    /// </summary>
    public IReadOnlyList<DriveNotice> Notices { get; init; } = Array.Empty<DriveNotice>();

    /// <summary>
    /// Flattens the letters of every volume, drops duplicates and sorts them with the default
    /// string order. For example, volumes holding D and C, D yield C then D.
    /// </summary>
    public IEnumerable<string> DriveLetters =>
        Volumes.SelectMany(v => v.DriveLetters).Distinct().Order();

    /// <summary>
    /// Virtual/bus-virtual device that is typically SMART-blind or expected to lie about health.
    /// We don't try to read SMART for these.
    ///
    /// RAID / Storage Spaces / tiered virtualization members can report SMART for the first
    /// member or surface a rotating "virtual" health value — useless either way.
    ///
    /// Other buses pass through to the SMART path: better to attempt and surface whatever comes
    /// back than to silently skip devices that may work.
    /// </summary>
    public bool IsRaidOrVirtual => Bus is BusKind.Raid or BusKind.StorageSpaces
        or BusKind.Virtual;

    /// <summary>
    /// Firmware revision for display. Prefers <see cref="Identity"/>.Firmware
    /// and falls back to <see cref="Firmware"/>, else an empty string.
    /// </summary>
    public string DisplayFirmware =>
        Identity?.Firmware ?? Firmware ?? "";

    /// <summary>
    /// Device serial for display. Prefers a non-empty ATA IDENTIFY serial, falls back to
    /// <see cref="SerialNumber"/>, else an empty string.
    /// </summary>
    public string DisplaySerial =>
        Identity?.SerialNumber is { Length: > 0 } serial ? serial : SerialNumber ?? "";

    /// <summary>
    /// Display model. Prefer dedicated ATA IDENTIFY model when available.
    /// </summary>
    public string DisplayModel =>
        Identity?.Model ?? Model;
}

/// <summary>
/// Detail is optional and defaults to null, so a notice can carry only its kind.
/// </summary>
public sealed record DriveNotice(DriveNoticeKind Kind, string Detail = null);
