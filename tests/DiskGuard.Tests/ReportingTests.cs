/*
 * Tests of Reporting: a SATA hard disk with a few reallocated sectors, a slowed link and its write
 * cache off is analysed and rated by Core as the CLI does it, then built into a report and written
 * as JSON, HTML and text with the shared string catalog. The rules below it: temperature units,
 * decoded values, data amount tiers, drive texts, the exit code, the language choice and the
 * catalog itself.
 */
using System.Globalization;
using System.Resources;
using System.Text.Json;
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Database;
using DiskGuard.Core.Decoding;
using DiskGuard.Core.Health;
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;
using DiskGuard.Reporting;
using Xunit;

namespace DiskGuard.Tests;

/// <summary>
/// Tests change the process's current culture and UI culture. Dispose puts back the values captured
/// when this instance was created.
/// </summary>
public sealed class ReportingTests : IDisposable
{
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture, _uiCulture = CultureInfo.CurrentUICulture;

    public void Dispose()
    {
        CultureInfo.CurrentCulture = _culture;
        CultureInfo.CurrentUICulture = _uiCulture;
    }

    /// <summary>
    /// The string catalog embedded in the test assembly, shared with other tests through Text.
    /// </summary>
    internal static readonly ResourceManager Catalog = new("DiskGuard.Tests.Resources.Strings", typeof(ReportingTests).Assembly);

    /// <summary>
    /// A fixed generation time keeps the built report independent of the clock.
    /// </summary>
    private static readonly DateTimeOffset Generated = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The text culture is given explicitly, so it does not follow CurrentUICulture.
    /// </summary>
    internal static ITextSource Text(string language) => new ResourceTextSource(Catalog, CultureInfo.GetCultureInfo(language));

    /// <summary>
    /// The three unit switches become Units (Fahrenheit, binary prefixes, masked serial). Technical
    /// shows values that are otherwise hidden, as the vendor-specific cases below expect.
    /// </summary>
    private static Formatter Fmt(string language = "en", bool fahrenheit = false, bool binary = false, bool mask = false, bool technical = false)
        => new(Text(language), new Units(fahrenheit, binary, mask), technical);

    /// <summary>
    /// The raw value is the low six bytes of the ulong, which on a little-endian machine is the
    /// 48-bit value itself.
    /// </summary>
    private static AtaSmartAttribute Attr(byte id, ulong raw) => new()
    {
        Id = id, Flags = 0x3, Current = 100, Worst = 100, Threshold = 10,
        RawBytes = BitConverter.GetBytes(raw)[..6],
    };

