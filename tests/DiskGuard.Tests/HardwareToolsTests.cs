/*
 * Tests of the Tools page's drive jobs on the simulated machine: self-tests started, followed to
 * the log and aborted over each command path, the note that names each refusing transport, the
 * surface scan of a drive with an unreadable and a slow region, a cancelled scan, a process
 * without elevation, and the live I/O counters.
 */
using DiskGuard.Core.Smart;
using DiskGuard.Hardware;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DiskGuard.Tests;

[Collection(SimulatedMachineCollection.Name)]
public sealed class HardwareToolsTests : IDisposable
{
    private readonly TestMachine _machine = new();
    private readonly SelfTestService _selfTests = new(NullLogger<SelfTestService>.Instance);

    public void Dispose() => _machine.Dispose();

    private sealed class DirectProgress<T>(Action<T> onReport) : IProgress<T>
    {
        public void Report(T value) => onReport(value);
    }

    // The enclosure drive (JMicron bridge): 40 GB, a 64 KiB unreadable region and a 16 MiB slow one.
    private const int ScanDisk = 6;
    private const long Capacity = 40007761920, BadOffset = 12884967424, SlowOffset = 21474836480, SlowLength = 16777216;

    private static int CellOf(long offset, int cells) => (int)(offset / (Capacity / cells));

