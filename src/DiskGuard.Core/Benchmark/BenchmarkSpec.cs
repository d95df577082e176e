/*
 * The four access patterns of a benchmark with their block size, queue depth and order, the phase
 * a run is in, and the measured figures of one run and of one test.
 */
using System.Text.Json.Serialization;

namespace DiskGuard.Core.Benchmark;

/// <summary>One access pattern: block size, queue depth and whether offsets are random.</summary>
public sealed record BenchmarkSpec(BenchmarkKind Kind, string Label, int BlockSize, int QueueDepth, bool Random)
{
    /// <summary>Every test, in the order the benchmark runs and shows them.</summary>
    public static IReadOnlyList<BenchmarkSpec> All { get; } =
    [
        new(BenchmarkKind.Seq1MQ8T1, "SEQ1M Q8T1", 1024 * 1024, 8, false),
        new(BenchmarkKind.Seq1MQ1T1, "SEQ1M Q1T1", 1024 * 1024, 1, false),
        new(BenchmarkKind.Rnd4KQ32T1, "RND4K Q32T1", 4096, 32, true),
        new(BenchmarkKind.Rnd4KQ1T1, "RND4K Q1T1", 4096, 1, true),
    ];

    public static BenchmarkSpec Of(BenchmarkKind kind) => All.First(s => s.Kind == kind);
}

/// <summary>Where a running benchmark stands.</summary>
public enum BenchmarkPhase
{
    /// <summary>The test file is created and laid out.</summary>
    Preparing,
    /// <summary>A test is being measured.</summary>
    Test,
}

/// <summary>The figures of one measured run; latencies in microseconds.</summary>
public sealed record RunMeasurement(
    double MegabytesPerSecond,
    double Iops,
    double AverageLatencyMicroseconds,
    double P99LatencyMicroseconds,
    long Bytes,
    double Seconds)
{
    /// <summary>Average speed over the first and the last quarter of the run, when it was long enough.</summary>
    public double? FirstQuarterMBps { get; init; }
    public double? LastQuarterMBps { get; init; }
}

/// <summary>All runs of one test in one direction.</summary>
public sealed record TestResult(BenchmarkKind Kind, IoDirection Direction, IReadOnlyList<RunMeasurement> Runs)
{
    /// <summary>The median run (the lower middle one for an even count).</summary>
    [JsonIgnore]
    public RunMeasurement Median => BenchmarkStatistics.MedianRun(Runs);
}