    /// <summary>The sample drive, analysed and rated the way Program.Scan does it.</summary>
    private static DriveReportInput Input()
    {
        // The model has angle brackets so the HTML test can see it encoded. The link values and
        // write-cache feature lead to the expected SATA/300-instead-of-SATA/600 finding and the
        // write-cache note. Attribute 5 carries the 8 reallocated sectors, and 194 the 41 °C
        // temperature.
        var drive = new PhysicalDrive
        {
            Index = 1,
            DevicePath = @"\\.\PhysicalDrive1",
            Model = "Example <HDD> 2000",
            SerialNumber = "SN-4711",
            Firmware = "FW01",
            CapacityBytes = 2_000_398_934_016,
            Bus = BusKind.Sata,
            Media = MediaKind.Hdd,
            WriteCacheEnabled = false,
            Identity = new DriveIdentity
            {
                Model = "Example <HDD> 2000", SerialNumber = "SN-4711", Firmware = "FW01", RotationRate = 7200,
                Link = new InterfaceLink(LinkKind.Sata, 2, null, 3, null),
                Features = [new(FeatureKind.Smart, true, true), new(FeatureKind.WriteCache, true, false), new(FeatureKind.Trim, false)],
            },
            Smart = new SmartReport
            {
                Source = DataSourceKind.AtaSmart, SourceDetail = "SMART_RCV_DRIVE_DATA",
                Ata = [Attr(5, 8), Attr(9, 12_000), Attr(12, 500), Attr(194, 41)],
            },
            Volumes = [new VolumeInfo(@"\\?\Volume{1}\", [@"D:\"])
            {
                Label = "Data", FileSystem = "NTFS", TotalBytes = 2_000_000_000_000, FreeBytes = 500_000_000_000,
                BitLocker = BitLockerState.Encrypted,
            }],
        };
        // The history context is empty, so the score rests on the current readings alone.
        var analysis = SmartAnalyzer.Analyze(drive.Smart, drive.DisplayModel, drive.Media, AttributeDatabase.Default);
        var health = HealthEngine.Evaluate(drive.Smart, analysis, drive.Media, drive.DisplayModel, HistoryContext.Empty);
        return new DriveReportInput(drive, analysis, health, ConfigurationChecker.Check(drive));
    }

    private static ReportDocument Build(Formatter fmt) =>
        ReportBuilder.Build([Input()], fmt, AttributeDatabase.Default, "1.0.0", Generated);

    [Fact]
    public void Json_report_carries_status_factors_findings_and_attributes()
    {
        // The culture is pinned, so no number the writer formats from the current culture varies
        // with the machine running the test.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var input = Input();
        var json = JsonDocument.Parse(ReportWriters.ToJson(Build(Fmt()))).RootElement;

        Assert.Equal("1.0", json.GetProperty("schema").GetString());
        Assert.Equal("en", json.GetProperty("language").GetString());
        var d = json.GetProperty("drives")[0];
        // Status and score are compared with what the engine produced rather than with fixed
        // values, so the test holds if scoring weights change.
        Assert.Equal(input.Health.Status.ToString(), d.GetProperty("status").GetString());
        Assert.Equal(input.Health.Score, d.GetProperty("score").GetInt32());
        Assert.Equal("SN-4711", d.GetProperty("serial").GetString());
        Assert.Equal("SATA", d.GetProperty("bus").GetString());
        // Write cache is supported but off and shows "(off)". Trim, created with false, does not
        // appear at all.
        Assert.Equal("S.M.A.R.T., Write cache (off)", d.GetProperty("features").GetString());
        Assert.Equal("7,200 rpm", d.GetProperty("rotation").GetString());
        Assert.Equal("41 °C", d.GetProperty("temperature").GetString());
        Assert.Equal(4, d.GetProperty("attributes").GetArrayLength());
        Assert.Contains(d.GetProperty("factors").EnumerateArray(), f =>
            f.GetProperty("kind").GetString() == "ReallocatedSectors" && f.GetProperty("text").GetString() == "8 reallocated sectors");
        Assert.Contains(d.GetProperty("findings").EnumerateArray(), f =>
            f.GetProperty("text").GetString() == "The SATA link runs at SATA/300 instead of SATA/600: check the cable and port");
        Assert.Equal("Encrypted", d.GetProperty("volumes")[0].GetProperty("bitLocker").GetString());
    }

    [Fact]
    public void Masked_serial_is_left_out_of_the_json()
    {
        // Masking drops the serial property entirely instead of writing a placeholder.
        var d = JsonDocument.Parse(ReportWriters.ToJson(Build(Fmt(mask: true)))).RootElement.GetProperty("drives")[0];
        Assert.False(d.TryGetProperty("serial", out _));
    }

    [Fact]
    public void Html_report_is_in_the_report_language_and_encodes_drive_text()
    {
        // Both the formatting culture and the report language are German here.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de");
        var t = Text("de");
        var input = Input();
        var html = ReportWriters.ToHtml(Build(Fmt("de")), t);

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("<html lang=\"de\">", html);
        Assert.Contains("Example &lt;HDD&gt; 2000", html);
        Assert.DoesNotContain("<HDD>", html);
        // The badge's CSS class is the enum name, while its label comes from the catalog entry
        // Status_<name>.
        Assert.Contains($"<span class=\"badge {input.Health.Status}\">{t[$"Status_{input.Health.Status}"]}", html);
        Assert.Contains("8 umgelagerte Sektoren", html);
        // The writer must encode non-ASCII text the same way WebUtility.HtmlEncode does.
        Assert.Contains(System.Net.WebUtility.HtmlEncode("Verschlüsselt"), html);
        Assert.Contains("Laufwerks-Zustandsbericht", html);
        Assert.EndsWith("</html>", html);
    }

    [Fact]
    public void Text_report_lists_health_penalties_and_the_attribute_table()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var input = Input();
        var text = ReportWriters.ToText(Build(Fmt(mask: true)), Text("en"));

        // Labels are padded to 26 columns; the masked serial appears as bullets.
        Assert.Contains($"{"Health",-26}: {input.Health.Status} ({input.Health.Score}/100)", text);
        Assert.Contains($"{"Serial number",-26}: ••••••••", text);
        // The penalty is written with a minus sign and right-aligned in four columns; a penalty of
        // 12, for example, becomes " -12".
        Assert.Contains($"  {"-" + input.Health.Factors.Single(f => f.Kind == FactorKind.ReallocatedSectors).Penalty,4}  8 reallocated sectors", text);
        Assert.Contains("  [i]   The write cache is disabled", text);
        // Attribute 5 appears as two digits at the start of its table row.
        Assert.Contains("05  ", text);
    }

