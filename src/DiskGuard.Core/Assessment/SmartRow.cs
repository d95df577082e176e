/*
 * Holds one attribute row: the measured values, a decoded reading, a graded severity with its
 * reason, and presentation-free text keys. Current, Worst and Threshold are left null when the
 * source gives none. Raw is a 128-bit value, so both the 8 NVMe bytes and the 6 ATA bytes fit
 * without loss.
 */
using DiskGuard.Core.Decoding;

namespace DiskGuard.Core.Assessment;

/// <summary>
/// One row of the SMART attribute table.
///
/// <para>TextKey/TextArgument/Reason are presentation-free: the core picks the meaning
/// and keys and the UI maps them to display text.</para>
/// </summary>
public sealed record SmartRow
{
	/// <summary>Logical name of the row, e.g. "temperature". UI uses this as the key.</summary>
	public required string Id { get; init; }
	/// <summary>
	/// Display position of the row within the table.
	/// </summary>
	public required int SortOrder { get; init; }

	/// <summary>Text meaning key (e.g. "state.ok").</summary>
	public required string TextKey { get; init; }
	/// <summary>The measured number to show alongside TextKey; null when there is none.</summary>
	public string? TextArgument { get; init; }

	/// <summary>Current value (null when there is none).</summary>
	public int? Current { get; init; }
	/// <summary>
	/// Lowest normalized value the drive has recorded; null when absent.
	/// </summary>
	public int? Worst { get; init; }
	/// <summary>
	/// Limit the current value is compared against; BelowThreshold means at or below it.
	/// </summary>
	public int? Threshold { get; init; }
	/// <summary>The attribute's raw value.</summary>
	public UInt128 Raw { get; init; }
	/// <summary>Number of raw bytes appearing in the input (6 for ATA, 8 for NVMe).</summary>
	public int RawByteWidth { get; init; } = 6;
	/// <summary>
	/// Decoded interpretation of the raw value (vendor-specific or unknown when it has no standard layout).
	/// </summary>
	public required DecodedValue Decoded { get; init; }

	/// <summary>
	/// When left unset, Severity is Ok and Reason is None, because these are the first members of
	/// their enums.
	/// </summary>
	public Severity Severity { get; init; }
	public AssessmentReason Reason { get; init; }
	/// <summary>ATA only: the attribute's pre-failure/advisory distinction; null when unknown.</summary>
	public bool? IsPrefailure { get; init; }
}
