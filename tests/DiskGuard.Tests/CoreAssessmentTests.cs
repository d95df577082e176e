/*
 * SmartAnalyzer over ATA, NVMe and Windows counters, the attribute catalog behind it, and the raw
 * value decoding the ATA rows rest on.
 */
using System.Globalization;
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Database;
using DiskGuard.Core.Decoding;
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;
using Xunit;
using static DiskGuard.Tests.CoreTestData;

namespace DiskGuard.Tests;

public class CoreAssessmentTests
{
    /// <summary>
    /// Every test reads the built-in catalog and vendor profiles through this one shared instance.
    /// </summary>
    private static readonly AttributeDatabase Db = AttributeDatabase.Default;

    [Fact]
    public void Analyze_Ata_GradesRowsAndFillsMetrics()
    {
        // Raw 45 | 20 << 16 | 50 << 24 puts 45 in byte 0 and 20 and 50 in bytes 2 and 3, the
        // byte-wise current/min/max layout; 241 counts 1,000,000 blocks of 512 bytes, hence
        // 512,000,000 bytes written.
        var report = AtaReport(
            Attr(5, 3, threshold: 10), Attr(9, 12000), Attr(12, 500), Attr(193, 1000),
            Attr(194, 45 | 20UL << 16 | 50UL << 24), Attr(199, 2), Attr(241, 1_000_000), Attr(250, 7));

        var a = SmartAnalyzer.Analyze(report, "WDC WD40EFRX-68N32N0", MediaKind.Hdd, Db);

        // The worst row decides: a reallocated count of 3 above zero is Watch, while CRC errors
        // stay Info as a cable or adapter sign.
        Assert.Equal(HealthStatus.Watch, a.PreliminaryStatus);
        Assert.Null(a.Profile);
        // Rows come in id order, each id written as two uppercase hex digits (193 is C1, 250 is
        // FA).
        Assert.Equal(["05", "09", "0C", "C1", "C2", "C7", "F1", "FA"], a.Rows.Select(r => r.Id));
        var realloc = a.Rows[0];
        Assert.Equal(("reallocated_sectors", Severity.Watch, AssessmentReason.CountAboveZero, 10), (realloc.TextKey, realloc.Severity, realloc.Reason, realloc.Threshold));
        var crc = a.Rows.Single(r => r.TextKey == "udma_crc_error_count");
        Assert.Equal((Severity.Info, AssessmentReason.CableOrAdapter), (crc.Severity, crc.Reason));
        var temp = a.Rows.Single(r => r.TextKey == "temperature").Decoded;
        Assert.Equal((45, 20, 50), (temp.TemperatureCelsius, temp.TemperatureMinCelsius, temp.TemperatureMaxCelsius));
        // Attribute 250 has no catalog entry here, so it falls back to the unknown key and a
        // vendor-specific decoding.
        Assert.Equal(AttributeDatabase.UnknownKey, a.Rows[^1].TextKey);
        Assert.Equal(DecodedKind.VendorSpecific, a.Rows[^1].Decoded.Kind);
        // Hours come from 9, power cycles from 12, load cycles from 193 and the temperature from
        // the decoded 194.
        var m = a.Metrics;
        Assert.Equal((12000UL, 500UL, 45, 1000UL), (m.PowerOnHours, m.PowerCycles, m.TemperatureCelsius, m.LoadCycles));
        Assert.Equal((UInt128)512_000_000, m.HostBytesWritten);
    }

    [Fact]
    public void Analyze_Ata_ValueAtThresholdIsCriticalBeforeAnyCount()
    {
        // The normalized value 10 equals the threshold 10, which already counts as failing and
        // wins over the raw-count rule, so the row and the drive are Critical.
        var a = SmartAnalyzer.Analyze(AtaReport(Attr(5, 40, current: 10, threshold: 10)), null, MediaKind.Hdd, Db);

        Assert.Equal((Severity.Critical, AssessmentReason.BelowThreshold), (a.Rows[0].Severity, a.Rows[0].Reason));
        Assert.Equal(HealthStatus.Critical, a.PreliminaryStatus);
    }

