/*
 * Runs the benchmark engine on a test file in a temporary folder: a full run with short timings,
 * too little free space, a cancel and a temperature at the abort limit. Each run must leave the
 * folder empty.
 */
using DiskGuard.Benchmark;
using DiskGuard.Core.Benchmark;
using Xunit;

namespace DiskGuard.Tests;

public sealed class BenchmarkEngineTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("diskguard-bench").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>The smallest file size, short runs and no pause keep a run to a second or two.</summary>
    private BenchmarkOptions Options(string? root = null) =>
        new(root ?? _folder, BenchmarkOptions.MinFileSize, 1, false)
        {
            MeasureDuration = TimeSpan.FromMilliseconds(100),
            PauseBetweenTests = TimeSpan.Zero
        };

    /// <summary>Reports on the engine's own thread, so a test can act on a report at once.</summary>
    private sealed class DirectProgress(Action<BenchmarkProgress> onReport) : IProgress<BenchmarkProgress>
    {
        public void Report(BenchmarkProgress value) => onReport(value);
    }

    [Fact]
    public async Task Run_MeasuresEveryTestInBothDirectionsAndDeletesTheFile()
    {
        var reports = new List<BenchmarkProgress>();
        int probes = 0;
        // Falling readings: the first one is the highest the outcome must keep.
        var options = Options() with { TemperatureProbe = () => 50 - probes++, AbortTemperatureCelsius = 75 };

        var outcome = await new BenchmarkEngine().RunAsync(options, new DirectProgress(reports.Add), CancellationToken.None);

        Assert.Equal(BenchmarkAbortReason.None, outcome.Abort);
        Assert.Null(outcome.Error);
        Assert.Equal(50, outcome.MaxTemperatureCelsius);
        foreach (var spec in BenchmarkSpec.All)
            foreach (var direction in Enum.GetValues<IoDirection>())
            {
                var result = Assert.Single(outcome.Results, r => r.Kind == spec.Kind && r.Direction == direction);
                Assert.True(Assert.Single(result.Runs).MegabytesPerSecond > 0, $"{spec.Label} {direction}");
                Assert.Contains(reports, p => p.Phase == BenchmarkPhase.Test && p.Kind == spec.Kind && p.Direction == direction);
            }
        Assert.Contains(reports, p => p.Phase == BenchmarkPhase.Preparing);
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task Run_WithTooLittleFreeSpace_ThrowsWithRequiredAndAvailable()
    {
        // /proc is a file system with no blocks at all, so nothing is free on it.
        var ex = await Assert.ThrowsAsync<InsufficientSpaceException>(
            () => new BenchmarkEngine().RunAsync(Options("/proc"), null, CancellationToken.None));

        Assert.Equal(BenchmarkStatistics.RequiredFreeBytes(BenchmarkOptions.MinFileSize), ex.Required);
        Assert.Equal(0, ex.Available);
    }

    [Fact]
    public async Task Run_CancelledDuringTheTests_EndsCancelledAndDeletesTheFile()
    {
        using var cts = new CancellationTokenSource();
        var progress = new DirectProgress(p => { if (p.Phase == BenchmarkPhase.Test) cts.Cancel(); });

        var outcome = await new BenchmarkEngine().RunAsync(Options(), progress, cts.Token);

        Assert.Equal(BenchmarkAbortReason.Cancelled, outcome.Abort);
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task Run_AtTheAbortTemperature_StopsWithTemperatureCritical()
    {
        var options = Options() with { TemperatureProbe = () => 75, AbortTemperatureCelsius = 75 };

        var outcome = await new BenchmarkEngine().RunAsync(options, null, CancellationToken.None);

        Assert.Equal(BenchmarkAbortReason.TemperatureCritical, outcome.Abort);
        Assert.Equal(75, outcome.MaxTemperatureCelsius);
        Assert.Empty(outcome.Results);
        Assert.Empty(Directory.GetFiles(_folder));
    }
}
