namespace DiskGuard.Core.Database;

/// <summary>
/// Role of an ATA SMART attribute across all vendors. Result of mapping a known vendor-specific attribute.
/// </summary>
public enum AttributeRole
{
	/// <summary>Unknown.</summary>
	None,
	/// <summary>Power-on hours.</summary>
	PowerOnHours,
	/// <summary>Power cycles.</summary>
	PowerCycles,
	/// <summary>Temperature (celsius).</summary>
	Temperature,
	/// <summary>Secondary temperature.</summary>
	TemperatureSecondary,
	/// <summary>Host write count.</summary>
	HostWrites,
	/// <summary>Host read count.</summary>
	HostReads,
	/// <summary>Life-remaining/consumption percentage.</summary>
	Life,
}
