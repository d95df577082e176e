/*
 * Grades a single value from normal to critical, in an order that lets taking the maximum pick the
 * worst one.
 */
namespace DiskGuard.Core.Assessment;

/// <summary>
/// Severity of a value. The enum's numeric order is the severity order,
/// so taking the maximum gives the worst severity.
/// </summary>
public enum Severity
{
	/// <summary>Normal.</summary>
	Ok,
	/// <summary>Informational value; not counted as a diagnostic factor.</summary>
	Info,
	Watch,
	Caution,
	Critical,
}
