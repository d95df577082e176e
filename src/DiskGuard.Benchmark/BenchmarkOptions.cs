/*
 * Defines the inputs and reports of a volume benchmark. BenchmarkOptions carries the target
 * volume, file size, run count and timing; BenchmarkProgress carries the phase and live readings
 * to the caller; BenchmarkOutcome holds the final results; InsufficientSpaceException reports too
 * little free space. The two records with explicit constructors and Deconstruct methods match
 * positional-record syntax while also having init-only, defaulted properties.
 */
using DiskGuard.Core.Benchmark;

namespace DiskGuard.Benchmark;

public sealed record BenchmarkOptions
{
    /// <summary>
    /// These are the bounds for the test file size, 256 MiB and 8 GiB; the L suffix keeps 8 GiB
    /// from overflowing int.
    /// </summary>
    public const long MinFileSize = 256L * 1024 * 1024;
    public const long MaxFileSize = 8L * 1024 * 1024 * 1024;

    /// <summary>
    /// Values are stored as given, and nothing here checks them against MinFileSize or MaxFileSize.
    /// </summary>
    public BenchmarkOptions(string VolumeRoot, long FileSizeBytes, int Runs, bool ZeroData)
    {
        this.VolumeRoot = VolumeRoot;
        this.FileSizeBytes = FileSizeBytes;
        this.Runs = Runs;
        this.ZeroData = ZeroData;
    }

    /// <summary>Root directory of the volume the benchmark file is created in.</summary>
    public string VolumeRoot { get; init; }

    /// <summary>Size of the test file.</summary>
    public long FileSizeBytes { get; init; }

    /// <summary>Number of repetitions per test.</summary>
    public int Runs { get; init; }

    public bool ZeroData { get; init; }

    /// <summary>Time each measured run lasts.</summary>
    public TimeSpan MeasureDuration { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Pause between tests.</summary>
    public TimeSpan PauseBetweenTests { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Source for temperature readings shown during the benchmark.</summary>
    public Func<int?>? TemperatureProbe { get; init; }

    /// <summary>Temperature at which the benchmark is aborted; no limit when absent.</summary>
    public int? AbortTemperatureCelsius { get; init; }

    /// <summary>
    /// Deconstruct yields only the four constructor values, so positional patterns ignore the
    /// init-only settings.
    /// </summary>
    public void Deconstruct(out string VolumeRoot, out long FileSizeBytes, out int Runs, out bool ZeroData)
    {
        VolumeRoot = this.VolumeRoot;
        FileSizeBytes = this.FileSizeBytes;
        Runs = this.Runs;
        ZeroData = this.ZeroData;
    }
}

/// <summary>Position of the benchmark within the whole run.</summary>
public sealed record BenchmarkProgress
{
    public BenchmarkProgress(BenchmarkPhase Phase, double Fraction)
    {
        this.Phase = Phase;
        this.Fraction = Fraction;
    }

    public BenchmarkPhase Phase { get; init; }

    /// <summary>0 to 1 through the current phase.</summary>
    public double Fraction { get; init; }

    public BenchmarkKind? Kind { get; init; }
    public IoDirection? Direction { get; init; }
    public int Run { get; init; }
    public int Runs { get; init; }

    /// <summary>Throughput measured so far.</summary>
    public double? CurrentMBps { get; init; }

    public int? TemperatureCelsius { get; init; }

    /// <summary>
    /// Deconstructs only Phase and Fraction; the other properties are set through object
    /// initializers.
    /// </summary>
    public void Deconstruct(out BenchmarkPhase Phase, out double Fraction)
    {
        Phase = this.Phase;
        Fraction = this.Fraction;
    }
}

/// <summary>Result of a benchmark for a volume.</summary>
public sealed record BenchmarkOutcome(
    IReadOnlyList<TestResult> Results,
    BenchmarkAbortReason Abort,
    int? MaxTemperatureCelsius,
    string? Error);

/// <summary>The volume does not have enough free space for the benchmark file.</summary>
public sealed class InsufficientSpaceException : IOException
{
    public InsufficientSpaceException(long required, long available)
        : base($"Not enough free space: {required} bytes required, {available} available.")
    {
        Required = required;
        Available = available;
    }

    public long Required { get; }
    public long Available { get; }
}
