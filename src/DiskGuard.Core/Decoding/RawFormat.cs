/*
 * Picks a fallback display format for a raw value whose meaning is unknown. The formats range from
 * hex through counts and temperatures to size units.
 */
namespace DiskGuard.Core.Decoding;

/// <summary>
/// How to display a raw value (as a fallback when we do not know the meaning). The actual meaning is up to the UI.
/// </summary>
public enum RawFormat
{
	/// <summary>Hexadecimal.</summary>
	Raw,
	/// <summary>Decimal scalar.</summary>
	Count,
	/// <summary>Operation time.</summary>
	Hours,
	/// <summary>
	/// Celsius reading.
	/// </summary>
	Temperature,
	/// <summary>Seagate: a 48-bit value packed from several components.</summary>
	SeagateComposite48,
	/// <summary>
	/// Several 16-bit fields packed into one raw value.
	/// </summary>
	Packed16,
	/// <summary>512-byte LBA count.</summary>
	Lba512,
	/// <summary>Gigabytes.</summary>
	GiB,
	/// <summary>Units of 32 MiB.</summary>
	MiB32,
}
