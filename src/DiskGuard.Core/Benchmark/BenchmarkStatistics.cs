/*
 * Turns byte counts, timings and samples into the reported figures, and sizes the space and writes
 * a run needs. Every member is static and stateless, and each meets degenerate input (zero time,
 * no samples, no earlier value) with a fixed result or an exception instead of dividing by zero.
 */
using DiskGuard.Core.Decoding;

namespace DiskGuard.Core.Benchmark;

/// <summary>
/// Pure functions behind the table and the chart, kept free of I/O so the
/// numbers can be checked directly.
/// </summary>
public static class BenchmarkStatistics
{
    /// <summary>
    /// Decimal megabytes per second, based on 10^6 bytes.
    /// </summary>
    public static double MegabytesPerSecond(long bytes, double seconds) =>
        seconds <= 0 ? 0 : bytes / ByteSize.MB / seconds;

    /// <summary>
    /// The Nth percentile of an ascending-sorted span using the nearest-rank
    /// method: the smallest value with at least <paramref name="percentile"/>
    /// percent of the samples at or below it.
    /// </summary>
    public static double Percentile(ReadOnlySpan<long> sorted, double percentile)
    {
        if (sorted.Length == 0)
        {
            return 0;
        }

        // Nearest rank is one-based: for 10 samples the 95th percentile gives ceil(9.5) = 10, the
        // largest sample, and the 50th gives 5.
        int rank = (int)Math.Ceiling(percentile / 100.0 * sorted.Length);
        // The clamp keeps a 0th percentile (rank 0) on the first element and anything above 100 on
        // the last.
        return sorted[Math.Clamp(rank - 1, 0, sorted.Length - 1)];
    }

    /// <summary>
    /// Lower of the two middle runs for an even count, never an average,
    /// because an average is a speed no disk produced.
    /// </summary>
    public static RunMeasurement MedianRun(IReadOnlyList<RunMeasurement> runs)
    {
        if (runs.Count == 0)
        {
            throw new InvalidOperationException("No runs.");
        }

        // Sorting a copy leaves the caller's list untouched; with four runs, index (4 - 1) / 2 = 1
        // picks the second slowest, and with five it picks the third.
        var ordered = runs.OrderBy(r => r.MegabytesPerSecond).ToList();
        return ordered[(ordered.Count - 1) / 2];
    }

    /// <summary>
    /// Upper bound on the bytes a full benchmark writes: the layout plus one
    /// test file's worth per test and run.
    /// </summary>
    public static long MaxBytesWritten(long fileSizeBytes, int runs) =>
        fileSizeBytes * (1 + (long)BenchmarkSpec.All.Count * runs);

    /// <summary>
    /// Free space the benchmark requires before it will start: the test file
    /// plus a fixed gigabyte of headroom.
    /// </summary>
    public static long RequiredFreeBytes(long fileSizeBytes) => fileSizeBytes + 1024L * 1024 * 1024;

    /// <summary>
    /// Change between two runs of the same test as a percentage, or
    /// <c>null</c> when there is no earlier value to compare against.
    /// </summary>
    public static double? ChangePercent(double current, double? previous) =>
        previous is > 0 ? (current - previous.Value) / previous.Value * 100.0 : null;
}
