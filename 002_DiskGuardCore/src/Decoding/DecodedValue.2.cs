/*
 * Names what a decoded raw value measures, and adds notes that qualify how far its unit or layout
 * can be trusted.
 */
namespace DiskGuard.Core.Decoding;

/// <summary>
/// Kind of value that a decoded SMART attribute raw value represents.
/// </summary>
public enum DecodedKind
{
	Count,
	Hours,
	Minutes,
	/// <summary>Celsius.</summary>
	Temperature,
	Bytes,
	/// <summary>
	/// Several independent components packed into one raw value.
	/// </summary>
	Composite,
	Packed16,
	Percent,
	Flags,
	/// <summary>Vendor-specific value without a standard layout.</summary>
	VendorSpecific,
}

/// <summary>
/// Qualifier attached to a decoded value that tells how reliable its interpretation is.
/// </summary>
public enum DecodeNote
{
	None,
	/// <summary>Vendor-defined attribute. The unit may be a guess.</summary>
	VendorSpecific,
	/// <summary>Seagate: the value packs several independent components.</summary>
	SeagateComposite,
	/// <summary>One raw field packed into multiple 16-bit fields.</summary>
	Packed16Fields,
	/// <summary>
	/// Only the lower raw bytes hold the value; the upper bytes are vendor-defined.
	/// </summary>
	UpperBytesVendorSpecific,
	/// <summary>The unit could not be determined.</summary>
	UnitUnknown,
}
