/*
 * Gives the benchmark vocabulary: which of four access patterns ran, in which direction, and what
 * expectation a result was measured against. It also covers which conditions might explain a low
 * result and why a run stopped. ExpectationBasis picks the reference maximum for a result.
 * PlausibilityCause lists the conditions that can account for a shortfall against that maximum,
 * such as a reduced link, heat, a nearly full SSD, a USB bridge or background load.
 */
namespace DiskGuard.Core.Benchmark;

/// <summary>
/// Types of benchmarks. Shows the "typical use" meaning instead of CDM mode names:
/// Seq1M Q8T1 = sequential throughput, Seq1M Q1T1 = real-world large files,
/// Rnd4K Q32T1 = random access under load, Rnd4K Q1T1 = feel of light work.
/// </summary>
public enum BenchmarkKind
{
	/// <summary>Sequential, 1 MiB blocks, 8 consecutive I/Os.</summary>
	Seq1MQ8T1,
	/// <summary>Sequential, 1 MiB blocks, 1 at a time.</summary>
	Seq1MQ1T1,
	/// <summary>Random, 4 KiB blocks, 32 consecutive I/Os.</summary>
	Rnd4KQ32T1,
	/// <summary>Random, 4 KiB blocks, 1 at a time.</summary>
	Rnd4KQ1T1,
}

/// <summary>Read or write side of a benchmark.</summary>
public enum IoDirection { Read, Write }

/// <summary>Criterion used for expectation comparison (in priority order).</summary>
public enum ExpectationBasis
{
	/// <summary>
	/// No criterion was available, so no expectation comparison applies.
	/// </summary>
	None,
	/// <summary>PCIe link maximum (NVMe, link reduction is observable).</summary>
	PcieLink,
	/// <summary>SATA link maximum (SSD).</summary>
	SataLink,
	/// <summary>Expected magnitude for hard disks (not a manufacturer specification).</summary>
	HardDisk,
	/// <summary>USB-connected SSD (intrinsic modest capability, not a manufacturer specification).</summary>
	UsbSsd,
}

/// <summary>Reason for a plausibility (low measurement) suspicion.</summary>
public enum PlausibilityCause
{
	/// <summary>Link may be lower than the maximum (fewer PCIe lanes, lower SATA speed).</summary>
	ReducedLink,
	/// <summary>Speed dropped due to temperature.</summary>
	ThermalThrottling,
	/// <summary>SSD nearly full (may be slowed by SLC cache exhaustion).</summary>
	NearlyFull,
	/// <summary>SSD sustained speed dropped due to SLC cache exhaustion.</summary>
	SlcCacheExhausted,
	/// <summary>Connected through a USB bridge (protocol conversion cost).</summary>
	UsbAdapter,
	/// <summary>Other processes or background activity.</summary>
	BackgroundActivity,
}

/// <summary>Reason for stopping a benchmark.</summary>
public enum BenchmarkAbortReason
{
	/// <summary>Not aborted.</summary>
	None,
	/// <summary>
	/// Stopped on request before the run finished.
	/// </summary>
	Cancelled,
	/// <summary>Stopped because the temperature reached a critical level.</summary>
	TemperatureCritical,
	/// <summary>
	/// Stopped because an operation failed during measurement.
	/// </summary>
	Error,
}