    [Theory]
    [InlineData(41, false, "41 °C")]
    [InlineData(41, true, "106 °F")]
    [InlineData(null, true, "unknown")]
    public void Temperature_follows_the_chosen_unit(int? celsius, bool fahrenheit, string expected)
        => Assert.Equal(expected, Fmt(fahrenheit: fahrenheit).Temperature(celsius));

    /// <summary>
    /// Decimal units from MB to TB with two decimals: 1.5e12 bytes gives 1.50 TB. A composite value
    /// shows errors over operations. A vendor-specific value is hidden (null) unless technical is
    /// on, and then it is shown in hex.
    /// </summary>
    public static TheoryData<DecodedValue, bool, string?> DecodedCases => new()
    {
        { DecodedValue.HoursOf(12_000), false, "12,000 h" },
        { DecodedValue.BytesOf(1_500_000_000_000), false, "1.50 TB" },
        { DecodedValue.BytesOf(750_000_000), false, "750.00 MB" },
        { DecodedValue.TemperatureOf(50), false, "50 °C" },
        { new DecodedValue { Kind = DecodedKind.Composite, ErrorCount = 3, OperationCount = 1234 }, false, "3 / 1,234" },
        { new DecodedValue { Kind = DecodedKind.Packed16, Fields = [1, 2, 3] }, false, "1 / 2 / 3" },
        { new DecodedValue { Kind = DecodedKind.VendorSpecific, Number = 0xABC }, false, null },
        { new DecodedValue { Kind = DecodedKind.VendorSpecific, Number = 0xABC }, true, "0xABC" },
    };