    [Fact]
    public void Analyze_Ata_VendorProfileOverridesKeysFormatsAndRoles()
    {
        // Under the micron-ssd profile, 202's current value 15 is the life remaining and gives
        // Watch, and 246 counts 512-byte blocks: 1000 × 512 = 512,000 bytes.
        var report = AtaReport(Attr(5, 2), Attr(197, 1), Attr(202, 0, current: 15), Attr(246, 1000));

        var ssd = SmartAnalyzer.Analyze(report, "CT500MX500SSD1", MediaKind.Ssd, Db);
        var hdd = SmartAnalyzer.Analyze(report, "CT500MX500SSD1", MediaKind.Hdd, Db);

        Assert.Equal("micron-ssd", ssd.Profile?.Id);
        Assert.Equal(["reallocated_nand_blocks", "current_pending_ecc", "percent_lifetime_remain", "total_lbas_written"], ssd.Rows.Select(r => r.TextKey));
        Assert.Equal((Severity.Watch, AssessmentReason.LifeLow), (ssd.Rows[2].Severity, ssd.Rows[2].Reason));
        Assert.Equal(15, ssd.Metrics.LifeRemainingPercent);
        Assert.Equal((UInt128)512_000, ssd.Metrics.HostBytesWritten);
        // A profile bound to SSDs does not apply to the same model string on another medium.
        Assert.Null(hdd.Profile);
        Assert.Equal("reallocated_sectors", hdd.Rows[0].TextKey);
    }

    [Theory]
    [InlineData(7200, Severity.Watch)] // a spinning disk: 55 °C is over the 50 °C mark
    [InlineData(1, Severity.Ok)]       // solid state: the 70 °C ladder
    public void Analyze_Ata_UnknownMediaIsTakenFromRotationRate(int rotation, Severity expected)
    {
        // With unknown media the rotation rate picks the medium; in ATA identify data 1 means
        // non-rotating, and a larger number is the speed in RPM.
        var report = AtaReport(Attr(194, 55)) with { Identity = new DriveIdentity { RotationRate = rotation, Link = null! } };

        Assert.Equal(expected, SmartAnalyzer.Analyze(report, "X", MediaKind.Unknown, Db).Rows[0].Severity);
    }

    [Fact]
    public void Analyze_Nvme_GivesFixedRowsAndMetrics()
    {
        // Limits come in Kelvin: 343 K is 70 °C and 358 K is 85 °C, as the metrics show.
        var identity = new DriveIdentity { WarningTemperatureKelvin = 343, CriticalTemperatureKelvin = 358, Link = null! };

        var a = SmartAnalyzer.Analyze(NvmeReport(HealthyNvme, identity), "Samsung SSD 980 PRO 1TB", MediaKind.Ssd, Db);

        Assert.Equal(HealthStatus.Good, a.PreliminaryStatus);
        // Seventeen fixed rows, numbered 01 to 11 in hex.
        Assert.Equal(17, a.Rows.Count);
        Assert.Equal(("01", "nvme_critical_warning"), (a.Rows[0].Id, a.Rows[0].TextKey));
        Assert.Equal(("11", "nvme_critical_temp_time"), (a.Rows[^1].Id, a.Rows[^1].TextKey));
        var m = a.Metrics;
        Assert.Equal((40, 70, 85, 99), (m.TemperatureCelsius, m.WarningTemperatureCelsius, m.CriticalTemperatureCelsius, m.LifeRemainingPercent));
        Assert.Equal((UInt128)2_048_000_000_000, m.HostBytesWritten);
        Assert.Equal(2000UL, m.PowerOnHours);
    }

    /// <summary>
    /// The base reading of 313 K is 40 °C. 336 K (63 °C) is under the 70 °C warning limit yet
    /// already Watch; 345 K (72 °C) passes the warning limit and 360 K (87 °C) the 85 °C critical
    /// one; a critical-warning value of 4 or a spare of 5 % is critical on its own.
    /// </summary>
    [Theory]
    [InlineData(336, 0, 100, "nvme_composite_temperature", Severity.Watch, AssessmentReason.TemperatureElevated)]
    [InlineData(345, 0, 100, "nvme_composite_temperature", Severity.Caution, AssessmentReason.TemperatureHigh)]
    [InlineData(360, 0, 100, "nvme_composite_temperature", Severity.Critical, AssessmentReason.TemperatureCritical)]
    [InlineData(313, 4, 100, "nvme_critical_warning", Severity.Critical, AssessmentReason.CriticalWarningSet)]
    [InlineData(313, 0, 5, "nvme_available_spare", Severity.Critical, AssessmentReason.BelowThreshold)]
    public void Analyze_Nvme_GradesByDriveLimits(int kelvin, byte warning, byte spare, string key, Severity severity, AssessmentReason reason)
    {
        var log = HealthyNvme with { CompositeTemperatureKelvin = (ushort)kelvin, CriticalWarning = (NvmeCriticalWarning)warning, AvailableSpare = spare };
        var identity = new DriveIdentity { WarningTemperatureKelvin = 343, CriticalTemperatureKelvin = 358, Link = null! };

        var row = SmartAnalyzer.Analyze(NvmeReport(log, identity), null, MediaKind.Ssd, Db).Rows.Single(r => r.TextKey == key);

        Assert.Equal((severity, reason), (row.Severity, row.Reason));
    }

