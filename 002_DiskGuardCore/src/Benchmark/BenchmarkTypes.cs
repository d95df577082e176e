/*
 * Enums that name a result's test and direction and record how a run ended. A result is looked up
 * by its kind and direction pair, and an abort reason of None means a completed run.
 */
namespace DiskGuard.Core.Benchmark;

/// <summary>The test a result was measured under.</summary>
public enum BenchmarkKind
{
    /// <summary>Sequential 1 MiB transfers at queue depth eight on one thread.</summary>
    Seq1MQ8T1,

    /// <summary>MB/s over the whole run, at a stated queue depth.</summary>
    Throughput,

    /// <summary>Per-I/O latency at queue depth one, in microseconds.</summary>
    Latency,
}

/// <summary>The direction every result is reported under.</summary>
public enum IoDirection
{
    /// <summary>
    /// The plausibility check looks up Read for the sequential test and Write for its cache test.
    /// </summary>
    Read,
    Write,
    Mixed,
}

/// <summary>Why a benchmark ended.</summary>
public enum BenchmarkAbortReason
{
    /// <summary>The benchmark ran to completion and wrap-up.</summary>
    None,

    /// <summary>The user requested a stop.</summary>
    UserStopped,

    /// <summary>A hard length limit was reached.</summary>
    LengthLimitReached,

    /// <summary>A watchdog deadline passed before the activity signalled completion.</summary>
    Timeout,
}
