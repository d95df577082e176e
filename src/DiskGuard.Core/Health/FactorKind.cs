/*
 * Names every factor that can affect a health assessment, so each finding can be explained on its
 * own. The factors run from missing data through NVMe critical-warning bits, spare, wear and error
 * counts to temperature.
 */
namespace DiskGuard.Core.Health;

/// <summary>Kind of factor contributing to a health assessment.</summary>
public enum FactorKind
{
	NoSmartData,
	LimitedData,
	/// <summary>
	/// One kind per NVMe critical-warning bit, in the same order as the bits.
	/// </summary>
	CriticalWarningSpare,
	CriticalWarningTemperature,
	CriticalWarningReliability,
	CriticalWarningReadOnly,
	CriticalWarningVolatileBackup,
	CriticalWarningPersistentMemory,
	SpareBelowThreshold,
	SpareLow,
	Wear,
	WearExhausted,
	MediaErrors,
	UnsafeShutdowns,
	ErrorLogEntries,
	TimeAboveWarningTemperature,
	TimeAboveCriticalTemperature,
	AttributeBelowThreshold,
	ReallocatedSectors,
	PendingSectors,
	UncorrectableSectors,
	ReportedUncorrectable,
	SpinRetries,
	EndToEndErrors,
	CrcErrors,
	LoadCycles,
	TemperatureElevated,
	TemperatureHigh,
	TemperatureCritical,
	TemperatureRising,
	NewErrors,
}
