/*
 * Runs a whole benchmark: checks the options and the free space, creates the test file in the
 * volume root and lays it out with one sequential write pass, then measures every test in both
 * directions for the chosen number of runs, pausing between tests and reading the temperature
 * before each run. A reading at the abort limit, a cancel or an I/O error ends the benchmark with
 * that reason; the test file is deleted in every case.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using DiskGuard.Core.Benchmark;

namespace DiskGuard.Benchmark;

public sealed partial class BenchmarkEngine
{
    /// <summary>The test file, created in the volume root and deleted at the end.</summary>
    private const string TestFileName = "DiskGuard-benchmark.tmp";

    private unsafe BenchmarkOutcome Run(BenchmarkOptions options, IProgress<BenchmarkProgress>? progress, CancellationToken ct)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(options.FileSizeBytes, BenchmarkOptions.MinFileSize, nameof(options.FileSizeBytes));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.FileSizeBytes, BenchmarkOptions.MaxFileSize, nameof(options.FileSizeBytes));
        ArgumentOutOfRangeException.ThrowIfLessThan(options.Runs, 1, nameof(options.Runs));

        // Free space that cannot be read (-1) does not stop the run, as on the benchmark page.
        long required = BenchmarkStatistics.RequiredFreeBytes(options.FileSizeBytes), free = FreeBytes(options.VolumeRoot);
        if (free >= 0 && free < required)
            throw new InsufficientSpaceException(required, free);

        string path = Path.Combine(options.VolumeRoot, TestFileName);
        var results = new List<TestResult>();
        var abort = BenchmarkAbortReason.None;
        int? maxTemperature = null;
        string? error = null;
        // One aligned buffer serves every test, QueueDepth × BlockSize of the largest, filled once.
        int bufferSize = BenchmarkSpec.All.Max(s => s.QueueDepth * s.BlockSize);
        var buffer = (byte*)NativeMemory.AlignedAlloc((nuint)bufferSize, Alignment);
        var data = new Span<byte>(buffer, bufferSize);
        if (options.ZeroData) data.Clear(); else Random.Shared.NextBytes(data);
        IntPtr port = IntPtr.Zero;

        try
        {
            using var handle = NativeIo.CreateFile(path, NativeIo.GenericRead | NativeIo.GenericWrite, 0, IntPtr.Zero,
                NativeIo.CreateAlways, NativeIo.FileFlagNoBuffering | NativeIo.FileFlagOverlapped, IntPtr.Zero);
            if (handle.IsInvalid)
                throw new IOException($"Cannot create {path} (Win32 error {NativeIo.LastError}).");
            port = NativeIo.CreateIoCompletionPort(handle, IntPtr.Zero, 0, 0);
            if (port == IntPtr.Zero)
                throw new IOException($"Cannot create a completion port (Win32 error {NativeIo.LastError}).");
            var io = new IoContext(handle, port, buffer, options.FileSizeBytes);

            // The layout writes the whole file once, sequentially and with no time limit.
            progress?.Report(new BenchmarkProgress(BenchmarkPhase.Preparing, 0));
            io.Measure(BenchmarkSpec.All[0], IoDirection.Write, TimeSpan.MaxValue, options.FileSizeBytes, ct,
                (bytes, _) => progress?.Report(new BenchmarkProgress(BenchmarkPhase.Preparing, (double)bytes / options.FileSizeBytes)));

            int total = BenchmarkSpec.All.Count * 2 * options.Runs, done = 0;
            foreach (var spec in BenchmarkSpec.All)
                foreach (var dir in Enum.GetValues<IoDirection>())
                {
                    if (done > 0) ct.WaitHandle.WaitOne(options.PauseBetweenTests);
                    var runs = new List<RunMeasurement>();
                    for (int run = 1; run <= options.Runs; run++, done++)
                    {
                        int? temperature = options.TemperatureProbe?.Invoke();
                        if (temperature is int t)
                        {
                            maxTemperature = Math.Max(t, maxTemperature ?? t);
                            if (t >= options.AbortTemperatureCelsius)
                                return new BenchmarkOutcome(results, BenchmarkAbortReason.TemperatureCritical, maxTemperature, null);
                        }

                        var state = new BenchmarkProgress(BenchmarkPhase.Test, (double)done / total)
                        {
                            Kind = spec.Kind, Direction = dir, Run = run, Runs = options.Runs, TemperatureCelsius = temperature
                        };
                        progress?.Report(state);
                        long start = Stopwatch.GetTimestamp();
                        // A run is as far along as its time or its bytes, whichever is further.
                        runs.Add(io.Measure(spec, dir, options.MeasureDuration, options.FileSizeBytes, ct, (bytes, mbps) =>
                            progress?.Report(state with
                            {
                                Fraction = (done + Math.Min(1, Math.Max((double)bytes / options.FileSizeBytes,
                                    Stopwatch.GetElapsedTime(start) / options.MeasureDuration))) / total,
                                CurrentMBps = mbps
                            })));
                    }

                    results.Add(new TestResult(spec.Kind, dir, runs));
                }

            // A test-phase report without a test is shown as finishing.
            progress?.Report(new BenchmarkProgress(BenchmarkPhase.Test, 1));
        }
        catch (OperationCanceledException)
        {
            abort = BenchmarkAbortReason.Cancelled;
        }
        catch (IOException ex)
        {
            abort = BenchmarkAbortReason.Error;
            error = ex.Message;
        }
        finally
        {
            if (port != IntPtr.Zero) NativeIo.CloseHandle(port);
            NativeMemory.AlignedFree(buffer);
            if (File.Exists(path)) File.Delete(path);
        }

        return new BenchmarkOutcome(results, abort, maxTemperature, error);
    }
}
