/*
 * HealthEngine with and without history, the lifetime estimate, configuration findings, alerts
 * and the trend math they rest on.
 */
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Database;
using DiskGuard.Core.Health;
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;
using Xunit;
using static DiskGuard.Tests.CoreTestData;

namespace DiskGuard.Tests;

public class CoreHealthTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Runs the attribute analysis against the default attribute database first, then hands its
    /// result to HealthEngine with the optional history.
    /// </summary>
    private static HealthResult Evaluate(SmartReport report, MediaKind media, string model, HistoryContext? history = null)
    {
        var analysis = SmartAnalyzer.Analyze(report, model, media, AttributeDatabase.Default);
        return HealthEngine.Evaluate(report, analysis, media, model, history);
    }

    /// <summary>
    /// Attributes 5 and 197 carry raw values 3 and 2, which the engine reports as reallocated and
    /// pending sectors.
    /// </summary>
    private static SmartReport WornHdd => AtaReport(Attr(5, 3), Attr(9, 20000), Attr(194, 40), Attr(197, 2));

    [Fact]
    public void Evaluate_HealthyNvme_IsGoodWithLifetimeFromRatedTbw()
    {
        // A healthy NVMe log with no history scores the full 100 with no factors.
        var r = Evaluate(NvmeReport(HealthyNvme), MediaKind.Ssd, "Samsung SSD 980 PRO 1TB");

        Assert.Equal((100, HealthStatus.Good), (r.Score, r.Status));
        Assert.Empty(r.Factors);
        var life = r.Lifetime!;
        Assert.Equal(("Samsung 980 PRO", 600), (life.TbwFamily, life.RatedTbw));
        // WrittenTb is in decimal terabytes, and 600 − 2.048 leaves 597.952 TB of the rated
        // budget.
        Assert.Equal(2.048, life.WrittenTb, 6);
        Assert.Equal(597.952, life.RemainingTbw!.Value, 6);
        // Without history the estimate rests on power-on hours and carries low confidence.
        Assert.Equal((EstimateBasis.PowerOnHours, Confidence.Low), (life.Basis, life.Confidence));
        // Wear (1 % per 2000 h at 8 h a day) runs out before the TBW budget does.
        Assert.Equal(99 / (1.0 / 2000 * 8 * 365.25), life.YearsRemaining!.Value, 6);
        // The wear rate works out to 1.461 % a year, so the 99 % left lasts about 67.8 years;
        // since wear sets that figure, LimitedByTbw stays false.
        Assert.False(life.LimitedByTbw);
    }

    [Fact]
    public void Evaluate_AtaErrors_WorstSeverityCapsTheScore()
    {
        var r = Evaluate(WornHdd, MediaKind.Hdd, "WDC WD40EFRX-68N32N0");

        // Pending 20 + 2 (Caution) and reallocated 4 + 3 (Watch): 71 bands as Watch, the Caution factor caps it at 59.
        Assert.Equal((59, HealthStatus.Caution), (r.Score, r.Status));
        // The Caution pending factor comes out ahead of the Watch reallocated one.
        Assert.Equal([FactorKind.PendingSectors, FactorKind.ReallocatedSectors], r.Factors.Select(f => f.Kind));
        // Counters hold the raw values under fixed names, which history and alerts compare against
        // later.
        Assert.Equal(new Dictionary<string, ulong> { ["reallocated_sectors"] = 3, ["current_pending_sectors"] = 2 }, r.Counters);
        Assert.Null(r.Lifetime);
    }

    [Fact]
    public void Evaluate_WithHistory_RisingCounterAddsNewErrors()
    {
        // Reallocated sectors rise from 1 to 3 while pending stays at 2, so only the reallocated
        // counter counts as new errors.
        var history = new HistoryContext
        {
            PreviousCounters = new Dictionary<string, ulong> { ["reallocated_sectors"] = 1, ["current_pending_sectors"] = 2 },
            PreviousTimestamp = T0,
        };

        var r = Evaluate(WornHdd, MediaKind.Hdd, "WDC WD40EFRX-68N32N0", history);

        var added = Assert.Single(r.Factors, f => f.Kind == FactorKind.NewErrors);
        // Value is the rise 3 − 1 = 2, and Since carries the previous reading's timestamp.
        Assert.Equal((15, Severity.Caution, 2L, "reallocated_sectors", "05", (DateTimeOffset?)T0),
            (added.Penalty, added.Severity, added.Value, added.AttributeKey, added.AttributeId, added.Since));
        // 71 − 15 = 56; the Caution cap of 59 no longer binds because the score is already lower.
        Assert.Equal(56, r.Score);
    }

    [Fact]
    public void Evaluate_WithHistory_SteadyWarmingAddsTemperatureRising()
    {
        // Integer division makes a stepped rise: 30, 30, 31, 31 … up to 35 over 11 days.
        var points = Enumerable.Range(0, 12).Select(d => new HistoryPoint(T0.AddDays(d)) { TemperatureCelsius = 30 + d / 2 }).ToList();

        // An unknown model finds no TBW family, so the trend is the only thing that can add a
        // factor.
        var r = Evaluate(NvmeReport(HealthyNvme), MediaKind.Ssd, "unknown", new HistoryContext { Points = points });

        var rising = Assert.Single(r.Factors);
        // A rising temperature costs no points, so the status stays Good.
        Assert.Equal((FactorKind.TemperatureRising, 0, 15L), (rising.Kind, rising.Penalty, rising.Value));
        Assert.Equal(HealthStatus.Good, r.Status);
    }

    [Fact]
    public void Evaluate_GoodFromWindowsCountersAlone_IsNotTrusted()
    {
        // Windows reliability counters with only a temperature give no error evidence either way.
        var report = new SmartReport { Source = DataSourceKind.WmiFallback, SourceDetail = "", Wmi = new WmiReliabilityCounters { TemperatureCelsius = 35 } };
        var bad = report with { Wmi = report.Wmi with { ReadErrorsUncorrected = 3 } };

        var r = Evaluate(report, MediaKind.Hdd, "X");

        // A Good verdict from these counters alone is withheld: no score, Unknown status and a
        // single LimitedData factor.
        Assert.Equal(((int?)null, HealthStatus.Unknown), (r.Score, r.Status));
        Assert.Equal(FactorKind.LimitedData, Assert.Single(r.Factors).Kind);
        // 5 + 3 points leave 92, but the Watch severity caps the score below the Good band.
        var worse = Evaluate(bad, MediaKind.Hdd, "X");
        Assert.Equal((79, HealthStatus.Watch), (worse.Score, worse.Status));
        // With no counters at all the engine returns the shared HealthResult.Unknown instance
        // itself, as Assert.Same checks.
        Assert.Same(HealthResult.Unknown, Evaluate(report with { Wmi = null }, MediaKind.Hdd, "X"));
    }

    [Theory]
    [InlineData(0x03, HealthStatus.Critical, 0)]       // two warning bits at 60 each
    [InlineData(0x04, HealthStatus.Critical, 34)]      // 40 bands Caution; the Critical bit caps at 34
    public void Evaluate_NvmeWarningBitsCostSixtyEach(int bits, HealthStatus status, int score)
    {
        // The int from the test data is cast straight to the flags enum, so each set bit is one
        // warning.
        var log = HealthyNvme with { CriticalWarning = (NvmeCriticalWarning)bits };

        var r = Evaluate(NvmeReport(log), MediaKind.Ssd, "X");

        Assert.Equal((score, status), (r.Score, r.Status));
    }

    [Fact]
    public void Lifetime_FromHistoryFit_IsHighConfidenceAfterThirtyDays()
    {
        // Thirty-one daily points add 0.05 TB of writes and 0.01 % of wear each day.
        var points = Enumerable.Range(0, 31).Select(d => new HistoryPoint(T0.AddDays(d))
        {
            HostWrittenBytes = 1e12 + d * 0.05e12,
            WearUsedPercent = 10 + d * 0.01,
        }).ToList();
        var metrics = new DriveMetrics { HostBytesWritten = 2_500_000_000_000, LifeRemainingPercent = 90, PowerOnHours = 5000 };

        // With the boolean argument set to false, Estimate returns null for the same metrics, as
        // the first null check below shows.
        var life = LifetimeEstimator.Estimate(metrics, "KINGSTON SNV2S1000G", true, new HistoryContext { Points = points }, TbwDatabase.Default)!;

        // A 30-day history earns the History basis with high confidence; the rated 320 TB comes
        // from the default TBW database.
        Assert.Equal((EstimateBasis.History, Confidence.High, 320), (life.Basis, life.Confidence, life.RatedTbw));
        Assert.Equal(0.05, life.TbPerDay!.Value, 6);
        // TBW: 317.5 TB at 0.05 TB a day; wear: 90 % at 0.01 % a day. The smaller one wins.
        Assert.Equal(317.5 / (0.05 * 365.25), life.YearsRemaining!.Value, 6);
        // The TBW path gives about 17.4 years against about 24.6 for wear (9000 days), so TBW
        // limits the estimate.
        Assert.True(life.LimitedByTbw);
        // HistoryDays is the span from the first to the last point: 31 points over days 0 to 30
        // make 30.
        Assert.Equal(30, life.HistoryDays);
        Assert.Null(LifetimeEstimator.Estimate(metrics, "X", false, HistoryContext.Empty, TbwDatabase.Default));
        Assert.Null(LifetimeEstimator.Estimate(new DriveMetrics { PowerOnHours = 5 }, "X", true, HistoryContext.Empty, TbwDatabase.Default));
    }

    [Fact]
    public void TbwDatabase_LoadPutsNewEntriesFirstAndRejectsBadFiles()
    {
        var db = new TbwDatabase();
        // Match values are regular expressions tested against the model name.
        db.Load(new MemoryStream("{ \"entries\": [ { \"match\": \"^A\", \"family\": \"old\", \"tbw\": 1 } ] }"u8.ToArray()));
        // The trailing comma is accepted, and an entry without a family gets an empty one.
        db.Load(new MemoryStream("{ \"entries\": [ { \"match\": \"^AB\", \"tbw\": 2 }, ] }"u8.ToArray()));

        // " ABC " is trimmed and matches both patterns; the later load is searched first, so ^AB
        // with 2 TB wins.
        Assert.Equal(("", 2), (db.Find(" ABC ")!.Family, db.Find(" ABC ")!.Tbw));
        // "AX" matches only the older ^A entry.
        Assert.Equal("old", db.Find("AX")!.Family);
        Assert.Null(db.Find(""));
        // "(" is not a valid pattern and throws; Count stays at 2, so a rejected file adds
        // nothing.
        Assert.ThrowsAny<ArgumentException>(() => db.Load(new MemoryStream("{ \"entries\": [ { \"match\": \"(\", \"tbw\": 2 } ] }"u8.ToArray())));
        Assert.Equal(2, db.Count);
        Assert.True(TbwDatabase.Default.Count > 0);
    }

    [Fact]
    public void ConfigurationChecker_ReportsEachFindingInOrder()
    {
        // Although the media is Unknown, the NVMe bus still draws SSD findings such as
        // TrimDisabled and SsdNearlyFull. Of the partitions only the second is reported, and the
        // volume without a mount path adds no finding.
        var drive = Drive(BusKind.Nvme, MediaKind.Unknown, new InterfaceLink(LinkKind.Pcie, 3, 4, 4, 4)) with
        {
            TrimEnabled = false,
            WriteCacheEnabled = false,
            Partitions = [new PartitionInfo(1, 1_048_576, 100), new PartitionInfo(2, 32_256, 100), new PartitionInfo(3, 512, 0)],
            Volumes = [new VolumeInfo(@"\\?\Volume{1}\", [@"c:\"]) { TotalBytes = 1000, FreeBytes = 65 }, new VolumeInfo("v2", []) { TotalBytes = 1, FreeBytes = 0 }],
        };

        var f = ConfigurationChecker.Check(drive);

        // Findings come out in this fixed order, not sorted by severity.
        Assert.Equal([FindingKind.PcieLinkReduced, FindingKind.TrimDisabled, FindingKind.PartitionMisaligned, FindingKind.WriteCacheDisabled, FindingKind.SsdNearlyFull], f.Select(x => x.Kind));
        Assert.Equal((Severity.Caution, "PCIe 3.0 x4", "PCIe 4.0 x4"), (f[0].Severity, f[0].Current, f[0].Maximum));
        Assert.Equal((2, 32_256L), (f[2].PartitionNumber, f[2].OffsetBytes));
        // The path "c:\" becomes "C:", and 65 free of 1000 means 93.5 % used.
        Assert.Equal(("C:", 93.5), (f[4].Volume, f[4].Percent));
    }

    [Fact]
    public void ConfigurationChecker_UsbDriveGetsMilderFindings()
    {
        // Over USB a SATA link below its maximum is only Watch, a disabled write cache is Info,
        // and TRIM off adds nothing.
        var drive = Drive(BusKind.Usb, MediaKind.Ssd, new InterfaceLink(LinkKind.Sata, 2, null, 3, null)) with { TrimEnabled = false, WriteCacheEnabled = false };

        var f = ConfigurationChecker.Check(drive);

        Assert.Equal([(FindingKind.SataLinkBelowMaxUsb, Severity.Watch), (FindingKind.WriteCacheDisabledRemovable, Severity.Info)], f.Select(x => (x.Kind, x.Severity)));
        // A SATA SSD at generation 3 with no known maximum draws no finding.
        Assert.Empty(ConfigurationChecker.Check(Drive(BusKind.Sata, MediaKind.Ssd, new InterfaceLink(LinkKind.Sata, 3, null, null, null))));
    }

    [Fact]
    public void AlertEvaluator_ReportsNewErrorsAndWorseningAndHeat()
    {
        var drive = Drive(BusKind.Sata, MediaKind.Hdd) with { Volumes = [new VolumeInfo("v", [@"E:\"])] };
        // A previous reallocated count of 1 and a Good status give both counter and status
        // something to compare against.
        var previous = new HistoryContext { PreviousCounters = new Dictionary<string, ulong> { ["reallocated_sectors"] = 1 }, PreviousStatus = HealthStatus.Good };
        var health = Evaluate(WornHdd, MediaKind.Hdd, "X", previous);

        // The lookup returns no earlier alert time for any key, so no quiet period applies.
        var alerts = AlertEvaluator.Evaluate(drive, health, new DriveMetrics { TemperatureCelsius = 56 }, previous, new AlertLimits(), T0, _ => null);

        Assert.Equal([AlertKind.NewErrors, AlertKind.StatusWorsened, AlertKind.TemperatureHigh], alerts.Select(a => a.Kind));
        // Drive letters drop the trailing backslash, and DriveKey is the drive's HistoryKey.
        Assert.All(alerts, a => Assert.Equal(("E:", drive.HistoryKey), (a.DriveLetters, a.DriveKey)));
        // The event key names the counter, and the delta is 3 − 1 = 2.
        Assert.Equal(("new-errors:reallocated_sectors", 2L), (alerts[0].EventKey, alerts[0].Delta));
        Assert.Equal((HealthStatus.Good, HealthStatus.Caution, "status:Caution"), (alerts[1].From, alerts[1].To, alerts[1].EventKey));
        // An HDD defaults to a 55 °C limit, which 56 °C exceeds.
        Assert.Equal((56, 55), (alerts[2].Celsius, alerts[2].LimitCelsius));
    }

    [Theory]
    [InlineData(MediaKind.Hdd, 56, -5.9, false)] // within the six-hour quiet period
    [InlineData(MediaKind.Hdd, 56, -6.0, true)]
    [InlineData(MediaKind.Ssd, 69, null, false)] // under the 70 °C SSD limit
    [InlineData(MediaKind.Ssd, 70, null, true)]
    public void AlertEvaluator_TemperatureRespectsClassLimitAndQuietPeriod(MediaKind media, int celsius, double? lastHours, bool alerts)
    {
        // A null hour offset means no temperature alert was raised before.
        DateTimeOffset? last = lastHours is { } h ? T0.AddHours(h) : null;

        // Health is Unknown against a previous Good and raises no status alert, so any alert here
        // can only be the temperature one.
        var result = AlertEvaluator.Evaluate(Drive(BusKind.Sata, media), HealthResult.Unknown, new DriveMetrics { TemperatureCelsius = celsius },
            new HistoryContext { PreviousStatus = HealthStatus.Good }, new AlertLimits(), T0, key => key == "temperature" ? last : null);

        // The -6.0 h row alerts while -5.9 h does not, so a gap of exactly six hours already ends
        // the quiet period; 70 °C alerts on an SSD while 69 °C does not.
        Assert.Equal(alerts, result.Count == 1);
    }

    [Fact]
    public void TrendAnalyzer_FitsLinesAndFlagsOutliers()
    {
        // The three points lie on y = 2x + 1, so the fit is exact and At(3) gives 7.
        var fit = TrendAnalyzer.Fit([(0, 1), (1, 3), (2, 5)])!;
        // The middle point has no temperature and is skipped: two points remain and the slope is
        // (44 − 40) / 2 days = 2.
        var points = new[] { new HistoryPoint(T0) { TemperatureCelsius = 40 }, new HistoryPoint(T0.AddDays(1)), new HistoryPoint(T0.AddDays(2)) { TemperatureCelsius = 44 } };

        Assert.Equal((2.0, 1.0, 1.0, 7.0), (fit.Slope, fit.Intercept, fit.RSquared, fit.At(3)));
        // Two points at the same x give no line, so Fit returns null.
        Assert.Null(TrendAnalyzer.Fit([(1, 1), (1, 2)]));
        Assert.Equal((2.0, 2), (TrendAnalyzer.FitOverDays(points, p => p.TemperatureCelsius)!.Slope, TrendAnalyzer.FitOverDays(points, p => p.TemperatureCelsius)!.Count));
        Assert.Equal([5], TrendAnalyzer.Outliers([10, 12, 9, 11, 10, 21, 10]));
        // Index 4 is flagged even though the other four values have no spread at all.
        Assert.Equal([4], TrendAnalyzer.Outliers([10, 10, 10, 10, 0]));
        // Nothing is flagged here, though 100 stands far from the three ones.
        Assert.Empty(TrendAnalyzer.Outliers([1, 100, 1, 1]));
    }
}
