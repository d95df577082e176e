/*
 * The benchmark figures Core computes, the plausibility check of a sequential read, and the JSON
 * form the history keeps benchmark records in.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DiskGuard.Core.Benchmark;
using DiskGuard.Core.Models;
using Xunit;
using static DiskGuard.Tests.CoreTestData;

namespace DiskGuard.Tests;

public class CoreBenchmarkTests
{
    /// <summary>
    /// Only the first argument is what the tests read back as MegabytesPerSecond; the second scales
    /// with it (400 gives 400000) and the rest stay fixed. FirstQuarterMBps and LastQuarterMBps
    /// stay null unless passed, which models a run without per-quarter figures.
    /// </summary>
    private static RunMeasurement Run(double mbps, double? first = null, double? last = null) =>
        new(mbps, mbps * 1000, 10, 20, 1_000_000, 1) { FirstQuarterMBps = first, LastQuarterMBps = last };

    /// <summary>
    /// Results keep the order they are passed in; calling it with no arguments gives a record with
    /// no results, which the yardstick test uses for the no-data case.
    /// </summary>
    private static BenchmarkRecord Record(params TestResult[] results) => new()
    {
        DriveKey = "k", Model = "m", Volume = "C:", Timestamp = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), Results = results,
    };

    [Fact]
    public void Statistics_ComputeTheReportedFigures()
    {
        // 5,000,000 bytes in 2 s gives 2.5, so a megabyte here is 1,000,000 bytes; zero seconds
        // yields 0 rather than an infinity.
        Assert.Equal(2.5, BenchmarkStatistics.MegabytesPerSecond(5_000_000, 2));
        Assert.Equal(0, BenchmarkStatistics.MegabytesPerSecond(5_000_000, 0));
        // With an even count the sorted runs are 100, 200, 300, 400 and the result is 200, the
        // lower middle run itself and not an average of two runs.
        Assert.Equal(200, BenchmarkStatistics.MedianRun([Run(400), Run(100), Run(300), Run(200)]).MegabytesPerSecond);
        // Median on a TestResult picks the middle of three runs whatever order they arrive in.
        Assert.Equal(300, new TestResult(BenchmarkKind.Seq1MQ1T1, IoDirection.Read, [Run(400), Run(100), Run(300)]).Median.MegabytesPerSecond);
        Assert.Throws<InvalidOperationException>(() => BenchmarkStatistics.MedianRun([]));
        long[] sorted = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10];
        // The 50th percentile of ten values is 5, the fifth value, not the 5.5 an interpolating
        // method would give; percentile 0 gives the first value and an empty input gives 0.
        Assert.Equal((10.0, 5.0, 1.0, 0.0), (BenchmarkStatistics.Percentile(sorted, 95), BenchmarkStatistics.Percentile(sorted, 50), BenchmarkStatistics.Percentile(sorted, 0), BenchmarkStatistics.Percentile([], 99)));
        // The test pins a 1 GiB size with 5 runs at 21 GiB of writes.
        Assert.Equal(21L << 30, BenchmarkStatistics.MaxBytesWritten(1L << 30, 5));
        // For a 1 GiB size the free space demanded is 2 GiB.
        Assert.Equal(2L << 30, BenchmarkStatistics.RequiredFreeBytes(1L << 30));
        // The change is relative to the second argument: 110 against 100 is +10 %. A zero baseline
        // yields null instead of a division by zero.
        Assert.Equal(10, BenchmarkStatistics.ChangePercent(110, 100)!.Value, 9);
        Assert.Null(BenchmarkStatistics.ChangePercent(110, 0));
        // The is var pattern only lets one Of call feed all four tuple fields.
        Assert.Equal((BenchmarkKind.Rnd4KQ32T1, 4096, 32, true), (BenchmarkSpec.Of(BenchmarkKind.Rnd4KQ32T1) is var s ? (s.Kind, s.BlockSize, s.QueueDepth, s.Random) : default));
    }

    [Fact]
    public void Plausibility_SlowNvmeReadListsEveryPossibleCause()
    {
        // The link runs at PCIe generation 3 with four lanes while the drive supports generation 4
        // with four lanes, which is what makes ReducedLink appear.
        var drive = Drive(BusKind.Nvme, MediaKind.Ssd, new InterfaceLink(LinkKind.Pcie, 3, 4, 4, 4));
        // The read runs 1200, 900 and 1000 have the median 1000, which becomes MeasuredMBps. The
        // write run's last quarter (900) falls far below its first (2000).
        var record = Record(
            new TestResult(BenchmarkKind.Seq1MQ8T1, IoDirection.Read, [Run(1200), Run(900), Run(1000)]),
            new TestResult(BenchmarkKind.Seq1MQ8T1, IoDirection.Write, [Run(1500, 2000, 900)]));
        // A peak of 75 °C passes the 70 °C warning mark and 90 % of the volume is used, the inputs
        // behind ThermalThrottling and NearlyFull.
        var conditions = new BenchmarkConditions { MaxTemperatureCelsius = 75, WarningTemperatureCelsius = 70, VolumeUsedPercent = 90 };

        var r = PlausibilityChecker.Check(drive, record, conditions);

        // PCIe 3.0 x4 is given a ceiling of 3940 MB/s.
        Assert.Equal((ExpectationBasis.PcieLink, "PCIe 3.0 x4", 3940.0, 1000.0, true), (r.Basis, r.InterfaceLabel, r.InterfaceMaxMBps, r.MeasuredMBps, r.IsBelowExpectation));
        // The floor is 35 % of the interface ceiling, 1379 MB/s here, so the 1000 MB/s median
        // falls below it.
        Assert.Equal(3940 * 0.35, r.ExpectedMinimumMBps!.Value, 9);
        // Causes come out in this fixed order.
        Assert.Equal([PlausibilityCause.ReducedLink, PlausibilityCause.ThermalThrottling, PlausibilityCause.NearlyFull, PlausibilityCause.SlcCacheExhausted, PlausibilityCause.BackgroundActivity], r.Causes);
    }

    [Theory]
    [InlineData(BusKind.Sata, MediaKind.Ssd, 360, ExpectationBasis.SataLink, false)] // exactly the floor passes
    [InlineData(BusKind.Sata, MediaKind.Ssd, 359, ExpectationBasis.SataLink, true)]
    [InlineData(BusKind.Sata, MediaKind.Hdd, 59, ExpectationBasis.HardDisk, true)]
    [InlineData(BusKind.Usb, MediaKind.Ssd, 200, ExpectationBasis.UsbSsd, true)]
    [InlineData(BusKind.Sata, MediaKind.Unknown, 1, ExpectationBasis.None, false)]
    public void Plausibility_PicksTheYardstickFromMediaAndLink(BusKind bus, MediaKind media, double mbps, ExpectationBasis basis, bool below)
    {
        // Every case uses the same SATA link running at its maximum generation, so only bus and
        // media vary between rows.
        var drive = Drive(bus, media, new InterfaceLink(LinkKind.Sata, 3, null, 3, null));
        var record = Record(new TestResult(BenchmarkKind.Seq1MQ8T1, IoDirection.Read, [Run(mbps)]));

        var r = PlausibilityChecker.Check(drive, record, new BenchmarkConditions());

        Assert.Equal((basis, below, mbps), (r.Basis, r.IsBelowExpectation, r.MeasuredMBps));
        // BackgroundActivity appears exactly when the read falls below expectation.
        Assert.Equal(below, r.Causes.Contains(PlausibilityCause.BackgroundActivity));
        Assert.Equal(bus == BusKind.Usb, r.Causes.Contains(PlausibilityCause.UsbAdapter));
        // A record with no results has no read to judge, so the basis is None.
        Assert.Equal(ExpectationBasis.None, PlausibilityChecker.Check(drive, Record(), new BenchmarkConditions()).Basis);
    }

    [Fact]
    public void Record_RoundTripsThroughJsonAsTheHistoryStoresIt()
    {
        // The string enum converter writes enums by name, which the Rnd4KQ1T1 check below relies
        // on.
        var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        var record = Record(new TestResult(BenchmarkKind.Rnd4KQ1T1, IoDirection.Write, [Run(50, 60, 40), Run(70)])) with { Abort = BenchmarkAbortReason.Cancelled, Runs = 2 };

        var json = JsonSerializer.Serialize(record, options);
        var back = JsonSerializer.Deserialize<BenchmarkRecord>(json, options)!;

        Assert.Contains("\"Rnd4KQ1T1\"", json);
        // Median is computed from the runs and not stored, so a reloaded record cannot carry a
        // median that disagrees with its runs.
        Assert.DoesNotContain("Median", json);
        Assert.Equal((record.Abort, record.Runs, record.Timestamp), (back.Abort, back.Runs, back.Timestamp));
        // Find picks a result by kind and direction, and the reloaded runs, quarter figures
        // included, compare equal to the originals.
        Assert.Equal(record.Results[0].Runs, back.Find(BenchmarkKind.Rnd4KQ1T1, IoDirection.Write)!.Runs);
        // The same kind with the other direction is not found.
        Assert.Null(back.Find(BenchmarkKind.Rnd4KQ1T1, IoDirection.Read));
    }
}
