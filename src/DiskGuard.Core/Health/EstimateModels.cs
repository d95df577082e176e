/*
 * Rates how reliable an estimate is and whether it came from recorded history or from power-on
 * hours.
 */
namespace DiskGuard.Core.Health;

/// <summary>Confidence of an estimate.</summary>
public enum Confidence
{
	Low,
	Medium,
	High,
}

/// <summary>Basis of an estimate.</summary>
public enum EstimateBasis
{
	History,
	PowerOnHours,
}