    [Theory]
    [MemberData(nameof(DecodedCases))]
    public void Decoded_value_is_shown_by_its_kind(DecodedValue value, bool technical, string? expected)
    {
        // The invariant culture fixes the comma grouping in "12,000" and "1,234".
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, Fmt(technical: technical).Decoded(value));
    }

    /// <summary>
    /// Decimal tiers step at 1000: 999e9 stays in GB. Binary tiers step at 1024: 1e12 / 2³⁰ ≈
    /// 931.32 GiB. 2⁷⁰ / 2⁴⁰ = 1,073,741,824 TiB, so TiB is the top tier. The amounts are strings
    /// because attribute arguments cannot hold UInt128.
    /// </summary>
    [Theory]
    [InlineData("999000000000", false, "999.00 GB")]
    [InlineData("1000000000000", false, "1.00 TB")]
    [InlineData("1000000000000", true, "931.32 GiB")]
    [InlineData("1180591620717411303424", true, "1,073,741,824.00 TiB")]
    public void Data_amount_takes_the_tier_of_the_unit_system(string bytes, bool binary, string expected)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, Fmt(binary: binary).DataAmount(UInt128.Parse(bytes)));
        // No amount in gives no text out.
        Assert.Null(Fmt().DataAmount(null));
    }

    [Theory]
    [InlineData(null, "—")]
    [InlineData(1, "SSD (no rotation)")]
    public void Rotation_text(int? rpm, string expected) => Assert.Equal(expected, DriveTexts.Rotation(Text("en"), rpm));

    [Fact]
    public void Findings_and_penalties_format_in_the_text_culture()
    {
        // The German text uses its own culture: decimal comma (93,5), dot grouping (32.256), a
        // minus sign (−12), and an empty string for a zero penalty.
        var de = Text("de");
        Assert.Equal("Laufwerk E: ist zu 93,5 % belegt",
            DriveTexts.Finding(de, new ConfigFinding(FindingKind.SsdNearlyFull, Severity.Watch) { Volume = "E:", Percent = 93.5 }));
        Assert.Equal("Partition 2 ist nicht 4K-ausgerichtet (Offset 32.256 Bytes)",
            DriveTexts.Finding(de, new ConfigFinding(FindingKind.PartitionMisaligned, Severity.Watch) { PartitionNumber = 2, OffsetBytes = 32_256 }));
        Assert.Equal("−12 Punkte", DriveTexts.PenaltyText(de, new HealthFactor(FactorKind.ReallocatedSectors, 12, Severity.Watch)));
        Assert.Equal("", DriveTexts.PenaltyText(de, new HealthFactor(FactorKind.LimitedData, 0, Severity.Info)));
        // A drive built without identity has no feature list, shown as an em dash.
        Assert.Equal("—", DriveTexts.Features(de, new PhysicalDrive { Index = 0, DevicePath = "", Model = "x" }));
    }

    /// <summary>
    /// The worst known status wins, with Critical above Caution. Unknown loses to any known status
    /// (Unknown with Good gives Good) and counts only when it stands alone. No drives at all has
    /// its own code.
    /// </summary>
    [Theory]
    [InlineData(new HealthStatus[0], HealthExitCode.NoDrives)]
    [InlineData(new[] { HealthStatus.Good, HealthStatus.Watch }, HealthExitCode.Watch)]
    [InlineData(new[] { HealthStatus.Critical, HealthStatus.Caution, HealthStatus.Unknown }, HealthExitCode.Critical)]
    [InlineData(new[] { HealthStatus.Unknown, HealthStatus.Good }, HealthExitCode.Good)]
    [InlineData(new[] { HealthStatus.Unknown }, HealthExitCode.Unknown)]
    public void Exit_code_is_the_worst_status(HealthStatus[] statuses, HealthExitCode expected)
        => Assert.Equal(expected, HealthExit.From(statuses));

    [Fact]
    public void Language_resolves_a_code_and_auto_stays_the_system_language_after_another_was_chosen()
    {
        // Upper-case codes are accepted.
        var system = Languages.Resolve("auto");
        Assert.Contains(system.Name, Languages.Supported);
        var other = Languages.Resolve(system.Name == "de" ? "EN" : "DE");
        Assert.NotEqual(system, other);
        CultureInfo.CurrentUICulture = other;
        // After the UI culture changes, "auto", null and an unsupported code must still give the
        // first result.
        Assert.All(new[] { "auto", null, "xx" }, code => Assert.Equal(system, Languages.Resolve(code)));
    }

    [Fact]
    public void Catalog_holds_every_key_built_from_an_enum_in_both_languages()
    {
        string[] keys =
        [
            .. Keys<HealthStatus>("Status_"), .. Keys<Severity>("Severity_"), .. Keys<BusKind>("Bus_"),
            .. Keys<FeatureKind>("Feature_"), .. Keys<FactorKind>("Factor_"), .. Keys<FindingKind>("Finding_"),
            .. Keys<DriveNoticeKind>("Notice_"), .. Keys<DataSourceKind>("Source_"), .. Keys<BitLockerState>("BitLocker_"),
            .. Keys<Confidence>("Confidence_"), .. Keys<AssessmentReason>("Reason_"), .. Keys<DecodeNote>("Note_"),
            .. Keys<SelfTestKind>("SelfTestKind_"), .. Keys<SelfTestResult>("SelfTestResult_"), .. Keys<PartitionStyle>("PartitionStyle_"),
            .. Keys<Core.Benchmark.PlausibilityCause>("Cause_"), .. Languages.Supported.Select(l => "Lang_" + l),
        ];
        // A lookup that returns its own key means the entry is missing, as the No_Such_Key check
        // shows.
        foreach (var language in Languages.Supported)
            Assert.All(keys, k => Assert.NotEqual(k, Text(language)[k]));
        Assert.Equal("No_Such_Key", Text("de")["No_Such_Key"]);

        // A None member is never looked up: the code skips it before building the key.
        static IEnumerable<string> Keys<T>(string prefix) where T : struct, Enum
            => Enum.GetNames<T>().Where(n => n != "None").Select(n => prefix + n);
    }

    [Fact]
    public void German_catalog_has_the_english_keys_with_the_same_placeholders()
    {
        // The invariant culture reads the neutral (English) set. With tryParents false, the German
        // set holds only its own entries and does not fall back to English.
        var en = Set(CultureInfo.InvariantCulture);
        var de = Set(CultureInfo.GetCultureInfo("de"));
        Assert.Equal(en.Keys.Order(), de.Keys.Order());
        Assert.All(en, e => Assert.Equal(Placeholders(e.Value), Placeholders(de[e.Key])));

        static Dictionary<string, string> Set(CultureInfo c) => Catalog.GetResourceSet(c, true, false)!
            .Cast<System.Collections.DictionaryEntry>().ToDictionary(e => (string)e.Key, e => (string)e.Value!);
        // Only the distinct, sorted indices count: "{1:N0} of {0}" gives "0,1". Format specifiers
        // and a different word order are allowed.
        static string Placeholders(string s) => string.Join(",",
            System.Text.RegularExpressions.Regex.Matches(s, @"\{(\d+)").Select(m => m.Groups[1].Value).Distinct().Order());
    }
}
