/*
 * Records where SMART data was read from, models the NVMe critical-warning byte as flags, and
 * names self-test kinds and results.
 */
namespace DiskGuard.Core.Smart;

/// <summary>Where the SMART data was read from.</summary>
public enum DataSourceKind
{
	NvmeLogPage,
	AtaSmart,
	AtaPassThrough,
	SatOverUsb,
	UsbBridgeVendor,
	WmiFallback,
}

/// <summary>NVMe critical warning bits.</summary>
[Flags]
public enum NvmeCriticalWarning : byte
{
	/// <summary>
	/// Each value is one bit of the NVMe critical-warning byte, so a raw byte can be cast to this
	/// type and tested with HasFlag. Zero means that no warning is set.
	/// </summary>
	None = 0,
	AvailableSpareBelowThreshold = 1,
	TemperatureThreshold = 2,
	ReliabilityDegraded = 4,
	ReadOnlyMode = 8,
	VolatileBackupFailed = 16,
	PersistentMemoryReadOnly = 32,
}

/// <summary>Result of a self-test.</summary>
public enum SelfTestResult
{
	Passed,
	Aborted,
	AbortedByReset,
	AbortedByNamespaceRemoval,
	AbortedByFormat,
	FatalError,
	FailedUnknownSegment,
	FailedSegment,
	AbortedUnknown,
	AbortedSanitize,
	InProgress,
	FailedElectrical,
	FailedServo,
	FailedRead,
	FailedHandling,
	Other,
}