    [Theory]
    [InlineData(0)] // NVMe Device Self-test through the protocol command
    [InlineData(1)] // SMART EXECUTE OFF-LINE IMMEDIATE through the SMART IOCTLs
    [InlineData(2)] // ... through ATA pass-through, the driver refusing the SMART IOCTLs
    [InlineData(3)] // ... through SAT over USB
    public void ShortTestRunsAndEndsInTheLog(int disk)
    {
        _machine.Disk(disk)["shortTestSeconds"] = 1;
        _machine.Save();
        int logged = _selfTests.Read(disk).Log.Count;

        Assert.True(_selfTests.Start(disk, SelfTestAction.Short).Ok);
        SelfTestState running = _selfTests.Read(disk);
        Assert.True(running is { Supported: true, Running: true, PercentComplete: >= 0 and < 100 }, running.ToString());

        SelfTestState done = running;
        for (int i = 0; i < 30 && done.Running; i++)
        {
            Thread.Sleep(100);
            done = _selfTests.Read(disk);
        }
        Assert.False(done.Running);
        Assert.Null(done.PercentComplete);
        Assert.Equal(logged + 1, done.Log.Count);
        Assert.Equal((SelfTestKind.Short, SelfTestResult.Passed), (done.Log[0].Kind, done.Log[0].Result));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void AbortEndsTheRunningTestAsAborted(int disk)
    {
        Assert.True(_selfTests.Start(disk, SelfTestAction.Extended).Ok);
        Assert.True(_selfTests.Read(disk).Running);

        Assert.True(_selfTests.Start(disk, SelfTestAction.Abort).Ok);

        SelfTestState state = _selfTests.Read(disk);
        Assert.False(state.Running);
        Assert.Equal((SelfTestKind.Extended, SelfTestResult.Aborted), (state.Log[0].Kind, state.Log[0].Result));
    }

    [Fact]
    public void RefusedStartNamesEveryTransportTried()
    {
        // The SAS drive answers neither SMART IOCTLs nor ATA pass-through; the Realtek bridge knows no SAT.
        Assert.Equal((false, "SMART_RCV_DRIVE_DATA: 1; IOCTL_ATA_PASS_THROUGH: 1"), _selfTests.Start(7, SelfTestAction.Short));
        Assert.Equal((false, "SAT ATA PASS-THROUGH (16): 1117; SAT ATA PASS-THROUGH (12): 1117"),
            _selfTests.Start(4, SelfTestAction.Short));
        SelfTestState state = _selfTests.Read(7);
        Assert.Equal((false, "No self-test access through this connection."), (state.Supported, state.Error));
    }

    [Fact]
    public async Task WithoutElevationSelfTestsAndScanSayWhy()
    {
        _machine.Root["elevated"] = false;
        _machine.Save();

        (bool ok, string note) = _selfTests.Start(1, SelfTestAction.Short);
        Assert.False(ok);
        Assert.Contains("administrator", note);
        Assert.False(_selfTests.Read(1).Supported);

        var map = new SurfaceMap(100);
        SurfaceScanResult result = await new SurfaceScanner().RunAsync(ScanDisk, map, null, CancellationToken.None);
        Assert.False(result.Completed || result.Cancelled);
        Assert.Contains("administrator", result.Error);
        Assert.Equal(100, map.CountOf(SurfaceCell.Unread));
    }

    [Fact]
    public async Task ScanShowsTheBadAndTheSlowRegion()
    {
        var map = new SurfaceMap(2400);
        var reports = new List<SurfaceScanProgress>();

        SurfaceScanResult result = await new SurfaceScanner().RunAsync(ScanDisk, map, new DirectProgress<SurfaceScanProgress>(reports.Add),
            CancellationToken.None);

        Assert.True(result is { Completed: true, Cancelled: false, Error: null }, result.ToString());
        Assert.Equal(0, map.CountOf(SurfaceCell.Unread));
        Assert.Equal(SurfaceCell.Error, map[CellOf(BadOffset, map.Count)]);
        Assert.Equal(1, map.CountOf(SurfaceCell.Error));
        Assert.Equal(1, result.ErrorBlocks);
        // The slow region spans the end of one cell and the start of the next.
        Assert.InRange(map[CellOf(SlowOffset, map.Count)], SurfaceCell.Slow, SurfaceCell.VerySlow);
        Assert.InRange(map[CellOf(SlowOffset + SlowLength - 1, map.Count)], SurfaceCell.Slow, SurfaceCell.VerySlow);
        Assert.Equal(map.CountOf(SurfaceCell.Slow) + map.CountOf(SurfaceCell.VerySlow), result.SlowBlocks);
        // Everything but the unread part of the failed cell was read.
        Assert.InRange(result.BytesRead, Capacity - Capacity / map.Count, Capacity - 65536);

        Assert.Equal(map.Count, reports.Count);
        Assert.Equal(1.0, reports[^1].Fraction);
        Assert.Equal((result.ErrorBlocks, result.SlowBlocks), (reports[^1].ErrorBlocks, reports[^1].SlowBlocks));
    }

    [Fact]
    public async Task CancelledScanStopsAndSaysHowFarItGot()
    {
        using var cancel = new CancellationTokenSource();
        var map = new SurfaceMap(400);
        var progress = new DirectProgress<SurfaceScanProgress>(p =>
        {
            if (p.Fraction >= 0.25) cancel.Cancel();
        });
        (ulong read, _) = DiskActivity.Query(ScanDisk)!.Value;

        SurfaceScanResult result = await new SurfaceScanner().RunAsync(ScanDisk, map, progress, cancel.Token);

        Assert.True(result is { Completed: false, Cancelled: true, Error: null }, result.ToString());
        Assert.Equal(100, map.Count - map.CountOf(SurfaceCell.Unread));
        Assert.Equal(Capacity / 4, result.BytesRead); // a whole number of 4 KiB units
        // The drive's own counters saw exactly those reads.
        Assert.Equal(read + (ulong)result.BytesRead, DiskActivity.Query(ScanDisk)!.Value.BytesRead);
    }

    [Fact]
    public void ActivityCountersGrowWithTheDrivesTraffic()
    {
        // Disk 0 starts at its logged totals and reads 4 MiB/s and writes 1 MiB/s in the background.
        (ulong read, ulong written) = DiskActivity.Query(0)!.Value;
        Assert.True(read >= 23103209472000 && written >= 19847901184000);

        Thread.Sleep(300);

        (ulong readLater, ulong writtenLater) = DiskActivity.Query(0)!.Value;
        Assert.True(readLater > read && writtenLater > written);
        Assert.Null(DiskActivity.Query(42));
    }
}