    [Fact]
    public void Analyze_Nvme_ExtraSensorsKeepTheirNumbers()
    {
        // Sensor slots reading 0 are skipped, and the others keep their 1-based slot number, so
        // 320 K and 330 K become sensors 2 and 4 at 47 and 57 °C.
        var log = HealthyNvme with { TemperatureSensorsKelvin = [0, 320, 0, 330] };

        var a = SmartAnalyzer.Analyze(NvmeReport(log), null, MediaKind.Ssd, Db);

        Assert.Equal(["2", "4"], a.Rows.Where(r => r.TextKey == "nvme_temperature_sensor").Select(r => r.TextArgument));
        Assert.Equal([(2, 47), (4, 57)], a.Metrics.AdditionalTemperatures);
    }

    [Fact]
    public void Analyze_Wmi_RowsOnlyForReportedCounters()
    {
        // Only the four counters set here get rows.
        var report = new SmartReport
        {
            Source = DataSourceKind.WmiFallback,
            SourceDetail = "test",
            Wmi = new WmiReliabilityCounters { TemperatureCelsius = 40, WearPercent = 10, PowerOnHours = 100, ReadErrorsUncorrected = 2 },
        };

        var ssd = SmartAnalyzer.Analyze(report, null, MediaKind.Ssd, Db);

        // Two uncorrected read errors make the drive Watch; life remaining is 100 minus the wear
        // of 10, but only for an SSD, so the HDD gets none.
        Assert.Equal(HealthStatus.Watch, ssd.PreliminaryStatus);
        Assert.Equal(["wmi_temperature", "wmi_wear", "wmi_power_on_hours", "wmi_read_errors_uncorrected"], ssd.Rows.Select(r => r.TextKey));
        Assert.Equal("04", ssd.Rows[^1].Id);
        Assert.Equal(90, ssd.Metrics.LifeRemainingPercent);
        Assert.Null(SmartAnalyzer.Analyze(report, null, MediaKind.Hdd, Db).Metrics.LifeRemainingPercent);
    }

    [Fact]
    public void Analyze_ReportWithoutData_IsUnknown()
    {
        // With no ATA, NVMe or WMI data set, there is nothing to grade.
        var a = SmartAnalyzer.Analyze(new SmartReport { Source = DataSourceKind.AtaSmart, SourceDetail = "none" }, null, MediaKind.Hdd, Db);

        Assert.Equal(HealthStatus.Unknown, a.PreliminaryStatus);
        Assert.Empty(a.Rows);
    }

    [Fact]
    public void Catalog_EveryKeyTheAnalyzersProduceHasEnglishAndGermanText()
    {
        // Models starting with "ST" are looked up as HDDs and the rest as SSDs, and each one must
        // find a profile.
        string[] models = ["ST4000DM004-2CV104", "Samsung SSD 870 EVO 1TB", "CT500MX500SSD1", "INTEL SSDSC2KW256G8", "KINGSTON SA400S37240G"];
        var profiles = models.Select(m => Db.FindProfile(m, m.StartsWith("ST") ? MediaKind.Hdd : MediaKind.Ssd)).ToList();
        Assert.All(profiles, Assert.NotNull);
        // Appending null adds the generic catalog, so all 256 ids are resolved both without a
        // profile and under each profile.
        var keys = profiles.Append(null).SelectMany(p => Enumerable.Range(0, 256).Select(id => Db.Resolve((byte)id, p).Key)).ToHashSet();
        // An extra sensor, a thermal transition count and all fifteen WMI counters set to 1 make
        // the analyzer emit its optional rows too, so their keys join the set, giving 85 distinct
        // keys.
        var nvme = HealthyNvme with { TemperatureSensorsKelvin = [320], ThermalTransitionCount1 = 1 };
        keys.UnionWith(SmartAnalyzer.Analyze(NvmeReport(nvme), null, MediaKind.Ssd, Db).Rows.Select(r => r.TextKey));
        var wmi = new WmiReliabilityCounters
        {
            TemperatureCelsius = 1, TemperatureMaxCelsius = 1, WearPercent = 1, PowerOnHours = 1, StartStopCycleCount = 1,
            LoadUnloadCycleCount = 1, ReadErrorsTotal = 1, ReadErrorsCorrected = 1, ReadErrorsUncorrected = 1, WriteErrorsTotal = 1,
            WriteErrorsCorrected = 1, WriteErrorsUncorrected = 1, ReadLatencyMaxMs = 1, WriteLatencyMaxMs = 1, FlushLatencyMaxMs = 1,
        };
        keys.UnionWith(SmartAnalyzer.Analyze(new SmartReport { Source = DataSourceKind.WmiFallback, SourceDetail = "", Wmi = wmi }, null, MediaKind.Ssd, Db).Rows.Select(r => r.TextKey));
        Assert.Equal(85, keys.Count);

        foreach (var culture in new[] { CultureInfo.GetCultureInfo("en-US"), CultureInfo.GetCultureInfo("de-DE") })
        {
            var unknown = Db.GetText(AttributeDatabase.UnknownKey, culture);
            foreach (var key in keys.Where(k => k != AttributeDatabase.UnknownKey))
            {
                var text = Db.GetText(key, culture);
                // Each key's text must differ from the unknown text and from the other language's
                // text for that key, so neither language can fall back without notice.
                Assert.True(text != unknown && text != Db.GetText(key, CultureInfo.GetCultureInfo(culture.Name == "en-US" ? "de-DE" : "en-US")), $"{key} ({culture})");
                // None of the four text fields may be the empty string.
                Assert.DoesNotContain("", new[] { text.Name, text.What, text.Critical, text.Action });
            }
        }
    }

