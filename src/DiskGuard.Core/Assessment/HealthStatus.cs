/*
 * Gives the drive's overall health as the worst severity among its rows, or Unknown when there are
 * no rows.
 */
namespace DiskGuard.Core.Assessment;

/// <summary>Overall health: the worst severity among the rows.</summary>
public enum HealthStatus
{
	/// <summary>No rows at all (SMART unsupported or all attributes unknown).</summary>
	Unknown = -1,
	Good = 0,
	Watch = 1,
	Caution = 2,
	Critical = 3,
}
