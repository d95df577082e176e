/*
 * Kinds of alert raised when health worsens, new errors appear or the temperature runs high.
 */
namespace DiskGuard.Core.Health;

/// <summary>Kind of alert.</summary>
public enum AlertKind
{
	StatusWorsened,
	NewErrors,
	TemperatureHigh,
}
