/*
 * Lists the reasons that explain why a SMART row got its severity, so the interface can show a
 * cause and not only a level. Each row carries one of these values next to its Severity. The
 * temperature members grade elevated, high and critical readings. The time-above members stand for
 * minutes spent over the NVMe warning and critical thresholds.
 */
namespace DiskGuard.Core.Assessment;

/// <summary>
/// Structured reason behind a row's <see cref="Severity"/>.
/// </summary>
public enum AssessmentReason
{
	/// <summary>
	/// No specific reason; the severity needs no explanation.
	/// </summary>
	None,
	/// <summary>Value is at or below its threshold.</summary>
	BelowThreshold,
	/// <summary>A count is above zero.</summary>
	CountAboveZero,
	/// <summary>Suspected cable or adapter error.</summary>
	CableOrAdapter,
	/// <summary>Temperature currently high.</summary>
	TemperatureElevated,
	/// <summary>Temperature at high level.</summary>
	TemperatureHigh,
	/// <summary>Exceeded critical limit.</summary>
	TemperatureCritical,
	/// <summary>NVMe critical warning non-zero.</summary>
	CriticalWarningSet,
	/// <summary>Available spare is at or below threshold.</summary>
	SpareBelowThreshold,
	/// <summary>Remaining-life percentage is low (100 = healthy).</summary>
	LifeLow,
	/// <summary>Remaining life is 0%; wear limit exceeded.</summary>
	LifeExhausted,
	/// <summary>Commonly observed even on healthy drives (load cycles, etc.).</summary>
	UsuallyHarmless,
	/// <summary>Cumulative time above warning temperature (NVMe Sensor 1, minutes).</summary>
	TimeAboveWarningTemperature,
	/// <summary>Cumulative time above critical temperature (NVMe Sensor 2, minutes).</summary>
	TimeAboveCriticalTemperature,
}
