/*
 * Tests of Data on a temporary folder: the history database round trip (samples with counters,
 * the context the health engine reads, events, benchmarks, pruning), the per-day amounts, the
 * settings file with its defaults, and where the paths lead in portable and per-user mode.
 */
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Benchmark;
using DiskGuard.Core.Health;
using DiskGuard.Data;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DiskGuard.Tests;

/// <summary>
/// Each test runs on its own instance, so every test gets a fresh temporary folder from the field
/// initialiser and removes it again in Dispose.
/// </summary>
public sealed class DataTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("diskguard-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep history.db open after the store is done with it, and
        // an open file would make the recursive delete below fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// All three roots lie inside the temporary folder. The first one is where the portable marker
    /// is looked for, so both portable and per-user mode stay within the test's folder.
    /// </summary>
    private AppPaths Paths() => new(_dir, Path.Combine(_dir, "roaming"), Path.Combine(_dir, "local"));

    /// <summary>
    /// A single Seq1MQ8T1 read result at 512.5 MB/s with a Cancelled abort reason. The round-trip
    /// test reads back both values, so the speed and the abort reason must survive storage.
    /// </summary>
    private static BenchmarkRecord Benchmark(DateTimeOffset at) => new()
    {
        DriveKey = "drive-a", Model = "Model A", Volume = "D:", Timestamp = at, Runs = 1,
        Abort = BenchmarkAbortReason.Cancelled,
        Results = [new TestResult(BenchmarkKind.Seq1MQ8T1, IoDirection.Read, [new RunMeasurement(512.5, 512, 900, 1800, 1 << 30, 2)])],
    };

    [Fact]
    public void History_round_trip_of_samples_context_events_benchmarks_and_prune()
    {
        var store = new HistoryStore(Paths());
        var now = DateTimeOffset.Now;
        store.RecordSample("drive-a", "Model A", new DriveSample(now.AddDays(-2))
        {
            TemperatureCelsius = 35, HostWrittenBytes = 1e12, HealthScore = 100, Status = HealthStatus.Good,
        }, new Dictionary<string, ulong> { ["reallocated_sectors"] = 0 });
        // ulong.MaxValue is beyond what SQLite's signed 64-bit integers can hold. The store
        // returns it as long.MaxValue rather than as a wrapped negative number.
        store.RecordSample("drive-a", null, new DriveSample(now.AddDays(-1))
        {
            TemperatureCelsius = 38, HostWrittenBytes = 1.1e12, PowerOnHours = ulong.MaxValue, HealthScore = 88, Status = HealthStatus.Watch,
        }, new Dictionary<string, ulong> { ["reallocated_sectors"] = 8 });

        // The previous status, timestamp and counters come from the newer sample (Watch, 8
        // sectors). The points come back oldest first.
        var ctx = store.LoadContext("drive-a", TimeSpan.FromDays(30));
        Assert.Equal(HealthStatus.Watch, ctx.PreviousStatus);
        // Timestamps are compared in Unix milliseconds, the precision the store is expected to
        // keep, not as full DateTimeOffset ticks.
        Assert.Equal(now.AddDays(-1).ToUnixTimeMilliseconds(), ctx.PreviousTimestamp!.Value.ToUnixTimeMilliseconds());
        Assert.Equal(8UL, ctx.PreviousCounters["reallocated_sectors"]);
        Assert.Equal([35, 38], ctx.Points.Select(p => p.TemperatureCelsius));
        Assert.Equal((ulong)long.MaxValue, ctx.Points[1].PowerOnHours);
        // An unknown drive gets the shared Empty instance itself, not a new empty context.
        Assert.Same(HistoryContext.Empty, store.LoadContext("drive-b", TimeSpan.FromDays(30)));

        store.RecordEvent("drive-a", "Alert.TemperatureHigh", "55", now.AddHours(-1));
        Assert.Equal(now.AddHours(-1).ToUnixTimeMilliseconds(), store.LastEvent("drive-a", "Alert.TemperatureHigh")!.Value.ToUnixTimeMilliseconds());
        Assert.Null(store.LastEvent("drive-a", "Alert.NewErrors"));

        var id = store.SaveBenchmark(Benchmark(now));
        var loaded = Assert.Single(store.LoadBenchmarks("drive-a"));
        Assert.Equal(id, loaded.Id);
        Assert.Equal(BenchmarkAbortReason.Cancelled, loaded.Abort);
        Assert.Equal(512.5, loaded.Find(BenchmarkKind.Seq1MQ8T1, IoDirection.Read)!.Median.MegabytesPerSecond);

        // 36 hours keep the newer sample and the event; benchmarks are never pruned.
        Assert.Equal(1, store.Prune(TimeSpan.FromHours(36)));
        // A 10-day window would include both samples, so the single point with score 88 shows that
        // the two-day-old sample was removed.
        Assert.Equal(88, Assert.Single(store.LoadPoints("drive-a", now.AddDays(-10))).HealthScore);
        Assert.NotNull(store.LastEvent("drive-a", "Alert.TemperatureHigh"));
        Assert.Single(store.LoadBenchmarks("drive-a"));
        // A drive that never recorded anything gives an empty list rather than an error.
        Assert.Empty(store.LoadPoints("drive-b", now.AddDays(-10)));
    }

    [Fact]
    public void Unreadable_benchmark_row_is_skipped()
    {
        var paths = Paths();
        var store = new HistoryStore(paths);
        store.SaveBenchmark(Benchmark(DateTimeOffset.Now.AddDays(-1)));
        // A direct connection adds a row with JSON the store itself would never write. The using
        // block closes it before the store reads again.
        using (var c = new SqliteConnection($"Data Source={paths.HistoryDatabase}"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            // The copy is one millisecond newer, so it would come first if the loader did not skip
            // rows whose JSON cannot be parsed.
            cmd.CommandText = "INSERT INTO benchmarks (drive_id, ts, volume, json) SELECT drive_id, ts + 1, volume, '{broken' FROM benchmarks";
            cmd.ExecuteNonQuery();
        }

        Assert.Equal("D:", Assert.Single(store.LoadBenchmarks("drive-a")).Volume);
    }

    [Fact]
    public void Per_day_amounts_count_growth_toward_the_later_day_and_clamp_drops()
    {
        // Local midnight three days ago, so all seven points fall on three consecutive calendar
        // days.
        var day = DateTime.Today.AddDays(-3);
        HistoryPoint P(int d, int hour, double? written) =>
            new(new DateTimeOffset(day.AddDays(d).AddHours(hour))) { HostWrittenBytes = written };

        // The expected values fit each day being its last reading minus the previous day's last
        // reading, floored at zero. Day 0: 150−100=50. Day 1: 200−150=50, so the overnight rise
        // counts toward day 1 and the null reading does not break it. Day 2: 30−200 is negative,
        // so 0, even though it grows 20→30 within the day.
        var days = HistoryStore.PerDay(
            [P(0, 8, 100), P(0, 18, 150), P(1, 9, null), P(1, 10, 170), P(1, 20, 200), P(2, 12, 20), P(2, 13, 30)],
            p => p.HostWrittenBytes);

        Assert.Equal([50d, 50d, 0d], days.Select(d => d.Bytes));
        // Days come back in ascending order, and a day clamped to zero is still listed.
        Assert.Equal(DateOnly.FromDateTime(day.AddDays(2)), days[^1].Day);
    }

    [Fact]
    public void Settings_default_save_and_reload()
    {
        var paths = Paths();
        var store = new SettingsStore(paths);
        // Reading the defaults does not create the file; only a change writes it.
        Assert.Equal(new AppSettings(), store.Current);
        Assert.False(File.Exists(paths.SettingsFile));

        AppSettings? seen = null;
        store.Changed += (_, s) => seen = s;
        store.Update(s => s with { Language = "de", TemperatureUnit = TemperatureUnit.Fahrenheit, MonitoringIntervalMinutes = 30 });

        // The event hands out the very object now in Current.
        Assert.Same(store.Current, seen);
        // A second store on the same paths reads the file back, and record equality compares every
        // setting.
        Assert.Equal(store.Current, new SettingsStore(paths).Current);
        // Enums are written by name, not by number.
        Assert.Contains("\"Fahrenheit\"", File.ReadAllText(paths.SettingsFile));
    }

    /// <summary>
    /// Broken JSON and a literal null both fall back to all defaults. An unknown property is
    /// ignored while known ones are kept, so only the interval moves from its default of 15.
    /// </summary>
    [Theory]
    [InlineData("{ not json", 15)]
    [InlineData("null", 15)]
    [InlineData("{\"MonitoringIntervalMinutes\": 30, \"Removed\": true}", 30)]
    public void Broken_or_partial_settings_file_gives_the_defaults(string content, int interval)
    {
        var paths = Paths();
        Directory.CreateDirectory(paths.RoamingDirectory);
        File.WriteAllText(paths.SettingsFile, content);

        var settings = new SettingsStore(paths).Current;

        Assert.Equal(new AppSettings() with { MonitoringIntervalMinutes = interval }, settings);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Paths_stay_beside_the_program_only_in_portable_mode(bool portable)
    {
        // An empty marker file beside the program is enough to switch to portable mode.
        if (portable) File.WriteAllText(Path.Combine(_dir, AppPaths.PortableMarker), "");
        var paths = Paths();

        string data = Path.Combine(_dir, "Data");
        Assert.Equal(portable, paths.IsPortable);
        // In portable mode settings and history share the Data folder beside the program.
        // Otherwise settings go to the roaming root and history to the local root.
        Assert.Equal(Path.Combine(portable ? data : Path.Combine(_dir, "roaming"), "settings.json"), paths.SettingsFile);
        Assert.Equal(Path.Combine(portable ? data : Path.Combine(_dir, "local"), "history.db"), paths.HistoryDatabase);
        paths.EnsureCreated();
        Assert.True(Directory.Exists(paths.LogDirectory));
    }
}