    [Fact]
    public void Catalog_FallsBackForUnknownIdsKeysAndLanguages()
    {
        // Id 251 with no profile resolves to the unknown key, the raw format and no role.
        var def = Db.Resolve(251, null);
        var en = CultureInfo.GetCultureInfo("en-US");

        Assert.Equal((AttributeDatabase.UnknownKey, RawFormat.Raw, AttributeRole.None), (def.Key, def.Format, def.Role));
        Assert.Equal(Db.GetText(AttributeDatabase.UnknownKey, en), Db.GetText("no_such_key", en));
        // An unknown key gets the unknown text, French falls back to English, Austrian German gets
        // the German text, and a blank model finds no profile.
        Assert.Equal(Db.GetText("temperature", en), Db.GetText("temperature", CultureInfo.GetCultureInfo("fr-FR")));
        Assert.Equal("Temperatur", Db.GetText("temperature", CultureInfo.GetCultureInfo("de-AT")).Name);
        Assert.Null(Db.FindProfile("  ", MediaKind.Ssd));
    }

    /// <summary>
    /// In each case byte 0 is the current reading; min and max come from bytes 2 and 3 or from
    /// 16-bit words at bytes 2–3 and 4–5, and a range that doesn't hold the reading, or all zeros,
    /// gives neither.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 35, 0, 20, 50, 0, 0 }, 35, 20, 50)]   // byte-wise min/max
    [InlineData(new byte[] { 40, 0, 25, 0, 55, 0 }, 40, 25, 55)]   // 16-bit min/max
    [InlineData(new byte[] { 40, 0, 60, 0, 70, 0 }, 40, null, null)] // range does not hold the reading
    [InlineData(new byte[] { 0, 0, 0, 0, 0, 0 }, 0, null, null)]
    public void DecodeTemperature_AcceptsOnlyAPlausibleRange(byte[] raw, int current, int? min, int? max)
    {
        var t = RawValueDecoder.DecodeTemperature(raw);

        Assert.Equal((current, min, max), (t.TemperatureCelsius, t.TemperatureMinCelsius, t.TemperatureMaxCelsius));
    }

    [Fact]
    public void Decode_SplitsPackedFormats()
    {
        // As hours, 0x0001_0000_1234 keeps 0x1234 and notes the dropped high bits; Packed16 splits
        // three 16-bit fields from the low end and counts only the first; SeagateComposite48 holds
        // 5 errors above bit 32 and 1000 operations below, with the errors as the significant
        // count; MiB32 counts 32 MiB units, so 2 is 64 MiB.
        var hours = RawValueDecoder.Decode(Attr(9, 0x0001_0000_1234), RawFormat.Hours);
        var packed = RawValueDecoder.Decode(Attr(188, 0x0003_0002_0001), RawFormat.Packed16);
        var composite = RawValueDecoder.Decode(Attr(1, 5UL << 32 | 1000), RawFormat.SeagateComposite48);
        var mib = RawValueDecoder.Decode(Attr(241, 2), RawFormat.MiB32);

        Assert.Equal(((UInt128)0x1234, DecodeNote.HourTruncated), (hours.Number, hours.Note));
        Assert.Equal([1, 2, 3], packed.Fields!.Select(f => (int)f));
        Assert.Equal((UInt128)1, packed.SignificantCount);
        Assert.Equal(((ulong?)5, (ulong?)1000, (UInt128)5), (composite.ErrorCount, composite.OperationCount, composite.SignificantCount));
        Assert.Equal((UInt128)(64L << 20), mib.Bytes);
    }
}
