using System.Collections.Generic;

namespace DiskGuard.Core.Decoding;

/// <summary>How a raw 48-bit value was interpreted.</summary>
public enum DecodedKind
{
    /// <summary>One general counter.</summary>
    Count,

    /// <summary>Power-on hours.</summary>
    Hours,

    /// <summary>Power-on minutes.</summary>
    Minutes,

    /// <summary>A 0-100 percentage, possibly logical rather than normalized.</summary>
    Percent,

    /// <summary>A byte count — LBAs, GiB, or a MiB product already converted.</summary>
    Bytes,

    /// <summary>A temperature: current, lifetime minimum, lifetime maximum.</summary>
    Temperature,

    /// <summary>An upper count with an independent lower count in its low 32 bits.</summary>
    Composite,

    /// <summary>Three packed 16-bit fields.</summary>
    Packed16,

    /// <summary>Status or feature bits rather than a count.</summary>
    Flags,

    /// <summary>No recognized layout — report as opaque.</summary>
    VendorSpecific,
}

/// <summary>Why a decoded value may be displayed with qualification.</summary>
public enum DecodeNote
{
    /// <summary>Nothing notable — display as-is.</summary>
    None,

    /// <summary>Hours counter with nonzero high bits, shown narrow but possibly misleading.</summary>
    HourTruncated = 4,

    /// <summary>The result is not a count at all — a flag, or bytes of unverified age.</summary>
    NotACount,

    /// <summary>The value could not be tied to a trusted unit.</summary>
    UnverifiedUnit,

    /// <summary>The format was inferred from attribute identity alone.</summary>
    InferredFromId,

    /// <summary>Value and raw resolve to contradictory readings from one device.</summary>
    InternallyInconsistent,

    /// <summary>Decoded from an upper-count/lower-count layout.</summary>
    AlternativeLayout,

    /// <summary>Correct for this specific drive only, by verified payload.</summary>
    PayloadSpecific,

    /// <summary>Packed sub-fields, decomposed after proof of a zero tail.</summary>
    Packed16Fields,

    /// <summary>A counter selected by position rather than by identity, after device verification.</summary>
    PositionResolved,

    /// <summary>Internally consistent but the wrong semantics or a stale driver table.</summary>
    NotAuthoritative,

    /// <summary>Vendor-specific encoding of unknown age — cost family, not volume.</summary>
    CostOnly,

    /// <summary>The global attribute contract conflicts — payload is what counts.</summary>
    LayoutConflict,

    /// <summary>A second sparse counter understates true or aggregate media activity.</summary>
    PartialMediaActivity,

    /// <summary>Known to describe a subsystem the drive may not physically have.</summary>
    OutOfScopeSubsystem,

    /// <summary>The scan itself degraded — endurance figures are non-authoritative.</summary>
    AcquisitionDegraded,

    /// <summary>Seagate composite layout: an error count in the high word, an operation count in the low word.</summary>
    SeagateComposite,

    /// <summary>No recognized layout — the raw value is opaque.</summary>
    VendorSpecific,
}

/// <summary>
/// A decoded raw SMART value. <see cref="Number"/> carries every count-like kind without truncation;
/// the temperature, composite, and packed kinds populate their own fields.
/// </summary>
public sealed record DecodedValue
{
    /// <summary>How the raw bytes were interpreted.</summary>
    public required DecodedKind Kind { get; init; }

    /// <summary>The count-like value; zero for temperature values.</summary>
    public UInt128 Number { get; init; }

    /// <summary>The byte value for <see cref="DecodedKind.Bytes"/>; zero otherwise.</summary>
    public UInt128 Bytes { get; init; }

    /// <summary>Current temperature in °C.</summary>
    public int? TemperatureCelsius { get; init; }

    /// <summary>Lifetime minimum temperature in °C.</summary>
    public int? TemperatureMinCelsius { get; init; }

    /// <summary>Lifetime maximum temperature in °C.</summary>
    public int? TemperatureMaxCelsius { get; init; }

    /// <summary>The error count share of a composite value.</summary>
    public ulong? ErrorCount { get; init; }

    /// <summary>The operation count share of a composite value.</summary>
    public ulong? OperationCount { get; init; }

    /// <summary>The three packed fields of a value of <see cref="DecodedKind.Packed16"/>.</summary>
    public IReadOnlyList<ushort>? Fields { get; init; }

    /// <summary>The qualifier attached to the value.</summary>
    public DecodeNote Note { get; init; } = DecodeNote.None;

    /// <summary>
    /// The value's principal count: the error share for composites; the first field for packed
    /// layouts; the byte count for byte values; the current reading, clamped at zero, for
    /// temperatures; and the primary count otherwise.
    /// </summary>
    public UInt128 SignificantCount => Kind switch
    {
        DecodedKind.Composite => ErrorCount ?? 0,
        DecodedKind.Packed16 => Fields is { Count: > 0 } f ? f[0] : UInt128.Zero,
        DecodedKind.Bytes => Bytes,
        DecodedKind.Temperature => (uint)Math.Max(0, TemperatureCelsius ?? 0),
        _ => Number,
    };

    /// <summary>A count of units, items, or events.</summary>
    public static DecodedValue CountOf(UInt128 value) => new() { Kind = DecodedKind.Count, Number = value };

    /// <summary>A duration in hours.</summary>
    public static DecodedValue HoursOf(UInt128 value) => new() { Kind = DecodedKind.Hours, Number = value };

    /// <summary>A duration in minutes.</summary>
    public static DecodedValue MinutesOf(UInt128 value) => new() { Kind = DecodedKind.Minutes, Number = value };

    /// <summary>A 0-100 percentage; negatives clamp to zero.</summary>
    public static DecodedValue PercentOf(int value) => new() { Kind = DecodedKind.Percent, Number = (uint)Math.Max(0, value) };

    /// <summary>A byte count.</summary>
    public static DecodedValue BytesOf(UInt128 bytes) => new() { Kind = DecodedKind.Bytes, Bytes = bytes };

    /// <summary>A decoded temperature, current plus optional lifetime min/max.</summary>
    public static DecodedValue TemperatureOf(int celsius, int? min = null, int? max = null) => new()
    {
        Kind = DecodedKind.Temperature,
        TemperatureCelsius = celsius,
        TemperatureMinCelsius = min,
        TemperatureMaxCelsius = max,
    };
}
